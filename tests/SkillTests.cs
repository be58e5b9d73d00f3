/*
 * Tests of skill resources, which scheduling turns into one concrete resource chosen from the
 * skill's alternatives registered through SetSkills. They cover how each AlternativePattern weighs
 * waiting against a slower alternative, one resource per skill when an activity needs two skills,
 * load spreading by EqualizedSkill, and alternative groups that link or exclude a choice. The
 * results are read from the requirements of each scheduled activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ZalriTra.Caldavio.Tests.TestModel;

namespace ZalriTra.Caldavio.Tests
{
    public class SkillTests
    {
        /// <summary>
        /// With the first resource busy until 5:00, AlternativeDelay takes the second at ratio 2
        /// (0:00-8:00, before 9:00) but waits for the first at ratio 3 (5:00-9:00, not 0:00-12:00).
        /// Alternative takes the free second even at 12:00. Delay waits for the first even though
        /// 8:00 was possible.
        /// </summary>
        [Theory]
        [InlineData(AlternativePattern.AlternativeDelay, 2, 1, 0, 8)]
        [InlineData(AlternativePattern.AlternativeDelay, 3, 0, 5, 9)]
        [InlineData(AlternativePattern.Alternative, 3, 1, 0, 12)]
        [InlineData(AlternativePattern.Delay, 2, 0, 5, 9)]
        public void TheAlternativePatternChoosesTheResource(AlternativePattern pattern, int durationRatio, int chosen, int startHour, int finishHour)
        {
            var scheduler = Scheduler();
            var first = Resource(scheduler, ResourceType.Recurring, 1);
            var second = Resource(scheduler, ResourceType.Recurring, 1);
            var skill = new Resource(ResourceType.Skill, 0m, new Workability(scheduler));
            // The last argument to the second alternative is the duration ratio, which scales the
            // 4 h activity to 8 or 12 hours.
            scheduler.SetSkills(new List<Skill> { new Skill(skill, new List<AlternativeResource> { new AlternativeResource(first, 1), new AlternativeResource(second, 2, 1, durationRatio) }) });
            Activity busy = Activity(5, Level(first, 1)), skilled = Activity(4, Level(skill, 1));
            busy.CompulsoryStart = At(0, 0);
            skilled.AlternativePattern = pattern;
            Run(scheduler, new List<Resource> { first, second, skill }, new List<Activity> { busy, skilled });

            // the first alternative is busy until 5:00; the second is free but takes durationRatio times as long
            var scheduled = Scheduled(scheduler, skilled);
            AssertPlaced(scheduled, At(0, startHour), At(0, finishHour));
            // The single scheduled requirement names the concrete alternative, not the skill.
            Assert.Equal(new[] { first, second }[chosen], Assert.Single(scheduled.Requirements).Resource);
        }

        [Fact]
        public void AnActivityWithTwoSkillsGetsOneResourceForEach()
        {
            var scheduler = Scheduler();
            Resource welder1 = Resource(scheduler, ResourceType.Recurring, 1), welder2 = Resource(scheduler, ResourceType.Recurring, 1), crane = Resource(scheduler, ResourceType.Recurring, 1);
            Resource welding = new Resource(ResourceType.Skill, 0m, new Workability(scheduler)), lifting = new Resource(ResourceType.Skill, 0m, new Workability(scheduler));
            scheduler.SetSkills(new List<Skill>
            {
                new Skill(welding, new List<AlternativeResource> { new AlternativeResource(welder1, 1), new AlternativeResource(welder2, 2) }),
                new Skill(lifting, new List<AlternativeResource> { new AlternativeResource(crane, 1) }),
            });
            // The job needs one welding and one lifting resource, and welder1 is busy from 0:00 to
            // 3:00.
            Activity busy = Activity(3, Level(welder1, 1)), job = Activity(2, Level(welding, 1), Level(lifting, 1));
            busy.CompulsoryStart = At(0, 0);
            job.AlternativePattern = AlternativePattern.AlternativeDelay;
            Run(scheduler, new List<Resource> { welder1, welder2, crane, welding, lifting }, new List<Activity> { busy, job });

            var scheduled = Scheduled(scheduler, job);
            // The job starts at once, because welder2 is free from 0:00.
            AssertPlaced(scheduled, At(0, 0), At(0, 2));
            // welding goes to the second welder, as the first is busy until 3:00; lifting to the crane
            var resources = scheduled.Requirements.Select(req => req.Resource).ToList();
            // One requirement is resolved for each skill.
            Assert.Equal(2, resources.Count);
            Assert.Contains(welder2, resources);
            Assert.Contains(crane, resources);
        }

        [Theory]
        [InlineData(ResourceType.Skill, 0)]
        [InlineData(ResourceType.EqualizedSkill, 1)]
        public void AnEqualizedSkillSpreadsTheLoadOverItsAlternatives(ResourceType skillType, int chosenForSecond)
        {
            var scheduler = Scheduler();
            // Both resources have capacity 2, so either one can take both activities at 0:00.
            Resource first = Resource(scheduler, ResourceType.Recurring, 2), second = Resource(scheduler, ResourceType.Recurring, 2);
            var skill = new Resource(skillType, 0m, new Workability(scheduler));
            scheduler.SetSkills(new List<Skill> { new Skill(skill, new List<AlternativeResource> { new AlternativeResource(first, 1), new AlternativeResource(second, 2) }) });
            Activity one = Activity(2, Level(skill, 1)), other = Activity(2, Level(skill, 1));
            one.AlternativePattern = other.AlternativePattern = AlternativePattern.AlternativeDelay;
            Run(scheduler, new List<Resource> { first, second, skill }, new List<Activity> { one, other });

            // both alternatives can take both activities at 0:00; equalizing prefers the one with the lesser load so far
            var chosen = scheduler.ScheduledActivities.OrderBy(sca => sca.BaseActivity.ScheduleOrder).Select(sca => Assert.Single(sca.Requirements).Resource).ToList();
            // The first activity takes the first alternative in both cases. Only the equalized
            // skill sends the second activity to the other resource.
            Assert.Equal(new[] { first, new[] { first, second }[chosenForSecond] }, chosen);
        }

        [Theory]
        [InlineData(AlternativeGroupType.Linked, 1, 2)]
        [InlineData(AlternativeGroupType.Exclusive, 0, 5)]
        public void AnAlternativeGroupLinksOrExcludesTheFirstChoice(AlternativeGroupType groupType, int chosenForSecond, int secondStartHour)
        {
            var scheduler = Scheduler();
            Resource first = Resource(scheduler, ResourceType.Recurring, 1), second = Resource(scheduler, ResourceType.Recurring, 1);
            var skill = new Resource(ResourceType.Skill, 0m, new Workability(scheduler));
            scheduler.SetSkills(new List<Skill> { new Skill(skill, new List<AlternativeResource> { new AlternativeResource(first, 1), new AlternativeResource(second, 2) }) });
            var group = new AlternativeGroup("group", groupType);
            // The dictionary key matches the name given to the AlternativeGroup, and its criteria
            // list both alternatives.
            scheduler.AlternativeGroupDictionary = new Dictionary<object, AlternativeGroupCriteria> { { "group", new AlternativeGroupCriteria(new List<Resource> { first, second }) } };
            Activity busy = Activity(5, Level(first, 1)), one = Activity(2, GroupRequirement(skill, group)), other = Activity(2, GroupRequirement(skill, group));
            busy.CompulsoryStart = At(0, 0);
            one.AlternativePattern = other.AlternativePattern = AlternativePattern.AlternativeDelay;
            Run(scheduler, new List<Resource> { first, second, skill }, new List<Activity> { busy, one, other });

            // the first of the two takes the second resource (the first is busy until 5:00); Linked keeps it for the other, Exclusive takes it away
            var ordered = scheduler.ScheduledActivities.Where(sca => sca.BaseActivity.BaseActivity != busy).OrderBy(sca => sca.BaseActivity.ScheduleOrder).ToList();
            AssertPlaced(ordered[0], At(0, 0), At(0, 2));
            Assert.Equal(second, Assert.Single(ordered[0].Requirements).Resource);
            // Linked keeps the second resource, so the other activity waits until 2:00 behind the
            // first. Exclusive sends it to the first resource, which is free only at 5:00.
            AssertPlaced(ordered[1], At(0, secondStartHour), At(0, secondStartHour + 2));
            Assert.Equal(new[] { first, second }[chosenForSecond], Assert.Single(ordered[1].Requirements).Resource);
        }

        private static Requirement GroupRequirement(Resource skill, AlternativeGroup group)
            => new Requirement(skill, RequirementProfile.Level, Breakability.Unbreakable, 1, TimeSpan.Zero, alternateGroup: group);
    }
}
