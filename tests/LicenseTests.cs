using System;
using Xunit;
using ZalriTra.Caldavio.Exceptions;

namespace ZalriTra.Caldavio.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void WithoutKeyEveryConstructionIsRefused()
        {
            TestModel.SetLicense(null);
            var start = new DateTime(2026, 1, 5);
            Assert.Throws<LicenseException>(() => new CaldavioScheduler(start, start.AddDays(3), TimeSpan.FromHours(1), false));
            Assert.Throws<LicenseException>(() => new CaldavioScheduler(start, start.AddDays(3), TimeSpan.FromHours(1), false));
        }
    }
}
