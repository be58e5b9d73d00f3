using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class AnalysisTests
    {
        [Fact]
        public void LoopCheckReportsDanglingAndLoopingConstraints()
        {
            var scheduler = Scheduler();
            // outside is left out of SetActivities, so the constraint to it has no analysed
            // successor.
            Activity a = Activity(1), b = Activity(1), outside = Activity(1), p = Activity(1), q = Activity(1);
            p.Direction = Direction.Backward;
            scheduler.SetActivities(new List<Activity> { a, b, p, q });
            scheduler.SetConstraints(new List<Constraint> { new Constraint(a, outside), new Constraint(a, b), new Constraint(b, a), new Constraint(b, p), new Constraint(p, q) });

            // a and b precede each other, so the network as a whole fails the check.
            Assert.False(scheduler.LoopCheck());
            Assert.Equal(new[] { ConstraintStatus.Dangling, ConstraintStatus.Normal, ConstraintStatus.Normal, ConstraintStatus.Loop, ConstraintStatus.Loop },
                scheduler.AnalyzedConstraints.Select(con => con.Status));
            // Only the four registered activities are analysed.
            Assert.Equal(4, scheduler.AnalyzedActivities.Count);
            // p and q follow the loop, so they are reached backward from q: the backward p keeps its direction before the forward q
            Assert.Equal(Direction.BackwardConserved, scheduler.AnalyzedConstraints.Single(con => con.BaseConstraint.PrecedingActivity == p).Direction);
        }

        [Fact]
        public void LoopCheckGivesDirectionsOfACleanNetwork()
        {
            var scheduler = Scheduler();
            Activity p = Activity(1), q = Activity(1), r = Activity(1), s = Activity(1);
            q.Direction = r.Direction = Direction.Backward;
            scheduler.SetActivities(new List<Activity> { p, q, r, s });
            // Two separate chains: p before q, and r before s.
            scheduler.SetConstraints(new List<Constraint> { new Constraint(p, q), new Constraint(r, s) });

            Assert.True(scheduler.LoopCheck());
            var directions = scheduler.AnalyzedActivities.ToDictionary(ana => ana.BaseActivity, ana => ana.AnalyzedDirection);
            // a backward activity after a forward one is analysed forward; a backward one without predecessors stays backward
            Assert.Equal(Direction.Forward, directions[q]);
            Assert.Equal(Direction.Backward, directions[r]);
            Assert.Equal(Direction.Forward, directions[s]);
            var constraints = scheduler.AnalyzedConstraints.ToDictionary(con => con.BaseConstraint.PrecedingActivity, con => con.Direction);
            Assert.Equal(Direction.Forward, constraints[p]);
            Assert.Equal(Direction.ForwardConserved, constraints[r]);
        }

        [Fact]
        public void AnalyzeGivesEarlyAndLateDatesAndFloatsOnAWorkCalendar()
        {
            var scheduler = Scheduler();
            // WorkCalendar works 8:00-17:00, nine units a day, Monday to Wednesday.
            var calendar = WorkCalendar(scheduler);
            Activity a = Activity(4, Level(calendar, 1, Breakability.Breakable)), b = Activity(6, Level(calendar, 1, Breakability.Breakable));
            scheduler.SetActivities(new List<Activity> { a, b });
            // The lag is counted in working hours, like the durations.
            scheduler.SetConstraints(new List<Constraint> { new Constraint(a, b) { Duration = TimeSpan.FromHours(2) } });
            Assert.True(scheduler.LoopCheck());

            scheduler.Analyze(Monday);

            var analyzed = scheduler.AnalyzedActivities.ToDictionary(ana => ana.BaseActivity);
            // a: Mon 8:00-12:00; the lag of 2 h; b: Mon 14:00-17:00 and Tue 8:00-11:00
            AssertDates(analyzed[a], At(0, 8), At(0, 12), At(1, 14), At(2, 9));
            AssertDates(analyzed[b], At(0, 14), At(1, 11), At(2, 11), At(2, 17));
            // b's late finish is the last working hour before the end of the grid (Thu 0:00): 15 working hours of float
            Assert.Equal(TimeSpan.FromHours(15), analyzed[a].TotalFloat);
            Assert.Equal(TimeSpan.FromHours(15), analyzed[b].TotalFloat);
            // a has no free float: its early finish Mon 12:00 plus 2 working hours is exactly b's
            // early start Mon 14:00. a's total float is Mon 8:00 to Tue 14:00, 9 + 6 = 15 working
            // hours.
            Assert.Equal(TimeSpan.Zero, analyzed[a].FreeFloat);
            Assert.Equal(TimeSpan.FromHours(15), analyzed[b].FreeFloat);
        }

        [Fact]
        public void AnalyzeCountsALeadOnASecondCalendarOutsideTheDuration()
        {
            var scheduler = Scheduler();
            Resource calendar = WorkCalendar(scheduler), leadCalendar = WorkCalendar(scheduler);
            // The unit Wed 12:00-13:00 is taken off both calendars.
            calendar.Workability.SetQty(At(2, 12), 0m);
            leadCalendar.Workability.SetQty(At(2, 12), 0m);
            var activity = Activity(4, Level(calendar, 1, Breakability.Breakable),
                new Requirement(leadCalendar, RequirementProfile.Level, Breakability.Breakable, 1, TimeSpan.FromHours(-1)));

            var analyzed = AnalyzeAlone(scheduler, activity);

            // the second calendar is needed 1 h before the start: Mon 8:00 is the first working hour, so 9:00-13:00;
            // at the latest Wed 13:00-17:00, its hour before at 11:00 across Wednesday's break at 12:00
            AssertDates(analyzed, At(0, 9), At(0, 13), At(2, 13), At(2, 17));
        }

        [Fact]
        public void AnalyzeStartsAnActivityOnTwoCalendarsBeforeItsCompulsoryFinish()
        {
            var scheduler = Scheduler();
            var activity = Activity(4, Level(WorkCalendar(scheduler), 1, Breakability.Breakable), Level(WorkCalendar(scheduler), 1, Breakability.Breakable));
            // Both calendars keep the same hours, so only the compulsory finish places the start.
            activity.CompulsoryFinish = At(1, 10);

            var analyzed = AnalyzeAlone(scheduler, activity);

            // 4 working hours before Tue 10:00: Mon 15:00-17:00 and Tue 8:00-10:00
            Assert.Equal(At(0, 15), analyzed.EarlyStart);
            Assert.Equal(At(1, 10), analyzed.EarlyFinish);
        }

        [Fact]
        public void AnalyzeNeedsALeadOnASecondCalendarForTheWholeDuration()
        {
            var scheduler = Scheduler();
            Resource calendar = WorkCalendar(scheduler), leadCalendar = WorkCalendar(scheduler);
            // Only the second calendar loses Mon 12:00-13:00; the activity's own hours are
            // unaffected.
            leadCalendar.Workability.SetQty(At(0, 12), 0m);
            var activity = Activity(4, Level(calendar, 1, Breakability.Breakable),
                new Requirement(leadCalendar, RequirementProfile.Level, Breakability.Unbreakable, 1, TimeSpan.FromHours(2)));

            var analyzed = AnalyzeAlone(scheduler, activity);

            // the second calendar is needed for 4 h from 2 h after the start, unbroken: after Monday's break at 12:00, 13:00-17:00
            Assert.Equal(At(0, 11), analyzed.EarlyStart);
            Assert.Equal(At(0, 15), analyzed.EarlyFinish);
        }

        /// <summary>Analyses one activity from Monday 0:00; an analysis that does not end within 30 s fails.</summary>
        private static AnalyzedActivity AnalyzeAlone(CaldavioScheduler scheduler, Activity activity)
        {
            scheduler.SetActivities(new List<Activity> { activity });
            Assert.True(scheduler.LoopCheck());
            // Wait returns false on timeout. Analyze is not cancelled and keeps running in the
            // background.
            Assert.True(Task.Run(() => scheduler.Analyze(Monday)).Wait(TimeSpan.FromSeconds(30)));
            // Single also fails unless exactly one activity was analysed.
            return scheduler.AnalyzedActivities.Single();
        }

        private static void AssertDates(AnalyzedActivity analyzed, DateTime earlyStart, DateTime earlyFinish, DateTime lateStart, DateTime lateFinish)
        {
            Assert.Equal(earlyStart, analyzed.EarlyStart);
            Assert.Equal(earlyFinish, analyzed.EarlyFinish);
            Assert.Equal(lateStart, analyzed.LateStart);
            Assert.Equal(lateFinish, analyzed.LateFinish);
        }
    }
}
