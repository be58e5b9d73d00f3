/*
 * Unit tests for the time grid, the working-calendar arithmetic of Workability, the calendar
 * search of a requirement and the four constraint types. Dates are built with At(day, hour) from
 * Monday. The counts asserted on WorkCalendar imply nine working hours a day, 8:00 to 17:00. Run
 * and AssertPlaced come from TestModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData(0, 1)]
        [InlineData(-1, 1)]
        [InlineData(1, 0)]
        [InlineData(1, -1)]
        public void TimeRangeRefusesAnEmptyRangeOrANonPositiveUnit(int days, int unitHours)
        {
            // Zero or negative days give an empty or reversed range, and a zero or negative unit
            // is non-positive; each case throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new TimeRange(Monday, Monday.AddDays(days), TimeSpan.FromHours(unitHours)));
        }

        [Fact]
        public void TimeRangeRoundsAndConvertsAtItsEdges()
        {
            var range = new TimeRange(Monday, Monday.AddDays(1), TimeSpan.FromHours(1));

            // One day at one hour per unit gives 25 units, indexes 0 to 24. Index 24 is the unit
            // that starts at the grid end, Tue 0:00.
            Assert.Equal(25, range.Length);
            // Push rounds up to a unit boundary, so 9:31 becomes 10:00 and 9:00 stays 9:00. Pull
            // rounds down, so 9:59 becomes 9:00.
            Assert.Equal(At(0, 10), range.Push(At(0, 9).AddMinutes(31)));
            Assert.Equal(At(0, 9), range.Push(At(0, 9)));
            Assert.Equal(At(0, 9), range.Pull(At(0, 9).AddMinutes(59)));
            // Before the start both return null, and Pull also returns null past the last unit, at
            // Tue 1:00.
            Assert.Null(range.Push(Monday.AddMinutes(-1)));
            Assert.Null(range.Pull(Monday.AddMinutes(-1)));
            Assert.Null(range.Pull(At(1, 1)));
            // Unlike Push and Pull, ConvDate2Index returns -1 rather than null for a date before
            // the grid.
            Assert.Equal(-1, range.ConvDate2Index(Monday.AddMinutes(-1)));
            Assert.Equal(24, range.ConvDate2Index(At(1, 0)));
            // StartEnd selects the edge of a unit: index 24 runs from Tue 0:00 to Tue 1:00.
            // Indexes outside 0 to 24 give null.
            Assert.Equal(At(1, 1), range.ConvIndex2Date(24, StartEnd.End));
            Assert.Equal(At(1, 0), range.ConvIndex2Date(24, StartEnd.Start));
            Assert.Null(range.ConvIndex2Date(25, StartEnd.Start));
            Assert.Null(range.ConvIndex2Date(-1, StartEnd.Start));
        }

        [Fact]
        public void WorkabilityCountsOnlyWorkingUnits()
        {
            var calendar = WorkCalendar(Scheduler()).Workability;

            // Mon 15:00-17:00 and Tue 8:00-10:00 are the four working hours between Mon 15:00 and Tue 10:00
            Assert.Equal(At(1, 10), calendar.AddDate(At(0, 15), TimeSpan.FromHours(4)));
            Assert.Equal(At(0, 15), calendar.AddDate(At(1, 10), TimeSpan.FromHours(-4)));
            // Null when too few working hours remain: only 2 are left after Wed 15:00, and only 1
            // before Mon 9:00.
            Assert.Null(calendar.AddDate(At(2, 15), TimeSpan.FromHours(4)));
            Assert.Null(calendar.AddDate(At(0, 9), TimeSpan.FromHours(-2)));
            // SubtractDate counts working hours and is negative when the later date comes second.
            Assert.Equal(TimeSpan.FromHours(4), calendar.SubtractDate(At(1, 10), At(0, 15)));
            Assert.Equal(TimeSpan.FromHours(-4), calendar.SubtractDate(At(0, 15), At(1, 10)));
            // dates outside the grid count as not working: three days of 9 working hours
            Assert.Equal(At(0, 10), calendar.AddDate(Monday.AddHours(-3), TimeSpan.FromHours(2)));
            // From Thu 5:00, after the grid end, two working hours back land at Wed 15:00. The
            // whole span counts 3 × 9 = 27 hours.
            Assert.Equal(At(2, 15), calendar.AddDate(At(3, 5), TimeSpan.FromHours(-2)));
            Assert.Equal(TimeSpan.FromHours(27), calendar.SubtractDate(At(3, 5), Monday.AddHours(-3)));
            // Push and Pull go to the next or previous working unit
            Assert.Equal(At(1, 8), calendar.Push(At(0, 17).AddMinutes(30)));
            // A date inside a working unit also rounds up: 9:30 becomes 10:00. Pull from Tue 7:00
            // returns Mon 17:00, the end of the last working unit, and from Mon 7:00 there is
            // none.
            Assert.Equal(At(0, 10), calendar.Push(At(0, 9).AddMinutes(30)));
            Assert.Equal(At(0, 17), calendar.Pull(At(1, 7)));
            Assert.Null(calendar.Pull(At(0, 7)));
        }

        [Theory]
        [InlineData(Direction.Forward, Breakability.Breakable, 0, 14, 0, 14)]
        [InlineData(Direction.Forward, Breakability.Unbreakable, 0, 14, 1, 8)]
        [InlineData(Direction.Backward, Breakability.Breakable, 1, 10, 1, 10)]
        [InlineData(Direction.Backward, Breakability.Unbreakable, 1, 10, 0, 17)]
        public void SearchCalendarFindsRoomForAnUnbreakableActivity(Direction direction, Breakability breakability, int day, int hour, int foundDay, int foundHour)
        {
            var calendar = WorkCalendar(Scheduler());
            var requirement = Level(calendar, 1, breakability);

            // 4 h from Mon 14:00 run past 17:00; 4 h before Tue 10:00 run back past 8:00
            Assert.Equal(At(foundDay, foundHour), requirement.SearchCalendar(At(day, hour), TimeSpan.FromHours(4), direction));
        }

        [Theory]
        [InlineData(ConstraintType.FS, 4, 21, 6)]
        [InlineData(ConstraintType.SS, 1, 24, 3)]
        [InlineData(ConstraintType.FF, 2, 23, 4)]
        [InlineData(ConstraintType.SF, 0, 24, 1)]
        public void EachConstraintTypeLinksItsEnds(ConstraintType type, int earlyStartHour, int lateFinishHour, int scheduledStartHour)
        {
            var scheduler = Scheduler();
            var machine = Resource(scheduler, ResourceType.Recurring, 1);
            // The blocker holds the capacity-one machine from 0:00 to 2:00. The succeeding
            // activity has no requirement, so only the constraint places it.
            Activity blocker = Activity(2, Level(machine, 1)), preceding = Activity(3, Level(machine, 1)), succeeding = Activity(2);
            blocker.CompulsoryStart = At(0, 0);
            Run(scheduler, new List<Resource> { machine }, new List<Activity> { blocker, preceding, succeeding }, new List<Constraint> { new Constraint(preceding, succeeding) { ConstraintType = type, Duration = TimeSpan.FromHours(1) } });

            // analysis: the preceding activity 0:00-3:00, a lag of 1 h; the grid ends Thu 0:00, where the succeeding one ends at the latest
            var analyzed = scheduler.AnalyzedActivities.ToDictionary(ana => ana.BaseActivity);
            // With the preceding activity at 0:00-3:00 and a 1 h lag: FS gives 3+1=4. SS gives
            // 0+1=1. FF gives a finish of 4, so a start of 2. SF gives a finish of 1, so a start
            // of -1, which the result shows held at the grid start 0:00.
            Assert.Equal(At(0, earlyStartHour), analyzed[succeeding].EarlyStart);
            // From the grid end, Thu 0:00 (At(2, 24)): FS gives 24−2−1=21. SS gives a start of 21
            // and a finish of 24. FF gives 23. SF would give 26, and the result shows it limited
            // to 24.
            Assert.Equal(At(2, lateFinishHour), analyzed[preceding].LateFinish);
            // schedule: the machine is taken until 2:00, so the preceding activity runs 2:00-5:00
            AssertPlaced(Scheduled(scheduler, preceding), At(0, 2), At(0, 5));
            // From the placement 2:00-5:00: FS gives 6, SS gives 3, FF gives 6−2=4, and SF gives
            // 3−2=1.
            AssertPlaced(Scheduled(scheduler, succeeding), At(0, scheduledStartHour), At(0, scheduledStartHour + 2));
            Assert.Equal(ConstraintStatus.Normal, Assert.Single(scheduler.ScheduledConstraints).BaseConstraint.Status);
        }
    }
}
