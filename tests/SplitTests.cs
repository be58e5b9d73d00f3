/*
 * Checks how a breakable four-hour activity is placed on a single-capacity recurring machine
 * beside a two-hour activity pinned at 2:00. Each case sets split limits, runs the scheduler, and
 * compares the placed window and the pieces of the breakable activity's requirements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class SplitTests
    {
        [Theory]
        [InlineData(2, 0, 0, 0, 6, "0-2,4-6")]
        [InlineData(1, 0, 0, 4, 8, "0-4")]
        [InlineData(2, 1, 0, 4, 8, "0-4")]
        [InlineData(2, 2, 0, 0, 6, "0-2,4-6")]
        [InlineData(2, 0, 3, 4, 8, "0-4")]
        public void ABreakableActivityIsSplitAroundAFixedOne(int maximumSplits, int maximumIntervalHours, int shortestSplitsHours, int startHour, int finishHour, string pieces)
        {
            var scheduler = Scheduler();
            var machine = Resource(scheduler, ResourceType.Recurring, 1);
            Activity fixedOne = Activity(2, Level(machine, 1)), split = Activity(4, Level(machine, 1, Breakability.Breakable));
            fixedOne.CompulsoryStart = At(0, 2);
            split.MaximumSplits = maximumSplits;
            // A zero in the case data means no limit, so the property stays null; ShortestSplits
            // below follows the same rule.
            split.MaximumInterval = maximumIntervalHours > 0 ? TimeSpan.FromHours(maximumIntervalHours) : null;
            split.ShortestSplits = shortestSplitsHours > 0 ? TimeSpan.FromHours(shortestSplitsHours) : null;
            Run(scheduler, new List<Resource> { machine }, new List<Activity> { fixedOne, split });

            // the machine is taken 2:00-4:00; a break of 2 h needs two splits, an interval of 2 h and pieces shorter than 3 h
            var scheduled = Scheduled(scheduler, split);
            AssertPlaced(scheduled, At(0, startHour), At(0, finishHour));
            // Each piece prints as Leadr to Leadr plus Dur in hours. So 0-2,4-6 is two hours
            // before the pinned activity and two after it, while one allowed split gives the
            // single piece 0-4 placed 4:00-8:00.
            Assert.Equal(pieces, string.Join(",", scheduled.Requirements.Select(req => $"{req.Leadr.TotalHours}-{(req.Leadr + req.Dur.Value).TotalHours}")));
        }
    }
}
