/*
 * Holds one activity's critical-path state and computes it in two passes over the constraint
 * network. The forward pass starts from GetEarliestStart, which combines compulsory dates,
 * Timenow, TargetStartEarly and the early finishes of preceding constraints. DelayByEarlyStart,
 * DelayByEarlyFinish and PropagateEarlyDates then push later dates through succeeding constraints
 * until no date moves. The backward pass mirrors this: SetLateDates places the activity against
 * GetLatestFinish on its calendars, and AdvanceByLateStart, AdvanceByLateFinish and
 * PropagateLateDates pull earlier dates back through preceding constraints. SetFloat needs dates
 * from both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    class AnalyzedActivity : Analyzed
    {
        /// <summary>
        /// Source of Duration, Fixed, Requirements and the compulsory and target dates;
        /// GetEarliestStart can overwrite its Duration when both compulsory dates are set.
        /// </summary>
        internal Activity BaseActivity { get; private set; }
        /// <summary>
        /// Null until AddDecisiveActivity creates it or SetDecisiveActivities replaces it, so
        /// readers must handle null.
        /// </summary>
        internal List<AnalyzedActivity> DecisiveActivities { get; private set; }
        /// <summary>
        /// Both floats are assigned only by SetFloat and are TimeSpan.MaxValue when either
        /// EarlyStart or LateStart is missing.
        /// </summary>
        internal TimeSpan TotalFloat { get; private set; }
        internal TimeSpan FreeFloat { get; private set; }
        internal bool Fixed => BaseActivity.Fixed;
        internal int ScheduleOrder { get; private set; }

        internal bool Loop { get; private set; }
        /// <summary>
        /// Both constraint lists stay null until the first Add call, and every loop in this class
        /// checks for null before iterating them.
        /// </summary>
        internal IList<AnalyzedConstraint> PreceedingConstraints { get; private set; } = null;
        internal IList<AnalyzedConstraint> SucceedingConstraints { get; private set; } = null;
        internal override TimeSpan Duration => BaseActivity.Duration;
        /// <summary>
        /// Filters the base requirements to calendar resources and returns an empty list rather
        /// than null when there are none, so callers can use Any and Count directly; the Where
        /// result is re-evaluated on each enumeration.
        /// </summary>
        internal override IEnumerable<Requirement> CalendarRequirements
        {
            get
            {
                if (BaseActivity.Requirements == null)
                {
                    return new List<Requirement>();
                }

                return BaseActivity.Requirements.Where(req => req.Resource.ResType == ResourceType.Calendar);
            }
        }

        /// <summary>
        /// False for both Backward and NoDirection, matching SetFloat, which treats every
        /// non-forward direction as backward.
        /// </summary>
        internal bool IsForward => AnalyzedDirection == Direction.Forward;

        internal Direction AnalyzedDirection { get; private set; } = Direction.NoDirection;

        /// <summary>
        /// Direction defaults to NoDirection, which SetFloat handles like Backward.
        /// </summary>
        internal AnalyzedActivity(Activity baseActivity, bool loop, Direction direction = Direction.NoDirection)
        {
            BaseActivity = baseActivity;
            Loop = loop;
            AnalyzedDirection = direction;
        }

        /// <summary>
        /// Try to place the activity in forward direction and 
        /// return the finish index value. If immediately after the calendar end becomes negative index, return -1
        /// </summary>
        /// <param name="scheduler"></param>
        /// <param name="calendarReqs"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        int TryPlaceForward(CaldavioScheduler scheduler, IEnumerable<Requirement> calendarReqs, int index)
        {
            // Works in whole time units of the scheduler's range: duIndex is the activity length,
            // and the min and max lead offsets bound the window the calendar requirements cover
            // relative to index. calendarReqs must be non-empty, since Min and Max throw on an
            // empty sequence.
            int duIndex = scheduler.TimeRange.TimeSpan2TimeUnits(BaseActivity.Duration);
            int minLeadrOffset = scheduler.TimeRange.TimeSpan2TimeUnits(calendarReqs.Min(req => req.Leadr));
            int maxLeadrOffset = scheduler.TimeRange.TimeSpan2TimeUnits(calendarReqs.Max(req => req.Leadr + (req.Dur != null ? (TimeSpan)req.Dur : BaseActivity.Duration)));

            // Breakable requirements may skip unworkable units by growing breakOffset; any
            // unbreakable failure rejects this index outright.
            IEnumerable<Requirement> breakableReqs = calendarReqs.Where(req => req.Breakability == Breakability.Breakable);
            IEnumerable<Requirement> unbreakableReqs = calendarReqs.Where(req => req.Breakability == Breakability.Unbreakable);


            // The first pass walks from offset -1 down to the smallest lead, covering units before
            // index that negative leads occupy, and is skipped when minLeadrOffset is 0 or more.
            // Each breakable failure moves the probe one unit earlier through breakOffset without
            // advancing offset, and running before unit 0 gives -1.
            int breakOffset = 0;

            //Down serch
            for (int offset = -1; offset >= minLeadrOffset;)
            {
                if (breakableReqs.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, BaseActivity.Duration)))
                {
                    breakOffset--;
                    if (index + offset + breakOffset < 0) return -1;
                }
                else if (unbreakableReqs.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, BaseActivity.Duration)))
                {
                    return -1;
                }
                else
                {
                    offset--;
                }
            }
            //Up search
            breakOffset = 0;
            int edgeDuOffset = 0;
            // The second pass walks offsets 0 up to maxLeadrOffset, the furthest unit any
            // requirement reaches. A breakable failure at offset 0 rejects the index because the
            // first unit cannot be shifted; later failures add one unit of breakOffset and retest
            // the same offset, giving -1 once the shifted unit passes the end of the range.
            for (int offset = 0; offset < maxLeadrOffset;)
            {
                if (breakableReqs.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, BaseActivity.Duration)))
                {
                    if (offset == 0) return -1;
                    breakOffset++;
                    if (index + offset + breakOffset >= scheduler.TimeRange.Length) return -1;
                }
                else if (unbreakableReqs.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, BaseActivity.Duration)))
                {
                    return -1;
                }
                else
                {
                    // edgeDuOffset records the break shift accumulated when the scan reaches the
                    // activity's own end, so units needed only by a requirement reaching past
                    // Duration do not stretch the finish.
                    if (offset == duIndex)
                    {
                        edgeDuOffset = breakOffset;
                    }
                    offset++;
                }
            }


            // Example: duIndex 3 with one breakable requirement of Leadr 0 and no Dur gives
            // maxLeadrOffset 3; offset 1 failing once leaves breakOffset 1, offset never reaches 3
            // so edgeDuOffset stays 0, and the finish index is index + 3 + 1.
            int lastIndex = index + duIndex + (edgeDuOffset == 0 ? breakOffset : edgeDuOffset);
            return lastIndex;
        }

        internal void SetLateDates(CaldavioScheduler scheduler)
        {
            // Late dates are placed against the bound from GetLatestFinish, so
            // SucceedingConstraints must already hold their late dates.
            DateTime latestFinish = GetLatestFinish(scheduler);
            IEnumerable<Requirement> calendarReqs = BaseActivity.Requirements?.Where(req => req.Resource.ResType == ResourceType.Calendar) ??
                                                    new List<Requirement>();
            // Without calendars the dates are the bound and the bound minus Duration, each snapped
            // into the time range by Pull.
            if (!calendarReqs.Any())
            {
                LateFinish = scheduler.TimeRange.Pull(latestFinish);
                LateStart = scheduler.TimeRange.Pull(latestFinish.Add(-BaseActivity.Duration));
                return;
            }

            // With one calendar, SearchCalendar looks backward for a finish; the start is derived
            // from it with that calendar's AddDate, and the finish is then re-derived from the
            // start so both dates agree under that calendar. If no finish is found, both dates
            // become null.
            if (calendarReqs.Count() == 1)
            {
                Requirement req = calendarReqs.First();
                LateFinish = req.SearchCalendar(latestFinish, BaseActivity.Duration, Direction.Backward);
                LateStart = LateFinish != null ? req.Resource.AddDate(LateFinish.Value, -BaseActivity.Duration) : null;
                if (LateStart != null) LateFinish = req.Resource.AddDate(LateStart.Value, BaseActivity.Duration);
                return;
            }

            // With several calendars, each index from the bound down to 1 is tried as the finish,
            // and the first index TryPlaceBackward accepts sets both dates; index 0 is never
            // tried. If no index fits, LateStart and LateFinish keep whatever values they had.
            int latestFinishIndex = scheduler.TimeRange.ConvDate2Index(latestFinish);
            for (int i = latestFinishIndex; i > 0; i--)
            {
                int res = TryPlaceBackward(scheduler, calendarReqs, i);
                if (res >= 0)
                {
                    LateFinish = scheduler.TimeRange.ConvIndex2Date(i, StartEnd.Start);
                    LateStart = scheduler.TimeRange.ConvIndex2Date(res, StartEnd.Start);
                    return;
                }
            }
        }

        /// <summary>
        /// Try to place the activity in backward direction and
        /// return the start index value. 
        /// If immediately after the calendar start becomes more than its length, return -1
        /// </summary>
        /// <param name="scheduler"></param>
        /// <param name="calendarReqs"></param>
        /// <param name="index"></param>
        int TryPlaceBackward(CaldavioScheduler scheduler, IEnumerable<Requirement> calendarReqs, int index)
        {
            // Mirror of TryPlaceForward with index as the finish: probes are addressed from index
            // - duOffset, the candidate start, so probe position offset + duOffset - 1 is the
            // activity's last unit at offset 0. calendarReqs must be non-empty here too.
            int duOffset = scheduler.TimeRange.TimeSpan2TimeUnits(BaseActivity.Duration);
            int minLeadrOffset = scheduler.TimeRange.TimeSpan2TimeUnits(calendarReqs.Min(req => req.Leadr));
            int maxLeadrOffset = scheduler.TimeRange.TimeSpan2TimeUnits(calendarReqs.Max(req =>
                req.Leadr + (req.Dur != null ? (TimeSpan)req.Dur : BaseActivity.Duration)));

            IEnumerable<Requirement> breakableReqs = calendarReqs.Where(req => req.Breakability == Breakability.Breakable);
            IEnumerable<Requirement> unbreakableReqs = calendarReqs.Where(req => req.Breakability == Breakability.Unbreakable);

            // The first pass checks the units after the finish that requirements reaching past
            // Duration need, offsets 1 to maxLeadrOffset - duOffset, and is skipped when no
            // requirement extends beyond Duration. Breakable failures push the probe later and
            // give -1 past the range length.
            int breakOffset = 0;
            //up search
            for (int offset = 1; offset <= maxLeadrOffset - duOffset;)
            {
                if (breakableReqs.Any(req => !req.IsWorkabilityAdequate(index - duOffset, offset + duOffset - 1, breakOffset, BaseActivity.Duration)))
                {
                    breakOffset++;
                    if (index + offset + breakOffset - 1 > scheduler.TimeRange.Length) return -1;//not found suitable way in timerange

                }
                else if (unbreakableReqs.Any(req => !req.IsWorkabilityAdequate(index - duOffset, offset + duOffset - 1, breakOffset, BaseActivity.Duration)))
                {
                    return -1;
                }
                else
                {
                    offset++;
                }
            }
            //down search
            breakOffset = 0;
            int edgeDuOffset = 0;
            // The second pass walks from the last unit back through the activity body and any
            // leads. A breakable failure on the last unit rejects this finish; earlier failures
            // move the probe one unit earlier and retest.
            for (int offset = 0; offset >= minLeadrOffset - duOffset;)
            {
                if (breakableReqs.Any(req => !req.IsWorkabilityAdequate(index - duOffset, offset + duOffset - 1, breakOffset, BaseActivity.Duration)))
                {
                    if (offset == 0) return -1;
                    breakOffset--;
                    if (index + offset + breakOffset - 1 < 0) return -1;

                }
                else if (unbreakableReqs.Any(req => !req.IsWorkabilityAdequate(index - duOffset, offset + duOffset - 1, breakOffset, BaseActivity.Duration)))
                {
                    return -1;
                }
                else
                {
                    // Offset 1 - duOffset is the activity's first unit (probe position 0), so
                    // edgeDuOffset captures how far breaks moved the start, and leads before it do
                    // not move the start.
                    if (offset == 1 - duOffset)
                    {
                        edgeDuOffset = breakOffset;
                    }
                    offset--;
                }
            }


            // Example: index 10 and duOffset 3 give candidate start 7; if one body unit fails once
            // before the scan reaches offset -2, edgeDuOffset is -1 and the start index is 6.
            int firstIndex = index - duOffset + edgeDuOffset;
            return firstIndex;
        }


        internal DateTime GetLatestFinish(CaldavioScheduler scheduler)
        {
            // A compulsory finish wins outright, then compulsory start plus Duration when AddDate
            // yields a date; neither is checked against the range or successors.
            if (BaseActivity.CompulsoryFinish != null) return (DateTime)BaseActivity.CompulsoryFinish;
            if (BaseActivity.CompulsoryStart != null)
            {
                DateTime? due = AddDate((DateTime)BaseActivity.CompulsoryStart, BaseActivity.Duration);
                if (due != null) return (DateTime)due;
            }


            // Otherwise the bound is the earliest of the range finish, TargetFinishLate and each
            // successor limit. Lifted comparisons against null are false, so a missing target or
            // constraint LateStart is ignored.
            DateTime maxFinish = scheduler.TimeRange.Finish;
            if (maxFinish > BaseActivity.TargetFinishLate) maxFinish = (DateTime)BaseActivity.TargetFinishLate;
            if (SucceedingConstraints != null)
            {
                foreach (AnalyzedConstraint acon in SucceedingConstraints)
                {
                    // FS and FF constraints attach to this activity's finish, so their LateStart
                    // caps the finish directly. Example: range finish day 30, target day 25 and an
                    // FS LateStart of day 20 give day 20.
                    if (acon.ConstraintType == ConstraintType.FS || acon.ConstraintType == ConstraintType.FF)
                    {
                        if (maxFinish > acon.LateStart) maxFinish = (DateTime)acon.LateStart;
                    }
                    else
                    {
                        // SS and SF constraints attach to the start: when the implied start, bound
                        // minus Duration, is later than the constraint's LateStart, the finish
                        // becomes that LateStart plus Duration.
                        DateTime? due = AddDate(maxFinish, -BaseActivity.Duration);
                        if (due > acon.LateStart)
                        {
                            due = AddDate((DateTime)acon.LateStart, BaseActivity.Duration);
                            maxFinish = (DateTime)due;
                        }
                    }
                }
            }
            return maxFinish;
        }

        internal void SetFloat(CaldavioScheduler scheduler)
        {
            // Floats need both passes; a missing early or late start yields MaxValue for both.
            if (LateStart == null || EarlyStart == null)
            {
                TotalFloat = TimeSpan.MaxValue;
                FreeFloat = TimeSpan.MaxValue;
                return;
            }

            // TotalFloat is the span from EarlyStart to LateStart via Subtract; FreeFloat starts
            // there and can only shrink.
            TotalFloat = Subtract((DateTime)EarlyStart, (DateTime)LateStart);
            FreeFloat = TotalFloat;
            if (AnalyzedDirection == Direction.Forward)//Forward -> find the least diff between successor's ES and my EF
            {
                // Forward: each successor constraint's late dates are computed from the
                // successor's early dates, and the gap is measured from this activity's
                // EarlyFinish for FS and FF or its EarlyStart for SS and SF; constraints yielding
                // no date are skipped.
                if (SucceedingConstraints != null)
                {
                    TimeSpan minGap = TimeSpan.MaxValue;
                    foreach (AnalyzedConstraint acon in SucceedingConstraints)
                    {
                        acon.GetLateDates(scheduler, acon.Succeedor.EarlyStart, acon.Succeedor.EarlyFinish, out DateTime? limDate, out _);
                        if (limDate == null) continue;

                        if (acon.ConstraintType == ConstraintType.FS || acon.ConstraintType == ConstraintType.FF)
                        {
                            if (EarlyFinish != null) minGap = Subtract((DateTime)EarlyFinish, (DateTime)limDate);
                        }
                        else
                        {
                            if (EarlyStart != null) minGap = Subtract((DateTime)EarlyStart, (DateTime)limDate);
                        }
                        // minGap holds only the current constraint's gap, so comparing on every
                        // iteration is what keeps the smallest across all successors.
                        if (minGap < FreeFloat) FreeFloat = minGap;
                    }
                }

            }
            else//Backward -> find the least diff between precedor's EF and my LS
            {
                // Any direction other than Forward lands here: each predecessor constraint's early
                // finish is computed from the predecessor's late dates and measured against this
                // activity's LateStart for FS and SS or its LateFinish for FF and SF.
                if (PreceedingConstraints != null)
                {
                    TimeSpan minGap = TimeSpan.MaxValue;
                    foreach (AnalyzedConstraint acon in PreceedingConstraints)
                    {
                        acon.GetEarlyDates(scheduler, acon.Precedor.LateStart, acon.Precedor.LateFinish, out _, out DateTime? outerFinish);
                        if (outerFinish == null) continue;

                        if (acon.ConstraintType == ConstraintType.FS || acon.ConstraintType == ConstraintType.SS)
                        {
                            if (LateStart != null) minGap = Subtract((DateTime)outerFinish, (DateTime)LateStart);
                        }
                        else
                        {
                            if (LateFinish != null) minGap = Subtract((DateTime)outerFinish, (DateTime)LateFinish);
                        }
                        if (minGap < FreeFloat) FreeFloat = minGap;
                    }
                }
            }
        }


    
        /// <summary>
        /// Only for forward direction
        /// </summary>
        /// <param name="recursive">If EarlyFinish changes, recursively propagate to output constraints</param>
        internal void PropagateEarlyDates(CaldavioScheduler scheduler, bool recursive = false)
        {
            // Each succeeding constraint first gets early dates from this activity's early dates.
            // When recursive, FS and SS move the successor's start and FF and SF its finish to at
            // least the constraint's EarlyFinish; recursion continues only through successors
            // whose date moved later, which is what ends it.
            if (SucceedingConstraints != null)
            {
                foreach (AnalyzedConstraint acon in SucceedingConstraints)
                {
                    acon.SetEarlyDates(scheduler, EarlyStart, EarlyFinish);
                    if (recursive)
                    {
                        if (acon.ConstraintType == ConstraintType.FS || acon.ConstraintType == ConstraintType.SS)
                        {
                            if (acon.Succeedor.DelayByEarlyStart(scheduler, acon.EarlyFinish)) acon.Succeedor.PropagateEarlyDates(scheduler, true);
                        }
                        else
                        {
                            if (acon.Succeedor.DelayByEarlyFinish(scheduler, acon.EarlyFinish)) acon.Succeedor.PropagateEarlyDates(scheduler, true);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Only for backward (asign From LateFinish)
        /// </summary>
        /// <param name="recursive">If LateStart changes, recursively propagate to preceedor constraints</param>
        internal void PropagateLateDates(CaldavioScheduler scheduler, bool recursive = false)
        {
            // Backward mirror: each preceding constraint takes late dates from this activity, then
            // FS and FF cap the predecessor's finish and SS and SF its start at the constraint's
            // LateStart, recursing only where a date moved earlier.
            if (PreceedingConstraints != null)
            {
                foreach (AnalyzedConstraint acon in PreceedingConstraints)
                {
                    acon.SetLateDates(scheduler, this);
                    if (recursive)
                    {
                        if (acon.ConstraintType == ConstraintType.FS || acon.ConstraintType == ConstraintType.FF)
                        {
                            if (acon.Precedor.AdvanceByLateFinish(scheduler, acon.LateStart)) acon.Precedor.PropagateLateDates(scheduler, true);
                        }
                        else
                        {
                            if (acon.Precedor.AdvanceByLateStart(scheduler, acon.LateStart)) acon.Precedor.PropagateLateDates(scheduler, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only for forward-direction
        /// </summary>
        /// <param name="earlyFinishCandidate"></param>
        /// <returns>true if earlyFinishCandidate became valid EarlyFinish, false if earlyFinishCandidate were delayed from the current EarlyFinish</returns>
        internal bool DelayByEarlyFinish(CaldavioScheduler scheduler, DateTime? earlyFinishCandidate)
        {
            // Only a strictly later candidate is taken; the lifted comparison is false when either
            // date is null, so a missing EarlyFinish is never filled here. EarlyStart is
            // re-derived by AddDate, and the change is pushed to successors.
            if (EarlyFinish < earlyFinishCandidate)
            {
                EarlyFinish = earlyFinishCandidate;
                EarlyStart = AddDate((DateTime)EarlyFinish, -Duration);
                PropagateEarlyDates(scheduler, true);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only for forward-direction
        /// </summary>
        /// <param name="earlyStartCandidate"></param>
        /// <returns>true if earlyStartdCandidate became valid EarlyStart, false if earlyStartCandidate were delayed from the current EarlyStart</returns>
        internal bool DelayByEarlyStart(CaldavioScheduler scheduler, DateTime? earlyStartCandidate)
        {
            // Same rule for the start: strictly later only, and null on either side leaves the
            // dates unchanged; EarlyFinish follows by AddDate.
            if (EarlyStart < earlyStartCandidate)
            {
                EarlyStart = earlyStartCandidate;
                EarlyFinish = AddDate((DateTime)EarlyStart, Duration);
                PropagateEarlyDates(scheduler, true);
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Only for backward-direction
        /// </summary>
        /// <param name="lateStartCandidate"></param>
        /// <returns>true if latestStartCandidate became valid LateStart, false if latestStartCandidate were delayed from the current LateStart</returns>
        internal bool AdvanceByLateStart(CaldavioScheduler scheduler, DateTime? lateStartCandidate)
        {
            //SS or SF
            if (LateStart > lateStartCandidate)
            {
                // Reached only for a strictly earlier candidate, because a null current date or
                // candidate makes the comparison false. LateFinish follows by AddDate, and the
                // change is pulled back to predecessors.
                LateStart = lateStartCandidate;
                LateFinish = AddDate((DateTime)LateStart, Duration);
                PropagateLateDates(scheduler, true);
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Only for backward-direction
        /// </summary>
        /// <param name="lateFinishCandidate"></param>
        /// <returns>true if lateFinishCandidate became valid LateFinish, false if lateFinishCandidate were not earlier than the current LateFinish</returns>
        internal bool AdvanceByLateFinish(CaldavioScheduler scheduler, DateTime? lateFinishCandidate)
        {
            //FS or FF
            if (LateFinish > lateFinishCandidate)
            {
                // Strictly earlier finishes only, with the same null rule; LateStart is re-derived
                // by subtracting Duration.
                LateFinish = lateFinishCandidate;
                LateStart = AddDate((DateTime)LateFinish, -Duration);
                PropagateLateDates(scheduler, true);
                return true;
            }
            else
            {
                return false;
            }


        }
        

        internal void AddDecisiveActivity(AnalyzedActivity addingActivity)
        {
            // Creates the list on first use; duplicates are kept.
            if (DecisiveActivities == null) DecisiveActivities = new List<AnalyzedActivity>();
            DecisiveActivities.Add(addingActivity);
        }

        internal void SetDecisiveActivities(List<AnalyzedActivity> decisiveActivities)
        {
            // Stores the caller's list itself, so later AddDecisiveActivity calls append to that
            // same list; passing null returns to the create-on-first-use state.
            DecisiveActivities = decisiveActivities;
        }

        internal void AddPreceedingConstraint(AnalyzedConstraint addingConstraint)
        {
            if (PreceedingConstraints == null) PreceedingConstraints = new List<AnalyzedConstraint>();
            PreceedingConstraints.Add(addingConstraint);
        }

        internal void AddSucceedingConstraint(AnalyzedConstraint addingConstraint)
        {
            if (SucceedingConstraints == null) SucceedingConstraints = new List<AnalyzedConstraint>();
            SucceedingConstraints.Add(addingConstraint);
        }



        /// <summary>
        /// Only call outside scheduler
        /// </summary>
        /// <param name="scheduleOrder"></param>
        internal void SetScheduleOrder(int scheduleOrder)
        {
            ScheduleOrder = scheduleOrder;
        }


        /// <summary>
        /// Empty body, so this type ignores the call.
        /// </summary>
        internal virtual void JoinSoftLogicGroup(AnalyzedActivity activityToJoin)
        {
        }

        internal override DateTime? GetEarliestStart(CaldavioScheduler scheduler, DateTime? start = null, DateTime? finish = null)
        {
            //CS CF
            if (BaseActivity.CompulsoryStart != null)
            {
                // A compulsory start is pulled into the time range, falling back to the scheduler
                // start. If a compulsory finish also exists, BaseActivity.Duration is overwritten
                // with the span between the two snapped dates, and every later Duration read sees
                // the new value.
                DateTime csDate = scheduler.TimeRange.Pull(BaseActivity.CompulsoryStart.Value) ?? scheduler.Start;
                if (BaseActivity.CompulsoryFinish != null)
                {
                    DateTime cfDate = scheduler.TimeRange.Push(BaseActivity.CompulsoryFinish) ?? scheduler.Finish;
                    BaseActivity.Duration = Subtract(csDate, cfDate);
                }

                return csDate;
            }

            //CF
            if (BaseActivity.CompulsoryFinish != null)
            {
                // A compulsory finish alone gives finish minus Duration; if AddDate yields null,
                // the method falls through to the constraint-based start.
                DateTime cfDate = scheduler.TimeRange.Push(BaseActivity.CompulsoryFinish) ?? scheduler.Finish;
                DateTime? esDate = AddDate(cfDate, -BaseActivity.Duration);
                if (esDate != null)
                {
                    return esDate;
                }
            }

            // Otherwise the start is the latest of Timenow, TargetStartEarly (ignored when null by
            // the lifted comparison) and each preceding constraint's limit; constraints without an
            // EarlyFinish are skipped.
            DateTime constrainedStart = scheduler.Timenow;
            if (BaseActivity.TargetStartEarly > constrainedStart) constrainedStart = (DateTime)BaseActivity.TargetStartEarly;
            if (PreceedingConstraints != null)
            {
                foreach (AnalyzedConstraint acon in PreceedingConstraints.Where(acn => acn.EarlyFinish != null))
                {
                    // FS and SS constraints end where this activity may start, so their
                    // EarlyFinish is a lower bound on the start.
                    if (acon.ConstraintType == ConstraintType.FS || acon.ConstraintType == ConstraintType.SS)
                    {
                        if (constrainedStart < acon.EarlyFinish) constrainedStart = (DateTime)acon.EarlyFinish;
                    }
                    else
                    {
                        // FF and SF constraints bound the finish instead, so the start is the
                        // constraint's EarlyFinish moved back by Duration: plain subtraction
                        // without calendars, or the one calendar's AddDate when there is exactly
                        // one.
                        IEnumerable<Requirement> calendarReqs = CalendarRequirements;
                        if (!calendarReqs.Any())
                        {
                            if (constrainedStart.Add(BaseActivity.Duration) < acon.EarlyFinish)
                            {
                                constrainedStart = ((DateTime)acon.EarlyFinish).Add(-BaseActivity.Duration);
                            }
                            continue;
                        }

                        if (calendarReqs.Count() == 1)
                        {
                            DateTime? esDate = (calendarReqs.First().Resource.Workability.AddDate((DateTime)acon.EarlyFinish, -BaseActivity.Duration));
                            if (constrainedStart < esDate)
                            {
                                constrainedStart = (DateTime)esDate;
                            }
                            continue;
                        }

                        // With several calendars, duIndex units ending at the constraint's finish
                        // index are checked from the last unit back. Each unworkable unit grows
                        // the negative breakOffset, and running before index 0 aborts the whole
                        // method with null. Example: duIndex 4, finish index 20 and one failed
                        // check give start index 15.
                        int duIndex = scheduler.TimeRange.TimeSpan2TimeUnits(BaseActivity.Duration);
                        int earlyFinish = scheduler.TimeRange.ConvDate2Index((DateTime)acon.EarlyFinish);
                        int breakOffset = 0;
                        
                        for (int offset = duIndex; offset > 0;)
                        {
                            if (calendarReqs.Any(req => !req.IsWorkabilityAdequate(earlyFinish - duIndex, offset - 1, breakOffset, Duration)))
                            {
                                breakOffset--;
                                if (earlyFinish - duIndex + offset + breakOffset - 1 < 0) return null;
                            }
                            else
                            {
                                offset--;
                            }
                        }

                        DateTime? newConstrainedStart = scheduler.TimeRange.ConvIndex2Date(earlyFinish - duIndex + breakOffset, StartEnd.Start);
                        if (constrainedStart < newConstrainedStart)
                        {
                            constrainedStart = (DateTime)newConstrainedStart;
                        }
                    }
                }
            }
            return constrainedStart;
        }

        public override string ToString()
        {
            return BaseActivity.ToString();
        }
    }
}
