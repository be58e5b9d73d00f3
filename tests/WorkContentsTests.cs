/*
 * Exercises work-contents resources, whose units are filled with a requirement's total quantity. A
 * local helper runs the scheduler on one activity and returns its scheduled form. The theories and
 * facts compare the placed window and the quantity booked on each requirement. The last theory
 * checks that each model error is thrown as a typed exception that carries the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalriTra.Caldavio.Exceptions;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class WorkContentsTests
    {
        /// <summary>
        /// Runs with only the given resources and the single activity, then looks that activity up
        /// in the result of Run.
        /// </summary>
        private static ScheduledActivity Schedule(CaldavioScheduler scheduler, Activity activity, params Resource[] resources)
            => Scheduled(Run(scheduler, resources.ToList(), new List<Activity> { activity }), activity);

        [Theory]
        [InlineData(ProfileLimit.None, 0, 0, 0, 5, "1,1,3,3,2")]
        [InlineData(ProfileLimit.None, 2, 0, 2, 6, "3,3,3,1")]
        [InlineData(ProfileLimit.None, 0, 4, 1, 5, "1,3,3,3")]
        [InlineData(ProfileLimit.RectangleOnly, 0, 0, 2, 6, "10")]
        public void WorkContentsAreConsumedUpToTheQuantityOfEachUnit(ProfileLimit profileLimit, int minimumQuantity, int maximumElapseHours, int startHour, int finishHour, string quantities)
        {
            var scheduler = Scheduler();
            var crew = Resource(scheduler, ResourceType.WorkContents, 3);
            crew.Workability.SetQty(At(0, 0), At(0, 1), 1);
            // Sets a total of 10 with no lag and at most 3 per unit; the minimum quantity and
            // profile limit come from the case data.
            var activity = Activity(1, new Requirement(crew, RequirementProfile.Total, Breakability.Unbreakable, 10, TimeSpan.Zero,
                maximumQuantity: 3, minimumQuantity: minimumQuantity, profileLimit: profileLimit));
            // Zero hours in the data means no elapse limit.
            activity.MaximumElapse = maximumElapseHours > 0 ? TimeSpan.FromHours(maximumElapseHours) : null;

            var scheduled = Schedule(scheduler, activity, crew);

            // None: 10 taken unit by unit, as much as each unit holds (1 at 0:00 and 1:00, then 3), one requirement a unit;
            // a minimum quantity of 2 skips the units holding 1; a maximum elapse of 4 h needs a start where 4 units hold 10;
            // RectangleOnly: 2.5 a unit over the first 4 units that all hold it, one requirement
            AssertPlaced(scheduled, At(0, startHour), At(0, finishHour));
            // The expected list is parsed to decimals and compared in order with each
            // requirement's Qty. Every case sums to 10, for example 3+3+3+1 from 2:00 to 6:00 and
            // 1+3+3+3 from 1:00 to 5:00.
            Assert.Equal(quantities.Split(',').Select(decimal.Parse), scheduled.Requirements.Select(req => req.Qty));
        }

        [Fact]
        public void AWorkContentsRequirementWithoutQuantityLimitsTakesWhatEachUnitHolds()
        {
            var scheduler = Scheduler();
            var crew = Resource(scheduler, ResourceType.WorkContents, 3);
            crew.Workability.SetQty(At(0, 0), At(0, 1), 1);

            // With no maximum or minimum quantity, the unit capacity of 3 is the only cap, so the
            // result matches the first theory case.
            var scheduled = Schedule(scheduler, Activity(1, new Requirement(crew, RequirementProfile.Total, Breakability.Unbreakable, 10)), crew);

            AssertPlaced(scheduled, At(0, 0), At(0, 5));
            Assert.Equal(new[] { 1m, 1m, 3m, 3m, 2m }, scheduled.Requirements.Select(req => req.Qty));
        }

        [Fact]
        public void ATimeLimitedWorkContentsActivityWithoutRoomTakesEachOtherResourceOnce()
        {
            var scheduler = Scheduler();
            // The crew is created with quantity 0, so no unit can take any of the 10.
            Resource crew = Resource(scheduler, ResourceType.WorkContents, 0), machine = Resource(scheduler, ResourceType.Recurring, 1);
            var activity = Activity(2, new Requirement(crew, RequirementProfile.Total, Breakability.Unbreakable, 10, TimeSpan.Zero, maximumQuantity: 3), Level(machine, 1));
            activity.LimitType = LimitType.TimeLimited;

            var scheduled = Schedule(scheduler, activity, crew, machine);

            // the crew holds nothing, so the activity is placed with overload at its earliest, as a plain activity
            Assert.Equal(ScheduleStatus.PlacedWithOverload, scheduled.Status);
            Assert.Equal(At(0, 0), scheduled.ScheduledStart);
            // There is one requirement per resource, in the order the activity declared them.
            Assert.Equal(new[] { crew, machine }, scheduled.Requirements.Select(req => req.Resource));
            // The machine's single unit reads 0 at 1:00, so its level requirement was booked
            // despite the overload.
            Assert.Equal(0m, machine.Workability.GetQty(At(0, 1)));
        }

        [Theory]
        [InlineData(typeof(MultipleWorkContentsRequirementsException))]
        [InlineData(typeof(SkillAndWorkContentsRequirementsException))]
        [InlineData(typeof(WorkContentsAndTotalRequirementException))]
        [InlineData(typeof(WorkContentsAndSplitException))]
        public void AModelErrorInWorkContentsIsThrown(Type exception)
        {
            var scheduler = Scheduler();
            var crew = Resource(scheduler, ResourceType.WorkContents, 3);
            // The error type picks the second resource: another work-contents resource, a skill
            // resource built directly with its own Workability, or else a recurring machine.
            var other = exception == typeof(MultipleWorkContentsRequirementsException) ? Resource(scheduler, ResourceType.WorkContents, 3)
                : exception == typeof(SkillAndWorkContentsRequirementsException) ? new Resource(ResourceType.Skill, 0m, new Workability(scheduler))
                : Resource(scheduler, ResourceType.Recurring, 1);
            // The second requirement is Total only in the total-requirement case and Breakable
            // only in the split case, so each case breaks exactly one rule.
            var activity = Activity(1, Level(crew, 10), new Requirement(other,
                exception == typeof(WorkContentsAndTotalRequirementException) ? RequirementProfile.Total : RequirementProfile.Level,
                exception == typeof(WorkContentsAndSplitException) ? Breakability.Breakable : Breakability.Unbreakable, 1));

            // The cast needs each listed exception to derive from CaldavioActivityException.
            var thrown = (CaldavioActivityException)Assert.Throws(exception, () => Schedule(scheduler, activity, crew, other));
            Assert.Same(activity, thrown.Activity);
        }
    }
}
