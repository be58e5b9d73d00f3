/*
 * Describes how an activity needs a resource: a quantity, a lead offset (Leadr) and an optional
 * span length (Dur) from the activity start, plus quantity bounds and a link to the requirement it
 * was copied from. SearchCalendar finds the nearest date where a calendar resource is workable,
 * forward or backward. IsWorkabilityAdequate and WorkContentsCheck test one time unit at a time
 * and subtract the demand straight from the resource's shared Workability.Qty array, optionally
 * reporting the amounts as Consumption records. AddDate turns an offset from the activity start
 * into a date.
 */
using System;
using System.Collections.Generic;

namespace ZalriTra.Caldavio
{
  internal class Requirement
  {
        internal Resource Resource { get; set; }
        internal RequirementProfile ProType { get; set; }
        internal Breakability Breakability { get; set; }
        internal decimal Qty { get; set; }
        internal TimeSpan Leadr { get; set; }
        internal TimeSpan? Dur { get; set; }
        internal AlternativeGroup AlternativeGroup { get; set; }
        internal decimal MaximumQuantity { get; set; }
        internal decimal MinimumQuantity { get; set; }
        internal ProfileLimit ProfileLimit { get; set; }
        internal Requirement OriginalRequirement { get; set; }

        /// <summary>
        /// By default the quantity range is unbounded above (decimal.MaxValue) and starts at zero.
        /// </summary>
        public Requirement(Resource resource, RequirementProfile proType, Breakability breakability, decimal qty, TimeSpan leadr, TimeSpan? dur = null, AlternativeGroup alternateGroup = null,
            decimal maximumQuantity = decimal.MaxValue, decimal minimumQuantity = decimal.Zero, ProfileLimit profileLimit = ProfileLimit.None, Requirement origin = null)
    {
      Resource = resource;
      ProType = proType;
      Breakability = breakability;
      Qty = qty;
      Leadr = leadr;
            Dur = dur;
      AlternativeGroup = alternateGroup;
      MaximumQuantity = maximumQuantity;
      MinimumQuantity = minimumQuantity;
      ProfileLimit = profileLimit;
            OriginalRequirement = origin;
    }

        /// <summary>
        /// Leaves AlternativeGroup null, MinimumQuantity zero and ProfileLimit at its default
        /// value.
        /// </summary>
        public Requirement(Resource resource, RequirementProfile proType, Breakability breakability, decimal qty, TimeSpan leadr, TimeSpan? dur, Requirement origin)
    {
      Resource = resource;
      ProType = proType;
      Breakability = breakability;
      Qty = qty;
      Leadr = leadr;
      Dur = dur;
      MaximumQuantity = decimal.MaxValue;
            OriginalRequirement = origin;
    }

        /// <summary>
        /// Dur and OriginalRequirement stay null, so the methods below fall back to the activity
        /// duration they are given.
        /// </summary>
        public Requirement(Resource resource, RequirementProfile proType, Breakability breakability, decimal qty)
    {
      Resource = resource;
      ProType = proType;
      Breakability = breakability;
      Qty = qty;
      Leadr = TimeSpan.Zero;
      MaximumQuantity = decimal.MaxValue;
    }

        /// <summary>
        /// Copies origin, then fixes Dur so later calls no longer fall back to an activity
        /// duration.
        /// </summary>
        internal Requirement(Requirement origin, TimeSpan defaultDuration) : this(origin)
    {
            Dur = origin.Dur ?? defaultDuration;
    }

        /// <summary>
        /// OriginalRequirement points at origin itself, so copying a copy links to the copy rather
        /// than to its source.
        /// </summary>
        internal Requirement(Requirement origin)
    {
      Resource = origin.Resource;
      ProType = origin.ProType;
      Breakability = origin.Breakability;
      Qty = origin.Qty;
      Leadr = origin.Leadr;
      Dur = origin.Dur;
      AlternativeGroup = origin.AlternativeGroup;
      MaximumQuantity = origin.MaximumQuantity;
      MinimumQuantity = origin.MinimumQuantity;
      ProfileLimit = origin.ProfileLimit;
            OriginalRequirement = origin;
    }

        /// <summary>
        /// Leadr and the span length become time units of the resource's Workability, with Dur
        /// falling back to activityDuration. Non-calendar resources return null.
        /// </summary>
        public DateTime? SearchCalendar(DateTime start, TimeSpan activityDuration, Direction direction)
    {
      var leadrIndex  = Resource.Workability.TimeSpan2TimeUnits(Leadr);
            var durIndex = Resource.Workability.TimeSpan2TimeUnits(Dur ?? activityDuration);
      if (Resource.ResType == ResourceType.Calendar)
      {
        if (direction == Direction.Forward)
        {
          return SearchCalendarForward(start, leadrIndex, durIndex);
        }
        else
        {
          return SearchCalendarBackward(start, leadrIndex, durIndex, activityDuration);
        }
      }
            return null;
    }

