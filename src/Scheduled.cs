/*
 * Places a unit of work on the integer time-unit grid of a TimeRange. Search finds a start or end
 * index, and Place then commits the resource consumption at that index. Search turns Duration into
 * units and calls SetOffsets, which splits the requirements into breakables and unbreakables. It
 * then scans candidate indices forward from start or backward from end, probing each one with
 * IsPlaceable or IsPlaceableWithoutAbortion. Each probe records tentative consumptions in the
 * shared Consumptions list and hands them back through RestoreConsumptions. Place repeats the walk
 * with PlaceForward or PlaceBackward and keeps the consumptions, setting ScheduledStart,
 * ScheduledFinish and Status; Unplace returns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    abstract class Scheduled
    {
        /// <summary>
        /// Backing store for RecordConsumptions. It is false until set, so by default the
        /// predicates from GetResourceCheckFunction check requirements without a consumption list.
        /// </summary>
        private bool recordConsumptions;

        #region Properties

        /// <summary>
        /// Starts as Unplaced. PlaceForward, PlaceBackward and PlaceWithoutRequirements set one of
        /// the two placed values, PlaceFail sets PlacementFailed, and Unplace sets it back to
        /// Unplaced.
        /// </summary>
        public ScheduleStatus Status { get; protected set; } = ScheduleStatus.Unplaced;

        /// <summary>
        /// Null until placed, and set back to null by PlaceFail. PlaceForward moves it later when
        /// breaks delay the first work unit.
        /// </summary>
        public DateTime? ScheduledStart { get; protected set; }

        public DateTime? ScheduledFinish { get; protected set; }

        /// <summary>
        /// Resources assigned to this work
        /// </summary>
        public ICollection<Requirement> Requirements { get; protected set; }

        /// <summary>
        /// Converts between TimeSpan and time units and between indices and dates. The code treats
        /// indices below 0 or at Length and above as off the grid.
        /// </summary>
        protected TimeRange TimeRange { get; set; }

        /// <summary>
        /// Replaced by a new list at the start of each probe, and emptied by RestoreConsumptions
        /// once every entry has returned its resource.
        /// </summary>
        protected ICollection<Consumption> Consumptions { get; set; }

        internal abstract TimeSpan Duration { get; }

        internal abstract OverloadPlacement OverloadPlacement { get; }

        internal abstract Direction Direction { get; }

        internal abstract bool Fixed { get; }

        internal abstract AlternativePattern AlternativePattern { get; }

        internal abstract bool IsSplittable { get; }

        internal virtual bool RecordConsumptions
        {
            get => recordConsumptions;
            set => recordConsumptions = value;
        }

        internal bool IsForward => Direction == Direction.Forward;

        /// <summary>
        /// PlacementFailed and Unplaced both count as not placed.
        /// </summary>
        internal bool IsPlaced => Status == ScheduleStatus.PlacedWithOverload || Status == ScheduleStatus.PlacedWithoutOverload;

        /// <summary>
        /// SetOffsets always puts calendar requirements into Breakables, so this lists all of them.
        /// It can be read only after SetOffsets has run, because Where throws while Breakables is
        /// null.
        /// </summary>
        internal IEnumerable<Requirement> Calendars => Breakables.Where(req => req.Resource.ResType == ResourceType.Calendar);

        #endregion

        /// <summary>
        /// Called by Place after a successful walk, and only when some requirement's resource has a
        /// TotalLoadResource.
        /// </summary>
        protected abstract void PlaceWithTotalLoadResource(int at);

        /// <summary>
        /// Called at the start of every IsPlaceableWithoutRestore probe, before SplitWork or
        /// CheckSplitBreak is used in that probe.
        /// </summary>
        protected abstract void InitializeSplitLimits();

        /// <summary>
        /// Consulted when a resource break, not a calendar break, interrupts work after its first
        /// unit. True makes the probe give up on the candidate.
        /// </summary>
        protected abstract bool CheckSplitBreak();

        /// <summary>
        /// Called once for each work unit that passes all checks in IsPlaceableWithoutRestore, in
        /// both directions.
        /// </summary>
        protected abstract void SplitWork();

        #region Placement

        /// <summary>
        /// Work area shared by Search and the probes. DuIndex is Duration in units. MinOffset is
        /// the smallest lead in units; it is negative when a requirement starts before the work.
        /// MaxOffset is the largest lead plus duration.
        /// </summary>
        protected int DuIndex;
        protected int MinOffset, MaxOffset;
        /// <summary>
        /// A failing breakable shifts the rest of the work by one unit through breakOffset. A
        /// failing unbreakable rejects the candidate in IsPlaceableWithoutRestore, but elsewhere it
        /// only marks overload.
        /// </summary>
        protected IEnumerable<Requirement> Breakables, Unbreakables;

        /// <summary>
        /// Updated only by IsPlaceableWithoutAbortion, which keeps the overloaded candidate with
        /// the lowest CalculateCost. The time-limited fallback in Search returns this index.
        /// </summary>
        protected int BestIndex;
        protected decimal MinimumCost;

        /// <summary>
        /// Returns a placement whose Placed flag says whether the work fits in the window. It
        /// returns null when nothing fits and the limit type is not TimeLimited. Forward searches
        /// try heads from start upward. Backward searches try indices from end downward, where the
        /// index is the exclusive end of the work.
        /// </summary>
        internal Placement Search(int start, int end, LimitType limitType, bool isAlternative)
        {
            DuIndex = TimeRange.TimeSpan2TimeUnits(Duration);
            // Read as (Fixed && !isAlternative) || no requirements; such work is checked only for
            // fit, with no resource checks. Example: start 10, DuIndex 4 and end 13 give 14 > 13,
            // so the result is null. With end 14, a forward placement spans 10 to 14.
            if (Fixed && !isAlternative || Requirements == null || !Requirements.Any())
            {
                if (start + DuIndex > end) return null;

                return new Placement(
                    true,
                    IsForward ? start : end,
                    IsForward ? start + DuIndex : end - DuIndex);
            }

            // Offsets and the breakable split must be current before any probe reads them.
            SetOffsets();

            // If no cheaper overloaded candidate is recorded, the fallback placement uses the
            // window's first index.
            BestIndex = IsForward ? start : end;
            MinimumCost = decimal.MaxValue;

            // 期限制限ありスケジュールのときの優先順位３のうち、分割不可でリソースを超過しないスケジュール
            if (limitType == LimitType.TimeLimited && OverloadPlacement == OverloadPlacement.OverloadMinimum && !IsSplittable)
            {
                // The probe here never aborts on an unbreakable shortage. The loop returns the
                // first candidate with no shortage, and meanwhile BestIndex follows the cheapest
                // overloaded one.
                if (IsForward)
                {
                    // An alternative of this pattern is tried only at the window's edge, not
                    // scanned.
                    if (isAlternative && AlternativePattern == AlternativePattern.Alternative)
                        return IsPlaceableWithoutAbortion(start, end);

                    // The bound end - DuIndex keeps the work inside the window; for example, end
                    // 20 with DuIndex 5 allows heads up to 15.
                    for (var i = start; i <= end - DuIndex; i++)
                    {
                        var placement = IsPlaceableWithoutAbortion(i, end);
                        if (placement != null && placement.Placed)
                            return placement;
                    }
                }
                else
                {
                    // Backward probes take the end index first and use the window's lower edge as
                    // the limit.
                    if (isAlternative && AlternativePattern == AlternativePattern.Alternative)
                        return IsPlaceableWithoutAbortion(end, start);

                    // The bound start + DuIndex keeps the first work unit at or after start.
                    for (var i = end; i >= start + DuIndex; i--)
                    {
                        var placement = IsPlaceableWithoutAbortion(i, start);
                        if (placement != null && placement.Placed)
                            return placement;
                    }
                }
            }
            else
            {
                // IsPlaceable stops a candidate at its first unbreakable shortage and reports a
                // head from which to resume.
                if (IsForward)
                {
                    if (isAlternative && AlternativePattern == AlternativePattern.Alternative)
                        return IsPlaceable(start, end);

                    for (var i = start; i <= end - DuIndex; i++)
                    {
                        var placement = IsPlaceable(i, end);
                        if (placement != null)
                        {
                            // Jumps so that, after i++, the scan resumes one past Head +
                            // MinOffset. For example, Head 18 with MinOffset -2 continues at 17. A
                            // Head that is not later than i changes nothing, so the scan still
                            // moves one step.
                            if (placement.Placed)
                                return placement;
                            else if (i < placement.Head + MinOffset)
                                i = placement.Head + MinOffset;
                        }
                    }
                }
                else
                {
                    if (isAlternative && AlternativePattern == AlternativePattern.Alternative)
                        return IsPlaceable(end, start);

                    for (var i = end; i >= start + DuIndex; i--)
                    {
                        var placement = IsPlaceable(i, start);
                        if (placement != null)
                        {
                            // Backward, the scan resumes just below the reported Head when that is
                            // lower than i.
                            if (placement.Placed)
                                return placement;
                            else if (i > placement.Head)
                                i = placement.Head;
                        }
                    }
                }
            }

            // Nothing fit without overload. A time-limited search still returns an overloaded
            // placement; other limit types return null.
            if (limitType == LimitType.TimeLimited)
            {
                if (OverloadPlacement == OverloadPlacement.OverloadMinimum
                    && IsSplittable)
                {
                    // Splittable work is rescanned with every non-calendar requirement set to
                    // Unbreakable, so shortages count as overload cost instead of shifting the
                    // work. The rescan's results are discarded; it runs only to fill BestIndex and
                    // MinimumCost.
                    Requirements
                        .Where(req => req.Resource.ResType != ResourceType.Calendar)
                        .ToList()
                        .ForEach(req => req.Breakability = Breakability.Unbreakable);
                    // Must run again after the Breakability change, because SetOffsets is what
                    // sorts requirements into Breakables and Unbreakables.
                    SetOffsets();

                    if (IsForward)
                        for (var i = start; i <= end - DuIndex; i++)
                            IsPlaceableWithoutAbortion(i, end);
                    else
                        for (var i = end; i >= start + DuIndex; i--)
                            IsPlaceableWithoutAbortion(i, start);
                }

                // OverloadInitial takes the window's first index. Otherwise the code takes the
                // cheapest recorded candidate, or the first index if none was recorded.
                // Alternatives get Placed false.
                var at = OverloadPlacement == OverloadPlacement.OverloadInitial ? (IsForward ? start : end) : BestIndex;
                return new Placement(!isAlternative, at);
            }
            return null;
        }

        /// <summary>
        /// Offsets come from each requirement's lead, plus its own duration or the work's Duration
        /// when it has none. Example with one-hour units and a Duration of 2h: leads -1h with 3h
        /// and 0 with no duration give MinOffset -1 and MaxOffset 2.
        /// </summary>
        protected void SetOffsets()
        {
            MinOffset = TimeRange.TimeSpan2TimeUnits(Requirements.Min(req => req.Leadr));
            MaxOffset = TimeRange.TimeSpan2TimeUnits(Requirements.Max(req => req.Leadr + (req.Dur ?? Duration)));
            // Calendars are always breakable, and for Fixed work every other requirement is
            // unbreakable.
            Breakables = Requirements.Where(req => req.Breakability == Breakability.Breakable && !Fixed || req.Resource.ResType == ResourceType.Calendar).ToList();
            Unbreakables = Requirements.Except(Breakables).ToList();
        }

        /// <summary>
        /// After this, SetOffsets must run again before Calendars or any probe is used.
        /// </summary>
        protected virtual void ClearWorkArea()
            => Breakables = Unbreakables = null;

        /// <summary>
        /// Probes a candidate, then returns every recorded consumption, so resource levels end as
        /// they started whatever the result.
        /// </summary>
        protected Placement IsPlaceable(int index, int limit)
        {
            var ret = IsPlaceableWithoutRestore(index, limit);
            RestoreConsumptions();
            return ret;
        }

        /// <summary>
        /// Walks each offset of the candidate and leaves the consumptions in place for the caller.
        /// Returns null when the candidate cannot start, Placed false with a resume head on a
        /// shortage or overrun, and Placed true with head and tail otherwise. The tail includes any
        /// break units.
        /// </summary>
        protected Placement IsPlaceableWithoutRestore(int index, int limit)
        {
            if (Requirements == null || !Requirements.Any())
                return new Placement(true, index, IsForward ? index + DuIndex : index - DuIndex);

            // スケジュール探索アルゴリズム(各リソースが利用可能か調べる)

            Consumptions = new List<Consumption>();

            var breakOffset = 0;

            InitializeSplitLimits();

            if (IsForward)
            {
                // Pre-work offsets from -1 down to MinOffset, for requirements with negative
                // leads. The loop is skipped when MinOffset is 0 or more.
                for (var offset = -1; offset >= MinOffset;)
                {
                    var consumptions = new List<Consumption>();
                    // Each attempt collects into its own list, so a failed attempt hands back only
                    // what it took.
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, consumptions: consumptions)))
                    {
                        consumptions.ForEach(cns => cns.ReturnResource(false));
                        // A blocked breakable moves the rest of the pre-work one unit earlier, so
                        // breakOffset goes negative. If index + offset + breakOffset drops below
                        // 0, the candidate is dropped.
                        breakOffset--;
                        if (index + offset + breakOffset < 0) return null;
                    }
                    else
                    {
                        consumptions.ForEach(Consumptions.Add);
                        if (Unbreakables.Where(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)).Any())
                            return new Placement(false, Placement.INVALID, Placement.INVALID);
                        offset--;
                    }
                }

                // The work units and trailing leads start again with no shift.
                breakOffset = 0;

                for (var offset = 0; offset < MaxOffset;)
                {
                    var ret = CheckBreakForward(index, offset, breakOffset);
                    if (ret == BreakType.Work)
                    {
                        var units = Unbreakables.Where(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)).ToList();
                        // Only shortages of requirements with positive Qty reject the candidate.
                        // The returned head lets Search skip the units that would hit the same
                        // shortage.
                        if (units.Any(req => req.Qty > 0))
                            return new Placement(false, index + CalculateSkippableUnits(offset, units));
                        SplitWork();
                        offset++;
                    }
                    else
                    {
                        // A break at the first work unit means the work cannot start here. Later
                        // breaks push the remaining work one unit later, unless CheckSplitBreak
                        // forbids splitting on a resource break.
                        if (offset == 0 || ret == BreakType.ResourceBreak && CheckSplitBreak())
                            return null;
                        breakOffset++;
                        // Fails when the shifted unit leaves the grid or the shifted end passes
                        // limit. Example: index 10, DuIndex 5, breakOffset 3 and limit 17 give 18
                        // > 17.
                        if (index + offset + breakOffset >= TimeRange.Length || index + DuIndex + breakOffset > limit)
                            return new Placement(false, TimeRange.Length);
                    }
                }
                // The tail counts break units: index 10, DuIndex 5 and two breaks give 17.
                return new Placement(true, index, index + DuIndex + breakOffset);
            }
            else
            {
                // The backward walk first covers units after the work, offsets 1 to MaxOffset -
                // DuIndex. It checks with startIndex index - DuIndex and workOffset offset +
                // DuIndex - 1, so offset 1 maps to workOffset DuIndex.
                for (var offset = 1; offset <= MaxOffset - DuIndex;)
                {
                    var ret = CheckBreakBackward(index, offset, breakOffset);
                    if (ret == BreakType.Work)
                    {
                        var units = Unbreakables.Where(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)).ToList();
                        if (units.Any())
                        {
                            // The resume head steps back by the shortest lead plus duration among
                            // the failing unbreakables. Example: index 20, offset 1, DuIndex 5 and
                            // a skip of 3 units give 23.
                            var skip = units.Min(req => req.Leadr + (req.Dur ?? Duration));
                            return new Placement(false, index + offset + breakOffset + DuIndex - TimeRange.TimeSpan2TimeUnits(skip));
                        }
                        offset++;
                    }
                    else
                    {
                        // Breaks after the work push it further out, and the candidate fails once
                        // that passes the grid's end.
                        breakOffset++;
                        if (index + offset + breakOffset >= TimeRange.Length)
                            return new Placement(false, index + offset + breakOffset);
                    }
                }

                breakOffset = 0;

                // Walks the work units from the last (offset 0, workOffset DuIndex - 1) down to
                // the first (offset 1 - DuIndex). It continues into leading units while offset
                // stays above MinOffset - DuIndex.
                for (var offset = 0; offset > MinOffset - DuIndex;)
                {
                    var ret = CheckBreakBackward(index, offset, breakOffset);
                    if (ret == BreakType.Work)
                    {
                        var units = Unbreakables.Where(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)).ToList();
                        if (units.Any())
                        {
                            var skip = units.Min(req => req.Leadr + (req.Dur ?? Duration));
                            return new Placement(false, index + offset + DuIndex - TimeRange.TimeSpan2TimeUnits(skip));
                        }
                        SplitWork();
                        offset--;
                    }
                    else
                    {
                        // Unlike the forward walk, a blocked first unit here returns Placed false
                        // with head index + offset instead of null.
                        if (offset == 0 || ret == BreakType.ResourceBreak && CheckSplitBreak())
                            return new Placement(false, index + offset);
                        breakOffset--;
                        // breakOffset is negative here and pulls the work earlier. The shifted
                        // start, index - DuIndex + breakOffset, may not fall below limit, which is
                        // the window's lower edge.
                        if (index + offset + breakOffset < 0 || index - DuIndex + breakOffset < limit)
                            return new Placement(false, index + offset);
                    }
                }
                return new Placement(true, index, index - DuIndex + breakOffset);
            }
        }

        /// <summary>
        /// Classifies one forward unit. A calendar without capacity is a CalendarBreak. A blocked
        /// non-calendar breakable is a ResourceBreak, and its partial consumptions are returned.
        /// Otherwise the unit is Work, and its consumptions join Consumptions. Calendar checks here
        /// pass no consumption list.
        /// </summary>
        private BreakType CheckBreakForward(int index, int offset, int breakOffset)
        {
            if (Calendars.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration)))
                return BreakType.CalendarBreak;

            var consumptions = new List<Consumption>();
            if (Breakables.Where(req => req.Resource.ResType != ResourceType.Calendar).Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, consumptions)))
            {
                consumptions.ForEach(cns => cns.ReturnResource(false));
                return BreakType.ResourceBreak;
            }

            consumptions.ForEach(cns => Consumptions.Add(cns));
            return BreakType.Work;
        }

        /// <summary>
        /// Backward variant, using the backward index mapping. A calendar marked Unbreakable
        /// reports ResourceBreak, so CheckSplitBreak applies to it. Calendar checks here add to
        /// Consumptions directly.
        /// </summary>
        private BreakType CheckBreakBackward(int index, int offset, int breakOffset)
        {
            if (Calendars.Where(req => req.Breakability == Breakability.Unbreakable).Any(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)))
                return BreakType.ResourceBreak;

            if (Calendars.Any(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)))
                return BreakType.CalendarBreak;

            var consumptions = new List<Consumption>();
            if (Breakables.Where(req => req.Resource.ResType != ResourceType.Calendar).Any(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, consumptions)))
            {
                consumptions.ForEach(cns => cns.ReturnResource(false));
                return BreakType.ResourceBreak;
            }
            consumptions.ForEach(cns => Consumptions.Add(cns));
            return BreakType.Work;
        }
        private enum BreakType { CalendarBreak, ResourceBreak, Work }

        /// <summary>
        /// Counts the units before offset at which the failing requirements still sum to at least
        /// the same Qty, then subtracts the smallest lead in units. Example: offset 3, one
        /// requirement with lead 0 for which IsInSpan holds at offsets 0 to 3 only. Offsets 2, 1
        /// and 0 match and -1 does not, so the result is 3.
        /// </summary>
        private int CalculateSkippableUnits(int offset, IEnumerable<Requirement> requirements)
        {
            var offsetTimeSpan = TimeRange.TimeUnits2TimeSpan(offset);
            var qty = requirements.Where(req => req.IsInSpan(offsetTimeSpan, Duration)).Sum(req => req.Qty);

            // The loop ends only when the summed Qty at an earlier offset falls below qty.
            var top = 0;
            while (true)
            {
                var checkOffsetTimeSpan = TimeRange.TimeUnits2TimeSpan(offset - top - 1);
                if (requirements.Where(req => req.IsInSpan(checkOffsetTimeSpan, Duration)).Sum(req => req.Qty) < qty)
                    break;
                top++;
            }
            return top - TimeRange.TimeSpan2TimeUnits(requirements.Min(req => req.Leadr));
        }

        /// <summary>
        /// Probes a candidate without stopping on unbreakable shortages, so the overload cost can
        /// be measured. Consumptions go straight into Consumptions, and a shortage only clears
        /// haveCapacityShortage. It has no calendar/resource distinction and no split hooks. All
        /// consumptions are returned before it exits.
        /// </summary>
        private Placement IsPlaceableWithoutAbortion(int index, int limit)
        {
            if (Requirements == null || !Requirements.Any())
                return new Placement(true, index, IsForward ? index + DuIndex : index - DuIndex);

            // スケジュール探索アルゴリズム(各リソースが利用可能か調べる)

            Consumptions = new List<Consumption>();

            // Stays true only when no unbreakable fell short, and becomes the result's Placed
            // flag.
            var haveCapacityShortage = true;
            var breakOffset = 0;

            if (IsForward)
            {
                for (var offset = -1; offset >= MinOffset;)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)))
                    {
                        breakOffset--;
                        if (index + offset + breakOffset < 0)
                        {
                            RestoreConsumptions();
                            return null;
                        }
                    }
                    else
                    {
                        // ToList forces every unbreakable to be checked, recording its
                        // consumption, before Any looks for a failure. Any alone would stop at the
                        // first.
                        if (Unbreakables.Select(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)).ToList().Any(x => x))
                            haveCapacityShortage = false;
                        offset--;
                    }
                }

                breakOffset = 0;

                for (var offset = 0; offset < MaxOffset;)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)))
                    {
                        // A break at the first work unit rejects the candidate outright.
                        if (offset == 0)
                        {
                            RestoreConsumptions();
                            return null;
                        }
                        breakOffset++;
                        if (index + offset + breakOffset >= TimeRange.Length
                            || index + DuIndex + breakOffset > limit)
                        {
                            RestoreConsumptions();
                            return null;
                        }
                    }
                    else
                    {
                        if (Unbreakables.Select(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)).ToList().Any(x => x))
                            haveCapacityShortage = false;
                        offset++;
                    }
                }
            }
            else
            {
                for (var offset = 1; offset <= MaxOffset - DuIndex;)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)))
                    {
                        breakOffset++;
                        if (index + offset + breakOffset >= TimeRange.Length)
                        {
                            RestoreConsumptions();
                            return null;
                        }
                    }
                    else
                    {
                        if (Unbreakables.Select(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)).ToList().Any(x => x))
                            haveCapacityShortage = false;
                        offset++;
                    }
                }

                breakOffset = 0;

                for (var offset = 0; offset > MinOffset - DuIndex;)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)))
                    {
                        if (offset == 0)
                        {
                            RestoreConsumptions();
                            return null;
                        }
                        breakOffset--;
                        if (index + offset + breakOffset < 0 || index - DuIndex + breakOffset < limit)
                        {
                            RestoreConsumptions();
                            return null;
                        }
                    }
                    else
                    {
                        if (Unbreakables.Select(req => !req.IsWorkabilityAdequate(index - DuIndex, offset + DuIndex - 1, breakOffset, Duration, Consumptions)).ToList().Any(x => x))
                            haveCapacityShortage = false;
                        offset--;
                    }
                }
            }

            // Only overloaded candidates compete on cost. The cost is read before the restore,
            // while resources still carry this candidate's load.
            if (!haveCapacityShortage)
            {
                var cost = CalculateCost();
                if (cost < MinimumCost)
                {
                    BestIndex = index;
                    MinimumCost = cost;
                }
            }

            RestoreConsumptions();
            return new Placement(haveCapacityShortage, index, IsForward ? index + DuIndex + breakOffset : index - DuIndex + breakOffset);
        }

        /// <summary>
        /// Prices overload. For each resource and each index it touched, a negative remaining
        /// Workability.Qty is overload, multiplied by the resource's Cost. Grouping by index counts
        /// a unit once even when several consumptions hit it. Example: Qty -2 with Cost 1.5 adds
        /// 3.0, and Qty 0 or more adds nothing.
        /// </summary>
        private decimal CalculateCost()
        {
            var ret = 0.0m;
            foreach (var resource in Consumptions.ToLookup(consumption => consumption.Resource))
            {
                foreach (var work in resource.ToLookup(consumption => consumption.Index))
                {
                    var qty = -resource.Key.Workability.Qty[work.Key];
                    if (qty > 0)
                        ret += qty * resource.Key.Cost;
                }
            }
            return ret;
        }

        /// <summary>
        /// リソースと、使用したロード時間単位、使用したリソースの消費データを初期化
        /// </summary>
        protected void RestoreConsumptions(bool totalLoadResourceReturn = false)
        {
            // Consumptions is null before the first probe. Clearing the list keeps a second call
            // from returning the same consumptions twice.
            if (Consumptions != null)
            {
                foreach (var consumption in Consumptions)
                    consumption.ReturnResource(totalLoadResourceReturn);
                Consumptions.Clear();
            }
        }

        #endregion

        #region Schedule

        /// <summary>
        /// A false from Place(int) becomes PlacementFailed with both dates cleared.
        /// </summary>
        protected void Place(Placement placement)
        {
            if (!Place(placement.Head)) PlaceFail();
        }

        protected void PlaceFail()
        {
            ScheduledStart = ScheduledFinish = null;
            Status = ScheduleStatus.PlacementFailed;
        }

        /// <summary>
        /// 仕事に対して、リソースを割り付けし、消費する
        /// </summary>
        internal virtual bool Place(int at)
        {
            // Uses a local duration in units instead of DuIndex, so this does not rely on Search
            // having run.
            int duIndex = TimeRange.TimeSpan2TimeUnits(Duration);

            if (Requirements == null || !Requirements.Any())
                return PlaceWithoutRequirements(at, duIndex);

            // Recomputes the split, since ClearWorkArea or a Breakability change in Search may
            // have altered it.
            SetOffsets();

            // A false return leaves Status unchanged; Place(Placement) turns it into
            // PlacementFailed.
            if (IsForward)
            {
                if (!PlaceForward(at, duIndex))
                    return false;
            }
            else
            {
                if (!PlaceBackward(at, duIndex))
                    return false;
            }

            // Total Load Resource 制限付きの仕事については、ここで Total Load Resource を消費する
            if (Requirements.Any(req => req.Resource.TotalLoadResource != null))
                PlaceWithTotalLoadResource(at);

            return true;
        }

        /// <summary>
        /// Commits the forward walk. Breakable shortages shift the work, and unbreakable shortages
        /// only set overload, so it fails only when a shift leaves the grid. RecordConsumptions
        /// decides whether checks add to Consumptions.
        /// </summary>
        protected virtual bool PlaceForward(int at, int duIndex)
        {
            int breakOffset = 0, offset;
            bool haveOverLoad = false;

            ScheduledStart = TimeRange.ConvIndex2Date(at, StartEnd.Start);

            for (offset = -1; offset >= MinOffset;)
            {
                if (Breakables.Any(GetResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)))
                {
                    breakOffset--;
                    if (at + offset + breakOffset < 0)
                        return false;
                }
                else
                {
                    // Count instead of Any, so every unbreakable is checked at this offset.
                    haveOverLoad |= Unbreakables.Count(GetResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)) > 0;
                    offset--;
                }
            }

            breakOffset = 0;

            for (offset = 0; offset < MaxOffset;)
            {
                if (Breakables.Any(GetResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)))
                {
                    breakOffset++;
                    if (at + offset + breakOffset >= TimeRange.Length)
                        return false;
                }
                else
                {
                    // Breaks at offset 0 delay the start, so the start date follows the first unit
                    // actually worked.
                    if (offset == 0)
                        ScheduledStart = TimeRange.ConvIndex2Date(at + breakOffset, StartEnd.Start);

                    haveOverLoad |= Unbreakables.Count(GetResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)) > 0;

                    // The finish is the unit before offset duIndex, which is the last work unit.
                    // Example: at 10, duIndex 4 and one break give index 14.
                    if (offset == duIndex)
                        ScheduledFinish = TimeRange.ConvIndex2Date(at + offset + breakOffset - 1, StartEnd.End);
                    offset++;
                }
            }

            // When no trailing lead reaches past the work, the loop ends before offset duIndex, so
            // the finish is set here.
            if (duIndex >= MaxOffset)
                ScheduledFinish = TimeRange.ConvIndex2Date(at + duIndex + breakOffset - 1, StartEnd.End);

            Status = haveOverLoad ? ScheduleStatus.PlacedWithOverload : ScheduleStatus.PlacedWithoutOverload;

            return true;
        }

        /// <summary>
        /// Mirror of PlaceForward in which at is the exclusive end. Offset 0 maps to workOffset
        /// duIndex, -1 to the last work unit and -duIndex to the first.
        /// </summary>
        protected virtual bool PlaceBackward(int at, int duIndex)
        {
            int breakOffset = 0, offset;
            bool haveOverLoad = false;

            ScheduledFinish = TimeRange.ConvIndex2Date(at - 1, StartEnd.End);

            for (offset = 1; offset <= MaxOffset - duIndex;)
            {
                if (Breakables.Any(GetResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)))
                {
                    breakOffset++;
                    if (at + offset + breakOffset >= TimeRange.Length)
                        return false;
                }
                else
                {
                    haveOverLoad |= Unbreakables.Count(GetResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)) > 0;
                    offset++;
                }
            }

            breakOffset = 0;

            for (offset = 0; offset >= MinOffset - duIndex;)
            {
                if (Breakables.Any(GetResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)))
                {
                    breakOffset--;
                    if (at + offset + breakOffset < 0)
                        return false;
                }
                else
                {
                    // Breaks found before the last work unit pull the finish earlier: at 20 with
                    // one break gives index 18.
                    if (offset == -1)
                        ScheduledFinish = TimeRange.ConvIndex2Date(at + breakOffset - 1, StartEnd.End);

                    haveOverLoad |= Unbreakables.Count(GetResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)) > 0;

                    if (offset == -duIndex)
                        ScheduledStart = TimeRange.ConvIndex2Date(at - duIndex + breakOffset, StartEnd.Start);
                    offset--;
                }
            }

            // With a positive smallest lead the loop stops before offset -duIndex, so the start is
            // set here.
            if (MinOffset > 0)
                ScheduledStart = TimeRange.ConvIndex2Date(at - duIndex + breakOffset, StartEnd.Start);

            Status = haveOverLoad ? ScheduleStatus.PlacedWithOverload : ScheduleStatus.PlacedWithoutOverload;

            return true;
        }

        /// <summary>
        /// Places by duration alone, and fails only when ConvIndex2Date returns null for the
        /// computed end or start. Both ends use StartEnd.Start, so the finish is the start boundary
        /// of the unit after the work.
        /// </summary>
        private bool PlaceWithoutRequirements(int at, int duIndex)
        {
            if (IsForward)
            {
                ScheduledStart = TimeRange.ConvIndex2Date(at, StartEnd.Start);
                ScheduledFinish = TimeRange.ConvIndex2Date(at + duIndex, StartEnd.Start);
                if (ScheduledFinish == null)
                {
                    PlaceFail();
                    return false;
                }
                Status = ScheduleStatus.PlacedWithoutOverload;
                return true;
            }
            else
            {
                ScheduledFinish = TimeRange.ConvIndex2Date(at, StartEnd.Start);
                ScheduledStart = TimeRange.ConvIndex2Date(at - duIndex, StartEnd.Start);
                if (ScheduledStart == null)
                {
                    PlaceFail();
                    return false;
                }
                Status = ScheduleStatus.PlacedWithoutOverload;
                return true;
            }
        }

        /// <summary>
        /// The returned predicate is true when the requirement is not adequate at that position,
        /// for use with Any and Count.
        /// </summary>
        internal Func<Requirement, bool> GetResourceCheckFunction(int startIndex, int workOffset, int breakOffset, TimeSpan du, ICollection<Consumption> consumptions)
        {
            if (RecordConsumptions)
                return requirement => !requirement.IsWorkabilityAdequate(startIndex, workOffset, breakOffset, du, consumptions);
            else
                return requirement => !requirement.IsWorkabilityAdequate(startIndex, workOffset, breakOffset, du);
        }

        internal void Unplace()
        {
            // Also runs after PlacementFailed, and passes true through to each ReturnResource.
            // ScheduledStart and ScheduledFinish keep their values.
            if (Status != ScheduleStatus.Unplaced)
            {
                RestoreConsumptions(true);
                Status = ScheduleStatus.Unplaced;
            }
        }

        #endregion
    }
}
