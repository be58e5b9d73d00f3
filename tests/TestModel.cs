using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;
using ZalriTra.Caldavio.License;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriTra.Caldavio.Tests
{
    /// <summary>
    /// Begins the tests behind the licence check: puts a licence granting the given options (all when none are given)
    /// into CaldavioScheduler's static field, so that the scheduler constructed next skips the check. No key is made.
    /// </summary>
    internal static class TestModel
    {
        internal static readonly DateTime Monday = new DateTime(2026, 1, 5);

        internal static void SetLicense(params LicenseOption[] options)
        {
            // An explicit null clears the licence; a call with no arguments grants every option.
            CaldavioLicense license = null;
            if (options != null)
            {
                license = new CaldavioLicense(null, null);
                var granted = (ISet<LicenseOption>)typeof(CaldavioLicense)
                    .GetProperty("GrantedOptions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(license);
                // An empty list means every value of LicenseOption.
                foreach (var option in options.Length == 0 ? Enum.GetValues<LicenseOption>() : options)
                {
                    granted.Add(option);
                }
            }
            // A static field: the instance argument is null.
            typeof(CaldavioScheduler).GetField("License", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, license);
        }

        /// <summary>An hourly scheduler over three days from Monday 0:00, every option granted.</summary>
        internal static CaldavioScheduler Scheduler(int days = 3)
        {
            SetLicense();
            return new CaldavioScheduler(Monday, Monday.AddDays(days), TimeSpan.FromHours(1), false);
        }

        /// <summary>A resource of the given type with the given quantity over the whole grid.</summary>
        internal static Resource Resource(CaldavioScheduler scheduler, ResourceType type, decimal qty)
        {
            var resource = new Resource(type, 1m, new Workability(scheduler));
            // Quantity is set over the scheduler's whole span, from Start to Finish.
            resource.Workability.SetQty(scheduler.Start, scheduler.Finish, qty);
            return resource;
        }

        /// <summary>A calendar resource working 8:00-17:00 every day.</summary>
        internal static Resource WorkCalendar(CaldavioScheduler scheduler)
        {
            var calendar = new Resource(ResourceType.Calendar, 0m, new Workability(scheduler));
            // The loop runs through the finish day as well, since its date is not after Finish.
            for (var day = scheduler.Start.Date; day <= scheduler.Finish; day = day.AddDays(1))
            {
                calendar.Workability.SetQty(day.AddHours(8), day.AddHours(16), 1m);
            }
            return calendar;
        }

        internal static Activity Activity(int hours, params Requirement[] requirements)
        {
            return new Activity(TimeSpan.FromHours(hours)) { Requirements = requirements.ToList() };
        }

        internal static Requirement Level(Resource resource, decimal qty, Breakability breakability = Breakability.Unbreakable)
        {
            return new Requirement(resource, RequirementProfile.Level, breakability, qty);
        }

        /// <summary>Runs the scheduler as a caller does: Set..., LoopCheck (a clean network), Analyze from Monday 0:00, Schedule.</summary>
        internal static CaldavioScheduler Run(CaldavioScheduler scheduler, IList<Resource> resources, IList<Activity> activities,
            IList<Constraint> constraints = null, Comparison<AnalyzedActivity> comparison = null)
        {
            scheduler.SetResources(resources);
            scheduler.SetActivities(activities);
            scheduler.SetConstraints(constraints ?? new List<Constraint>());
            // A loop in the network fails the test here, before any analysis.
            Assert.True(scheduler.LoopCheck());
            // Analysis starts at the scheduler's own start, Monday 0:00.
            scheduler.Analyze(Monday);
            // A null comparison leaves the placement order to the scheduler.
            scheduler.Schedule(comparison);
            return scheduler;
        }

        internal static ScheduledActivity Scheduled(CaldavioScheduler scheduler, Activity activity)
            => scheduler.ScheduledActivities.Single(sca => sca.BaseActivity.BaseActivity == activity);

        internal static void AssertPlaced(ScheduledActivity scheduled, DateTime start, DateTime finish)
        {
            // Only a placement without overload passes; overload cases check the status
            // themselves.
            Assert.Equal(ScheduleStatus.PlacedWithoutOverload, scheduled.Status);
            Assert.Equal(start, scheduled.ScheduledStart);
            Assert.Equal(finish, scheduled.ScheduledFinish);
        }

        internal static DateTime At(int day, int hour) => Monday.AddDays(day).AddHours(hour);
    }
}