        /// <summary>
        /// A breakable requirement takes the pushed date as is. Otherwise the window from
        /// start+lead to start+lead+dur (exclusive) moves by one unit until every unit has Qty
        /// above zero. Example: lead 1, dur 2, start index 5 test units 6 and 7. Null once the
        /// window would pass the table's end.
        /// </summary>
        private DateTime? SearchCalendarForward(DateTime start, int leadrIndex, int durIndex)
    {
      var result = Resource.Workability.Push(start);
      if (Breakability == Breakability.Breakable || !result.HasValue)
      {
        return result;
      }
      var startIndex = Resource.Workability.ConvDate2Index(result.Value);
      do
      {
        if (startIndex > Resource.Workability.Length - leadrIndex - durIndex)
        {
          return null;
        }
        var available = true;
        for (int index = startIndex+ leadrIndex; index < startIndex+ leadrIndex+ durIndex; index++)
        {
            if (Resource.Workability.Qty[index] <= decimal.Zero)
          {
            available = false;
            break;
          }
        }
        if (available)
        {
          return Resource.Workability.ConvIndex2Date(startIndex, StartEnd.Start);
        }
        startIndex++;
      } while (true);
    }

        /// <summary>
        /// startIndex is the unit before the pulled date, treated as the activity's last unit.
        /// Example: startIndex 9, activity 4 units, lead 1, dur 2: the activity covers 6 to 9 and
        /// units 7 and 8 are tested. It steps back one unit at a time, returning null once the span
        /// would start below index 0.
        /// </summary>
        private DateTime? SearchCalendarBackward(DateTime start, int leadrIndex, int durIndex, TimeSpan activityDuration)
    {
      var result = Resource.Workability.Pull(start);
      if (Breakability == Breakability.Breakable || !result.HasValue)
      {
        return result;
      }
      var activityDurIndex = Resource.Workability.TimeSpan2TimeUnits(activityDuration);
      var startIndex = Resource.Workability.ConvDate2Index(result.Value) - 1;
      do
      {
        var spanStartIndex = startIndex - activityDurIndex + leadrIndex + 1;
        if (spanStartIndex < 0)
        {
          return null;
        }
        var available = true;
        for (int index = spanStartIndex; index <= startIndex- activityDurIndex + leadrIndex + durIndex; index++)
        {
            if (Resource.Workability.Qty[index] <= decimal.Zero)
          {
            available = false;
            break;
          }
        }
        if (available)
        {
          return Resource.Workability.ConvIndex2Date(startIndex, StartEnd.End);
        }
        startIndex--;
      } while (true);
    }

        /// <summary>
        /// Checks the unit workOffset units into the activity, shifted by breakOffset. Offsets
        /// outside the required span pass untouched: a Leadr of 2 units and a span of 3 check
        /// offsets 2 to 4 only.
        /// </summary>
        internal bool IsWorkabilityAdequate(int startIndex, int workOffset, int breakOffset, TimeSpan du)
    {
      if (Resource.Workability.TimeSpan2TimeUnits(Leadr) > workOffset)
      {
        return true;
      }
            if (Resource.Workability.TimeSpan2TimeUnits(Leadr + (Dur ?? du)) - 1 < workOffset)
            {
                return true;
            }
      var index = startIndex + workOffset + breakOffset;

      if (index < 0 || index >= Resource.Workability.Length)
      {
        return false;
      }

      // Calendar resources need only a positive quantity and are not modified.
      if (Resource.ResType == ResourceType.Calendar)
      {
        return Resource.Workability.Qty[index] > decimal.Zero;
      }
      else
      {
            // Level requirements take Qty in each unit; others spread it evenly, so Qty 6 over a
            // 3-unit span takes 2 per unit. The amount stays subtracted even when false is
            // returned.
            var qty = ProType == RequirementProfile.Level ? Qty : Qty / Resource.Workability.TimeSpan2TimeUnits(Dur ?? du);
            Resource.Workability.Qty[index] -= qty;

            // A consumable is reduced from this unit to the end of the table, and every such unit
            // must stay at or above zero.
            if (Resource.ResType == ResourceType.Consumable)
        {
                var result = (Resource.Workability.Qty[index] >= decimal.Zero);
                for (int i = index + 1; i < Resource.Workability.Length; i++)
                {
                    Resource.Workability.Qty[i] -= qty;
                    result &= (Resource.Workability.Qty[i] >= decimal.Zero);
                }
                return result;
        }
        else
        {
                return Resource.Workability.Qty[index] >= decimal.Zero;
        }
      }
    }

