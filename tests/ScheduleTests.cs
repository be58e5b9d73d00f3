/*
 * Scenario tests of full scheduling through the Run helper of TestModel. They cover placement
 * around a fixed activity on a capacity-one machine, a consumable stock running out, backward
 * placement, requirements offset by a lead, and overload placement of time-limited activities.
 * Each test builds resources and activities, runs the scheduler, then reads each result through
 * Scheduled and AssertPlaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class ScheduleTests
    {
        [Fact]
        public void ActivitiesOnACapacityOneMachineFollowEachOtherAroundAFixedOne()
        {
            var scheduler = Scheduler();
            var machine = Resource(scheduler, ResourceType.Recurring, 1);
            Activity fixedOne = Activity(2, Level(machine, 1)), shortOne = Activity(3, Level(machine, 1)), longOne = Activity(6, Level(machine, 1));
            // The fixed activity holds the machine from 5:00 to 7:00. The other two must fit
            // around it, one at a time.
            fixedOne.CompulsoryStart = At(0, 5);

            Run(scheduler, new List<Resource> { machine }, new List<Activity> { shortOne, longOne, fixedOne });

            // the fixed activity keeps 5:00; the long one (less float) comes next and cannot fit before it
            AssertPlaced(Scheduled(scheduler, fixedOne), At(0, 5), At(0, 7));
            AssertPlaced(Scheduled(scheduler, longOne), At(0, 7), At(0, 13));
            // The short activity, placed after the long one, still fits at 0:00-3:00, ahead of the
            // fixed one.
            AssertPlaced(Scheduled(scheduler, shortOne), At(0, 0), At(0, 3));
        }

        [Fact]
        public void AConsumableResourceThatRunsOutLeavesTheLastActivityUnplaced()
        {
            var scheduler = Scheduler();
            var stock = Resource(scheduler, ResourceType.Consumable, 5);
            // Each activity takes 2 from a stock of 5, so two fit (5−4=1), and the third needs 2
            // of the 1 left.
            Activity first = Activity(1, Level(stock, 2)), second = Activity(1, Level(stock, 2)), third = Activity(1, Level(stock, 2));
            first.Priority = 1;
            second.Priority = 2;
            third.Priority = 3;

            // The comparison places activities by ascending Priority, so the list order given has
            // no effect.
            Run(scheduler, new List<Resource> { stock }, new List<Activity> { third, second, first }, comparison: (x, y) => x.BaseActivity.Priority.CompareTo(y.BaseActivity.Priority));

            AssertPlaced(Scheduled(scheduler, first), At(0, 0), At(0, 1));
            AssertPlaced(Scheduled(scheduler, second), At(0, 0), At(0, 1));
            Assert.Equal(ScheduleStatus.PlacementFailed, Scheduled(scheduler, third).Status);
            Assert.Null(Scheduled(scheduler, third).ScheduledStart);
            // The stock still shows 1 on Wednesday, long after both activities ended at 1:00, so
            // consumption is not given back.
            Assert.Equal(1m, stock.Workability.GetQty(At(2, 0)));
        }

        [Fact]
        public void ABackwardActivityIsPlacedAgainstItsTargetFinish()
        {
            var scheduler = Scheduler();
            var machine = Resource(scheduler, ResourceType.Recurring, 1);
            Activity backward = Activity(2, Level(machine, 1)), fixedOne = Activity(2, Level(machine, 1));
            backward.Direction = Direction.Backward;
            backward.TargetFinishLate = At(0, 12);
            fixedOne.CompulsoryStart = At(0, 10);

            Run(scheduler, new List<Resource> { machine }, new List<Activity> { backward, fixedOne });

            // The target finish of 12:00 falls inside the fixed activity's 10:00-12:00, so the
            // backward activity finishes right before it.
            AssertPlaced(Scheduled(scheduler, backward), At(0, 8), At(0, 10));
        }

        [Fact]
        public void ARequirementWithALeadIsPlacedAsSoonAsItsOwnSpanIsFree()
        {
            var scheduler = Scheduler();
            // The crane has capacity 2 and never blocks; only the machine span, offset by the
            // lead, decides the start.
            Resource crane = Resource(scheduler, ResourceType.Recurring, 2), machine = Resource(scheduler, ResourceType.Recurring, 1);
            Activity busy = Activity(1, Level(machine, 1)), activity = Activity(4, Level(crane, 1),
                new Requirement(machine, RequirementProfile.Level, Breakability.Unbreakable, 1, TimeSpan.FromHours(2)));
            busy.CompulsoryStart = At(0, 3);

            Run(scheduler, new List<Resource> { crane, machine }, new List<Activity> { busy, activity });

            // the machine is needed in the activity's last 2 h and is busy 3:00-4:00, so the activity starts at 2:00
            AssertPlaced(Scheduled(scheduler, activity), At(0, 2), At(0, 6));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(int.MaxValue)]
        public void ABackwardActivityWhoseRequirementsAllHaveALeadGetsItsStart(int maximumSplits)
        {
            var scheduler = Scheduler();
            var machine = Resource(scheduler, ResourceType.Recurring, 1);
            // The activity's only requirement has a 1 h lead, so it has no requirement that starts
            // at the activity start.
            var backward = Activity(3, new Requirement(machine, RequirementProfile.Level, Breakability.Unbreakable, 1, TimeSpan.FromHours(1)));
            // Both split limits, 1 and int.MaxValue, must give the same placement.
            backward.MaximumSplits = maximumSplits;
            backward.Direction = Direction.Backward;
            backward.TargetFinishLate = At(0, 12);

            Run(scheduler, new List<Resource> { machine }, new List<Activity> { backward });

            // 9:00-12:00; the machine is taken from 1 h after the start
            var scheduled = Scheduled(scheduler, backward);
            AssertPlaced(scheduled, At(0, 9), At(0, 12));
            // The scheduled requirement keeps its lead in Leadr.
            Assert.Equal(TimeSpan.FromHours(1), Assert.Single(scheduled.Requirements).Leadr);
            Assert.Equal(0m, machine.Workability.GetQty(At(0, 10)));
            // The start 9:00 plus the 1 h lead gives 10:00, which is taken; the hour from 9:00
            // stays free.
            Assert.Equal(1m, machine.Workability.GetQty(At(0, 9)));
        }

        [Theory]
        [InlineData(OverloadPlacement.OverloadMinimum, 2)]
        [InlineData(OverloadPlacement.OverloadInitial, 0)]
        public void TimeLimitedActivityThatCannotFitIsPlacedWithOverload(OverloadPlacement overloadPlacement, int startHour)
        {
            var scheduler = Scheduler();
            var machine = Resource(scheduler, ResourceType.Recurring, 1);
            Activity fixedOne = Activity(4, Level(machine, 1)), limited = Activity(4, Level(machine, 1));
            // The fixed activity holds the machine from 0:00 to 4:00, so no 4 h slot is free
            // before the target finish of 6:00.
            fixedOne.CompulsoryStart = At(0, 0);
            limited.LimitType = LimitType.TimeLimited;
            limited.OverloadPlacement = overloadPlacement;
            limited.TargetFinishLate = At(0, 6);

            Run(scheduler, new List<Resource> { machine }, new List<Activity> { fixedOne, limited });

            // OverloadMinimum: the placement before the target finish with the least overload; OverloadInitial: the earliest
            var scheduled = Scheduled(scheduler, limited);
            Assert.Equal(ScheduleStatus.PlacedWithOverload, scheduled.Status);
            // OverloadMinimum picks 2:00-6:00, which overlaps the fixed activity by only 2 hours.
            // OverloadInitial picks 0:00, which overlaps it by 4.
            Assert.Equal(At(0, startHour), scheduled.ScheduledStart);
            Assert.Equal(At(0, startHour + 4), scheduled.ScheduledFinish);
        }
    }
}
