/*
 * Tests of the maximum duration on a constraint. The plain scheduler only marks a maximum it
 * exceeds, while the soft-logic scheduler delays the preceding activity to keep it, both when
 * scheduling and in the analysis. A last test runs the setup scheduler with a setup manager. Each
 * test sets a license before it builds a scheduler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class SoftLogicTests
    {
        [Theory]
        [InlineData(null, 0, ConstraintStatus.MaximumDurationExceeded)]
        [InlineData(false, 3, ConstraintStatus.Normal)]
        [InlineData(true, 3, ConstraintStatus.Normal)]
        public void AMaximumDurationDelaysThePrecedingActivity(bool? secure, int precedingStartHour, ConstraintStatus status)
        {
            SetLicense();
            var start = Monday;
            // A null case builds the plain scheduler; true or false is passed as the first flag of
            // the soft-logic scheduler.
            var scheduler = secure.HasValue
                ? new CaldavioSoftLogicScheduler(start, start.AddDays(3), TimeSpan.FromHours(1), secure.Value, false)
                : new CaldavioScheduler(start, start.AddDays(3), TimeSpan.FromHours(1), false);
            Resource cutter = Resource(scheduler, ResourceType.Recurring, 1), oven = Resource(scheduler, ResourceType.Recurring, 1);
            Activity busy = Activity(6, Level(oven, 1)), cut = Activity(2, Level(cutter, 1)), bake = Activity(2, Level(oven, 1));
            busy.CompulsoryStart = At(0, 0);
            // Cutting must finish at most 1 h before baking starts.
            Run(scheduler, new List<Resource> { cutter, oven }, new List<Activity> { busy, cut, bake }, new List<Constraint> { new Constraint(cut, bake) { MaxDuration = TimeSpan.FromHours(1) } });

            // the oven is busy until 6:00, so baking starts at 6:00; soft logic delays cutting to end at most 1 h before it
            AssertPlaced(Scheduled(scheduler, cut), At(0, precedingStartHour), At(0, precedingStartHour + 2));
            AssertPlaced(Scheduled(scheduler, bake), At(0, 6), At(0, 8));
            // Both soft-logic variants give the same placement and keep the status Normal.
            Assert.Equal(status, Assert.Single(scheduler.ScheduledConstraints).BaseConstraint.Status);
        }

        [Fact]
        public void MaximumDurationsDelayEachPrecedingActivityInTheAnalysis()
        {
            SetLicense();
            var scheduler = new CaldavioSoftLogicScheduler(Monday, Monday.AddDays(3), TimeSpan.FromHours(1), false, false);
            Activity cut = Activity(2), bake = Activity(2), pack = Activity(2);
            pack.TargetStartEarly = At(0, 10);
            scheduler.SetActivities(new List<Activity> { cut, bake, pack });
            scheduler.SetConstraints(new List<Constraint>
            {
                new Constraint(cut, bake) { MaxDuration = TimeSpan.FromHours(1) },
                new Constraint(bake, pack) { MaxDuration = TimeSpan.FromHours(1) },
            });
            Assert.True(scheduler.LoopCheck());

            scheduler.Analyze(Monday);

            // packing starts at 10:00, so baking ends at 9:00 at the earliest, and then cutting at 6:00
            var analyzed = scheduler.AnalyzedActivities.ToDictionary(ana => ana.BaseActivity);
            // Each early start is the finish minus the 2 h duration: 9 − 2 = 7 and 6 − 2 = 4.
            Assert.Equal(At(0, 7), analyzed[bake].EarlyStart);
            Assert.Equal(At(0, 4), analyzed[cut].EarlyStart);
        }

        [Fact]
        public void TheSetupSchedulerSchedulesThroughSetupActivities()
        {
            SetLicense();
            var scheduler = new CaldavioSetupScheduler(Monday, Monday.AddDays(3), TimeSpan.FromHours(1), false);
            // The setup function returns null for every pair of activities on a resource.
            scheduler.SetSetupManager(new CaldavioSetupManager((precedor, successor, resource) => null));
            var machine = Resource(scheduler, ResourceType.Recurring, 1);
            Activity first = Activity(3, Level(machine, 1)), second = Activity(2, Level(machine, 1));
            Run(scheduler, new List<Resource> { machine }, new List<Activity> { first, second }, new List<Constraint> { new Constraint(first, second) });

            // The setup scheduler produces SetupScheduledActivity results.
            Assert.All(scheduler.ScheduledActivities, scheduled => Assert.IsType<SetupScheduledActivity>(scheduled));
            AssertPlaced(Scheduled(scheduler, first), At(0, 0), At(0, 3));
            // With null setups, the second activity starts right as the first ends, at 3:00.
            AssertPlaced(Scheduled(scheduler, second), At(0, 3), At(0, 5));
        }
    }
}