        /// <summary>
        /// Wraps the check above and records the quantity taken at index as a Consumption when that
        /// unit changed; later units reduced for a consumable are not listed.
        /// </summary>
        internal bool IsWorkabilityAdequate(int startIndex, int workOffset, int breakOffset, TimeSpan du, ICollection<Consumption> consumptions)
    {
      var index = startIndex + workOffset + breakOffset;
      if (index < 0 || index >= Resource.Workability.Length)
      {
        return false;
      }
            var beforeQty = Resource.Workability.Qty[index];
      var result = IsWorkabilityAdequate(startIndex, workOffset, breakOffset, du);
            var afterQty = Resource.Workability.Qty[index];

      if (consumptions != null && beforeQty != afterQty)
      {
        consumptions.Add(new Consumption(Resource, index, breakOffset, beforeQty-afterQty));
      }

      return result;
    }
        /// <summary>
        /// Both ends are inclusive, with Dur falling back to defaultDuration.
        /// </summary>
        internal bool IsInSpan(TimeSpan offset, TimeSpan defaultDuration)
    {
      return Leadr <= offset && ((Leadr + (Dur ?? defaultDuration)) >= offset);
    }

        /// <summary>
        /// Converts an offset from start into a date: time before Leadr is plain clock time, time
        /// inside the required span follows Resource.AddDate, time after it is plain again.
        /// Example: Leadr 1h, span 2h, duration 5h: the span starts at start+1h, 2h of resource
        /// time are added, then 2h of plain time.
        /// </summary>
        internal DateTime? AddDate(DateTime start, TimeSpan duration, TimeSpan activityDuration)
    {
            var dur = Dur ?? activityDuration;
            if (dur >= TimeSpan.Zero)
      {
        if (Leadr >= duration)
        {
          return start.Add(duration);
        }
        var spanStart = start.Add(Leadr);
        if (Leadr + dur >= duration)
        {
          return Resource.AddDate(spanStart, duration.Subtract(Leadr));
        }
                var spanEnd = Resource.AddDate(spanStart, dur);
        if (!spanEnd.HasValue)
        {
          return null;
        }
                return spanEnd.Value.Add(duration - Leadr - dur);
      }
      else
      {
        // For a negative span length the comparisons are reversed and the span begins Leadr before
        // start.
        if (Leadr <= duration)
        {
          return start.Add(duration);
        }
        var spanStart = start.Add(-Leadr);
        if (Leadr + dur <= duration)
        {
          return Resource.AddDate(spanStart, duration.Subtract(Leadr));
        }
                var spanEnd = Resource.AddDate(spanStart, dur);
        if (!spanEnd.HasValue)
        {
          return null;
        }
                return spanEnd.Value.Add(duration - Leadr - dur);
      }
    }

        /// <summary>
        /// Takes as much of remainQty as this unit allows and lowers remainQty by it, so calls over
        /// consecutive units use up the required work. A remainQty already at or below zero
        /// succeeds unchanged.
        /// </summary>
        internal bool WorkContentsCheck(int startIndex, int workOffset, int breakOffset, TimeSpan du, ref decimal remainQty, ICollection<Consumption> consumptions)
        {
            if (remainQty <= decimal.Zero)
            {
                return true;
            }
            var index = startIndex + workOffset + breakOffset;
            if (index < 0 || index >= Resource.Workability.Length)
            {
                return false;
            }
            var availableQty = Resource.Workability.Qty[index];
            // The first unit needs a positive quantity; a later unit at exactly zero passes when
            // MinimumQuantity is zero, consuming nothing.
            if (availableQty <= decimal.Zero && workOffset == 0)
            {
                return false;
            }
            if (availableQty < MinimumQuantity)
            {
                return false;
            }
            // Example: available 5, MaximumQuantity 3 and remainQty 4 consume 3 and leave
            // remainQty at 1.
            var consumedQty = Math.Min(Math.Min(availableQty, MaximumQuantity), remainQty);
            Resource.Workability.Qty[index] -= consumedQty;
            remainQty -= consumedQty;
            if (consumptions != null && consumedQty != decimal.Zero)
            {
                consumptions.Add(new Consumption(Resource, index, breakOffset, consumedQty));
            }
            return true;
        }

        public override string ToString() => Resource.ToString() + ":" + Qty.ToString();

  }

}
