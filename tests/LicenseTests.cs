/*
 * Checks that license options gate construction and scheduling, using the license set by
 * SetLicense. With the license cleared, both constructors throw. With only Base granted, a model
 * that uses no optional feature schedules, and a model using one feature throws at Schedule,
 * naming that option.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZalriTra.Caldavio.Exceptions;
using ZalriTra.Caldavio.License;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void WithoutKeyEveryConstructionIsRefused()
        {
            SetLicense(null);
            Assert.Throws<LicenseException>(() => new CaldavioScheduler(Monday, Monday.AddDays(3), TimeSpan.FromHours(1), false));
            // The constructor that takes a key and protect key is refused too when
            // SetLicense(null) has cleared the license.
            Assert.Throws<LicenseException>(() => new CaldavioScheduler(Monday, Monday.AddDays(3), TimeSpan.FromHours(1), false, "Base,Skills-00", "protect"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData(LicenseOption.Skills)]
        [InlineData(LicenseOption.WorkContents)]
        [InlineData(LicenseOption.SoftLogic)]
        [InlineData(LicenseOption.Split)]
        public void AModelNeedsTheLicenceOptionOfWhatItUses(LicenseOption? used)
        {
            SetLicense(LicenseOption.Base);
            var scheduler = new CaldavioScheduler(Monday, Monday.AddDays(3), TimeSpan.FromHours(1), false);
            // The resource type selects the option: Skills gives a Skill resource, WorkContents a
            // WorkContents one, and any other case a Recurring one, which the null case shows
            // needs no extra option.
            var machine = Resource(scheduler, used == LicenseOption.Skills ? ResourceType.Skill
                : used == LicenseOption.WorkContents ? ResourceType.WorkContents : ResourceType.Recurring, 1);
            Activity first = Activity(1), second = Activity(1);
            first.MaximumSplits = 1;
            // Two splits on the second activity bring in the Split option; every other case keeps
            // one split.
            second.MaximumSplits = used == LicenseOption.Split ? 2 : 1;
            scheduler.SetResources(new List<Resource> { machine });
            scheduler.SetActivities(new List<Activity> { first, second });
            scheduler.SetConstraints(new List<Constraint> { new Constraint(first, second) { MaxDuration = used == LicenseOption.SoftLogic ? TimeSpan.FromHours(1) : null } });
            // The results of LoopCheck and Analyze are not asserted, because the license check
            // under test comes at Schedule.
            scheduler.LoopCheck();
            scheduler.Analyze(Monday);

            if (used == null)
            {
                Assert.True(scheduler.Schedule());
                return;
            }
            var thrown = Assert.Throws<LicenseOptionException>(() => scheduler.Schedule());
            // The message ends with a full-width colon and the option name, for example "：Split".
            Assert.EndsWith("：" + used, thrown.Message);
        }
    }
}
