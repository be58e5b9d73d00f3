using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ZalriTra.Caldavio.Tests.TestModel;
using static ZalriTra.Caldavio.Tests.ScheduleTests;

namespace ZalriTra.Caldavio.Tests
{
    public class SkillTests
    {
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
            scheduler.SetSkills(new List<Skill> { new Skill(skill, new List<AlternativeResource> { new AlternativeResource(first, 1), new AlternativeResource(second, 2, 1, durationRatio) }) });
            Activity busy = Activity(5, Level(first, 1)), skilled = Activity(4, Level(skill, 1));
            busy.CompulsoryStart = At(0, 0);
            skilled.AlternativePattern = pattern;
            scheduler.SetResources(new List<Resource> { first, second, skill });
            scheduler.SetActivities(new List<Activity> { busy, skilled });
            scheduler.SetConstraints(new List<Constraint>());
            scheduler.LoopCheck();
            scheduler.Analyze(Monday);

            scheduler.Schedule();

            // the first alternative is busy until 5:00; the second is free but takes durationRatio times as long
            var scheduled = Scheduled(scheduler, skilled);
            AssertPlaced(scheduled, At(0, startHour), At(0, finishHour));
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
            Activity busy = Activity(3, Level(welder1, 1)), job = Activity(2, Level(welding, 1), Level(lifting, 1));
            busy.CompulsoryStart = At(0, 0);
            job.AlternativePattern = AlternativePattern.AlternativeDelay;
            scheduler.SetResources(new List<Resource> { welder1, welder2, crane, welding, lifting });
            scheduler.SetActivities(new List<Activity> { busy, job });
            scheduler.SetConstraints(new List<Constraint>());
            scheduler.LoopCheck();
            scheduler.Analyze(Monday);

            scheduler.Schedule();

            var scheduled = Scheduled(scheduler, job);
            AssertPlaced(scheduled, At(0, 0), At(0, 2));
            // welding goes to the second welder, as the first is busy until 3:00; lifting to the crane
            var resources = scheduled.Requirements.Select(req => req.Resource).ToList();
            Assert.Equal(2, resources.Count);
            Assert.Contains(welder2, resources);
            Assert.Contains(crane, resources);
        }
    }
}
