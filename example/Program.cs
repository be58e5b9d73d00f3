/*
 * Builds and prints a schedule for three jobs over a five-day horizon starting on a Monday. It
 * exits with 1 if the scheduler's constructor rejects the licence keys from the command line. It
 * uses two resources: a machine with quantity 1 across the whole horizon, and a calendar open from
 * 8:00 to 16:00 each day. Each job needs one of each resource. Resources, activities and
 * constraints are all set before the check, analysis and scheduling calls run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriTra.Caldavio.Exceptions;

namespace ZalriTra.Caldavio.Example
{
    /// <summary>
    /// A small job shop: one machine working 8:00-17:00, three jobs on it, and a lag of 2 h between welding and painting.
    /// dotnet run --project example -- &lt;licenseKey&gt; &lt;protectKey&gt;
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var monday = new DateTime(2026, 1, 5);
            CaldavioScheduler scheduler;
            try
            {
                // Missing command-line arguments become null keys; a LicenseException from here
                // ends the run with exit code 1 before any resource is built.
                scheduler = new CaldavioScheduler(monday, monday.AddDays(5), TimeSpan.FromHours(1), false,
                    args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null);
            }
            catch (LicenseException exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }

            var machine = new Resource(ResourceType.Recurring, 1m, new Workability(scheduler));
            machine.Workability.SetQty(scheduler.Start, scheduler.Finish, 1m);
            var workCalendar = new Resource(ResourceType.Calendar, 0m, new Workability(scheduler));
            // Finish is Monday plus 5 days, so the strict less-than gives five windows, Monday to
            // Friday.
            for (var day = monday; day < scheduler.Finish; day = day.AddDays(1))
            {
                workCalendar.Workability.SetQty(day.AddHours(8), day.AddHours(16), 1m);
            }

            // Output reaches each job only through ScheduledActivity.BaseActivity.BaseActivity, so
            // this map supplies the display labels.
            var names = new Dictionary<Activity, string>();
            // The machine requirement is unbreakable but the calendar requirement is breakable.
            // Each call registers its new Activity in names.
            Activity Job(string name, int hours)
            {
                // MaximumSplits 1: a job is not split, so the licence's Split option is not needed
                var job = new Activity(TimeSpan.FromHours(hours))
                {
                    MaximumSplits = 1,
                    Requirements = new List<Requirement>
                    {
                        new Requirement(machine, RequirementProfile.Level, Breakability.Unbreakable, 1m),
                        new Requirement(workCalendar, RequirementProfile.Level, Breakability.Breakable, 1m),
                    },
                };
                names.Add(job, name);
                return job;
            }
            Activity cutting = Job("cutting", 3), welding = Job("welding", 4), painting = Job("painting", 2);

            scheduler.SetResources(new List<Resource> { machine, workCalendar });
            scheduler.SetActivities(new List<Activity> { cutting, welding, painting });
            // Links welding to painting with a 2-hour Duration.
            scheduler.SetConstraints(new List<Constraint> { new Constraint(welding, painting) { Duration = TimeSpan.FromHours(2) } });
            scheduler.LoopCheck();
            scheduler.Analyze(monday);
            scheduler.Schedule();

            // Ordered by scheduled start; "ddd HH:mm" prints a day abbreviation and 24-hour time,
            // such as "Mon 08:00".
            foreach (var scheduled in scheduler.ScheduledActivities.OrderBy(sca => sca.ScheduledStart))
            {
                Console.WriteLine($"{names[scheduled.BaseActivity.BaseActivity],-9} early start {scheduled.BaseActivity.EarlyStart:ddd HH:mm}"
                    + $"  scheduled {scheduled.ScheduledStart:ddd HH:mm} - {scheduled.ScheduledFinish:ddd HH:mm}  {scheduled.Status}");
            }
            return 0;
        }
    }
}
