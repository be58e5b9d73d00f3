/*
 * Holds the scheduler's model of an activity, the groups of alternative resources it may choose
 * from, and the date arithmetic shared by analyzed items. AlternativeGroup works with a dictionary
 * of AlternativeGroupCriteria keyed by each group's Core. ApplyCriteria narrows candidate
 * resources by that dictionary, and UpdateCriteria changes it as resources are taken, so selection
 * depends on the order of earlier updates. Analyzed turns an earliest start into early start and
 * finish dates. It walks calendar requirements over time-unit indices and scans forward until
 * every requirement's workability fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    internal class Activity
    {
        internal AlternativePattern AlternativePattern { get; set; } = AlternativePattern.Delay;
        internal TimeSpan Duration { get; set; }
        internal Direction Direction { get; set; }
        internal OverloadPlacement OverloadPlacement { get; set; }
        internal LimitType LimitType { get; set; }
        internal int Priority { get; set; }
        internal DateTime? TargetStartEarly { get; set; }
        internal DateTime? TargetFinishLate { get; set; }
        internal DateTime? CompulsoryStart { get; set; }
        internal DateTime? CompulsoryFinish { get; set; }
        internal ICollection<Requirement> Requirements { get; set; }
        internal TimeSpan? MaximumElapse { get; set; }
        internal TimeSpan? ShortestSplits { get; set; }
        /// <summary>
        /// Defaults to no practical limit on the number of splits.
        /// </summary>
        internal int MaximumSplits { get; set; } = int.MaxValue;
        internal TimeSpan? MaximumInterval { get; set; }
        /// <summary>
        /// True when either compulsory date is set; a finish alone is enough.
        /// </summary>
        internal bool Fixed => this.CompulsoryStart.HasValue || this.CompulsoryFinish.HasValue;

        internal Activity(TimeSpan duration)
        {
            this.Duration = duration;
        }
    }

    internal class AlternativeGroup
    {
        internal AlternativeGroupType Type { get; }
        internal object Core { get; }
        internal AlternativeGroup Parent { get; set; }

        internal AlternativeGroup(object core, AlternativeGroupType type)
        {
            this.Core = core;
            this.Type = type;
        }

        /// <summary>
        /// The type argument, not this.Type, picks the branch. A Child call re-enters the parent as
        /// Exclusive, so the parent's own FirstlySelected is skipped and only its remaining
        /// Selectables are offered.
        /// </summary>
        internal IEnumerable<AlternativeResource> ApplyCriteria(IEnumerable<AlternativeResource> source, AlternativeGroupType type, IDictionary<object, AlternativeGroupCriteria> alternativeGroupDictionary)
        {
            alternativeGroupDictionary.TryGetValue(this.Core, out var criteria);
            if (type != AlternativeGroupType.Exclusive &&
                criteria.FirstlySelected != null)
            {
                // Once a resource has been picked for a non-exclusive lookup, the candidates
                // shrink to that one resource.
                return source.Where(alt => criteria.FirstlySelected.Equals(alt.Resource));
            }
            else
            {
                if (type == AlternativeGroupType.Child)
                {
                    return this.Parent.ApplyCriteria(source, AlternativeGroupType.Exclusive, alternativeGroupDictionary);
                }
                else
                {
                    // Candidates that are still selectable come back in ascending Priority order,
                    // so lower numbers are tried first.
                    return source.Where(alt => criteria.Selectables.Contains(alt.Resource))
                        .OrderBy(x => x.Priority);
                }
            }
        }

        /// <summary>
        /// A Child group removes the resource from its parent's pool without locking the parent. It
        /// then removes it from its own pool and locks itself to that resource if nothing is locked
        /// yet.
        /// </summary>
        internal void UpdateCriteria(IDictionary<object, AlternativeGroupCriteria> alternativeGroupDictionary, Resource excludingResource)
        {
            
            if (this.Type == AlternativeGroupType.Child && alternativeGroupDictionary.TryGetValue(this.Parent.Core, out var parentCriteria))
            {
                parentCriteria.ExcludeResource(excludingResource, false);
            }
            if (alternativeGroupDictionary.TryGetValue(this.Core, out var ownCriteria))
            {
                ownCriteria.ExcludeResource(excludingResource, true);
            }
        }

        public override string ToString()
        {
            return $"{this.Type}|{this.Core}";
        }
    }

    internal class AlternativeGroupCriteria
    {
        internal ICollection<Resource> Selectables { get; }
        internal Resource FirstlySelected { get; private set; }
        internal AlternativeGroupCriteria(ICollection<Resource> selectables)
        {
            this.Selectables = selectables;
        }
        /// <summary>
        /// When self is true, the first resource ever excluded becomes FirstlySelected, and later
        /// calls never replace it. When self is false, the resource is only removed.
        /// </summary>
        internal void ExcludeResource(Resource excludingResource, bool self)
        {
            this.Selectables.Remove(excludingResource);
            if (self && this.FirstlySelected == null)
            {
                this.FirstlySelected = excludingResource;
            }
        }
    }

    internal class AlternativeResource
    {
        internal Resource Resource { get; }
        internal int Priority { get; }
        internal decimal QtyRatio { get; }
        internal decimal DurationRatio { get; }
        internal AlternativeResource(Resource resource, int priority, decimal qtyRatio=1, decimal durationRatio=1)
        {
            this.Resource = resource;
            this.Priority = priority;
            this.QtyRatio = qtyRatio;
            this.DurationRatio = durationRatio;
        }
        public override string ToString()
        {
            return $"({this.Priority}){this.Resource}:{this.DurationRatio}:{this.QtyRatio}";
        }
    }

    /// <summary>
    /// The early and late date pairs are written by SetEarlyDates and other code. They stay null
    /// until a placement succeeds.
    /// </summary>
    internal abstract class Analyzed
    {
        internal abstract TimeSpan Duration { get; }
        internal abstract IEnumerable<Requirement> CalendarRequirements { get; }
        internal abstract DateTime? GetEarliestStart(CaldavioScheduler scheduler, DateTime? start, DateTime? finish);
        internal DateTime? EarlyStart { get; set; }
        internal DateTime? EarlyFinish { get; set; }
        internal DateTime? LateStart { get; set; }
        internal DateTime? LateFinish { get; set; }
        /// <summary>
        /// Uses the workability of the first calendar requirement only, or null when there is none.
        /// </summary>
        internal TimeRange TimeRange => this.CalendarRequirements is not null &&
            this.CalendarRequirements.Any() ?
                this.CalendarRequirements.First().Resource.Workability :
                null;
        internal void SetEarlyDates(CaldavioScheduler scheduler, DateTime? start = null, DateTime? finish = null)
        {
            var earliestStart = this.GetEarliestStart(scheduler, start, finish);
            // With no earliest start, the early dates keep their previous values.
            if (!earliestStart.HasValue)
            {
                return;
            }
            else if (this.Duration.Equals(TimeSpan.Zero))
            {
                this.EarlyStart = earliestStart;
                this.EarlyFinish = earliestStart;
            }
            else
            {
                var calendarReqs = this.CalendarRequirements;
                if (!calendarReqs.Any())
                {
                    this.EarlyStart = scheduler.TimeRange.Push(earliestStart);
                    this.EarlyFinish = scheduler.TimeRange.Push(earliestStart.Value.Add(this.Duration));
                }
                else if (calendarReqs.Count() == 1)
                {
                    var primary = calendarReqs.First();
                    this.EarlyStart = primary.SearchCalendar(earliestStart.Value, this.Duration, Direction.Forward);
                    this.EarlyFinish = this.EarlyStart.HasValue ?
                        primary.AddDate(this.EarlyStart.Value, this.Duration, this.Duration) :
                        null;
                }
                else
                {
                    // With several calendars, each time unit from the earliest start is tried in
                    // turn. If no unit fits before the end of the range, the early dates are left
                    // unchanged.
                    for (var index = scheduler.TimeRange.ConvDate2Index(earliestStart.Value); index < scheduler.TimeRange.Length; index++)
                    {
                        var finishIndex = this.TryPlaceForward(scheduler.TimeRange, calendarReqs, index, this.Duration);
                        if (finishIndex >= 0)
                        {
                            this.EarlyStart = scheduler.TimeRange.ConvIndex2Date(index, StartEnd.Start);
                            this.EarlyFinish = scheduler.TimeRange.ConvIndex2Date(finishIndex, StartEnd.Start);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the finish index for a placement that starts at index, or -1. It first checks
        /// lead offsets before the start, then offsets from the start up to the longest requirement
        /// tail.
        /// </summary>
        private int TryPlaceForward(TimeRange timeRange, IEnumerable<Requirement> calendarReqs, int index, TimeSpan duration)
        {
            var durIndex = timeRange.TimeSpan2TimeUnits(duration);
            var minLeadr = timeRange.TimeSpan2TimeUnits(calendarReqs.Min(req => req.Leadr));
            // The tail is the furthest end of any requirement. A requirement without its own Dur
            // is taken to last the whole activity duration.
            var maxTail = timeRange.TimeSpan2TimeUnits(calendarReqs.Max(req => req.Leadr.Add(req.Dur.HasValue ? req.Dur.Value : duration)));
            var breakables = calendarReqs.Where(req => req.Breakability == Breakability.Breakable);
            var unbreakables = calendarReqs.Where(req => req.Breakability == Breakability.Unbreakable);
            var backwardBreakOffset = 0;
            // Runs only when some requirement has a negative lead. For example, with a minLeadr of
            // -2, offsets -1 and -2 are checked.
            for (var offset = -1; offset >= minLeadr;)
            {
                // A breakable requirement that fails is pushed one more unit earlier and checked
                // again at the same offset. Running before index 0 rejects the start.
                if (breakables.Any(req => !req.IsWorkabilityAdequate(index, offset, backwardBreakOffset, duration)))
                {
                    backwardBreakOffset--;
                    if (index + offset + backwardBreakOffset < 0)
                    {
                        return -1;
                    }
                }
                else if (unbreakables.Any(req => !req.IsWorkabilityAdequate(index, offset, backwardBreakOffset, duration)))
                {
                    return -1;
                }
                else
                {
                    offset--;
                }
            }
            var forwardBreakOffset = 0;
            var forwardDurOffset = 0;
            for (var offset = 0; offset < maxTail;)
            {
                if (breakables.Any(req => !req.IsWorkabilityAdequate(index, offset, forwardBreakOffset, duration)))
                {
                    // A gap at the very first unit is never bridged, so a placement cannot begin
                    // on an unworkable unit.
                    if (offset == 0)
                    {
                        return -1;
                    }
                    else
                    {
                        forwardBreakOffset++;
                        if (index + offset + forwardBreakOffset >= timeRange.Length)
                        {
                            return -1;
                        }
                    }
                }
                else if (unbreakables.Any(req => !req.IsWorkabilityAdequate(index, offset, forwardBreakOffset, duration)))
                {
                    return -1;
                }
                else
                {
                    // Records the break shift reached at the end of the activity's own duration.
                    // This matters when another requirement's tail runs past durIndex.
                    if (offset == durIndex)
                    {
                        forwardDurOffset = forwardBreakOffset;
                    }
                    offset++;
                }
            }
            // For example, with index 10, durIndex 3 and one breakable gap bridged inside the
            // duration, this returns 14. If the recorded shift is 0, the final break offset is
            // used instead.
            return index + durIndex + (forwardDurOffset == 0 ? forwardBreakOffset : forwardDurOffset);
        }

        /// <summary>
        /// Moves a date by a working duration; negative durations move backwards. It returns null
        /// when no placement fits inside the workability range.
        /// </summary>
        internal DateTime? AddDate(DateTime from, TimeSpan duration)
        {
            if (duration.Equals(TimeSpan.Zero))
            {
                return from;
            }
            var calendarReqs = this.CalendarRequirements;
            if (!calendarReqs.Any())
            {
                return from.Add(duration);
            }
            var primary = calendarReqs.First();
            if (calendarReqs.Count() == 1)
            {
                return primary.Resource.AddDate(from, duration);
            }
            var workability = primary.Resource.Workability;
            var blockIndex = workability.ConvDate2Index(from);
            if (duration > TimeSpan.Zero)
            {
                // Forward: the first start index that places successfully gives the finish date.
                for (var index = blockIndex; index < workability.Length; index++)
                {
                    var finishIndex = this.TryPlaceForward(workability, calendarReqs, index, duration);
                    if (finishIndex >= 0)
                    {
                        return workability.ConvIndex2Date(finishIndex, StartEnd.Start);
                    }
                }
            }
            else
            {
                // Backward: scans start indices downward and places each one forward by the
                // absolute duration. It returns the latest start whose finish does not pass the
                // original date.
                for (var index = blockIndex; index >= 0; index--)
                {
                    var finishIndex = this.TryPlaceForward(workability, calendarReqs, index, -duration);
                    if (finishIndex >= 0 && finishIndex <= blockIndex)
                    {
                        return workability.ConvIndex2Date(index, StartEnd.Start);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts working time between two dates, and the result is negative when from is later
        /// than until.
        /// </summary>
        internal TimeSpan Subtract(DateTime from, DateTime until)
        {
            if (from > until)
            {
                return -this.Subtract(until, from);
            }
            // Only requirements that cover the whole activity count here: those with no lead and
            // no own duration.
            var calendarReqs = this.CalendarRequirements.Where(cal => cal.Leadr == TimeSpan.Zero && !cal.Dur.HasValue);
            if (calendarReqs == null || !calendarReqs.Any())
            {
                return until.Subtract(from);
            }
            var count = 0;
            var workability = calendarReqs.First().Resource.Workability;
            var untilIndex = workability.ConvDate2Index(until);
            // Counts the units in the half-open range from to until. For example, indices 4 to 8
            // with unit 5 idle on one calendar give 3 units.
            for (var index = workability.ConvDate2Index(from); index < untilIndex; index++)
            {
                if (calendarReqs.All(cal => cal.Resource.Workability.Qty[index] > decimal.Zero))
                {
                    count++;
                }
            }
            return workability.TimeUnits2TimeSpan(count);
        }
    }
}
