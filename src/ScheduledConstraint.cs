/*
 * Represents the lag between two scheduled activities as an item the scheduler can place, so the
 * gap itself takes a position on the time grid. Place turns a grid index into start and finish
 * dates, either by counting grid units or, when exactly one requirement exists, through that
 * resource's AddDate. Once both activities have dates, Interval measures the real gap on the
 * constraint's own calendar arithmetic. IsDurationBroken, IsMaxDurationBroken and
 * SetDurationConsistency then compare that gap with the minimum Duration and the optional
 * MaxDuration. SetRequirements must run before Place for the resource path to be taken, and
 * SetMaxDurationInvalid turns the maximum check off for the rest of the object's life.
 */
using System;
using System.Linq;

namespace ZalriTra.Caldavio
{
    internal class ScheduledConstraint : Scheduled
    {
        /// <summary>
        /// The analysed constraint wrapped here: its own BaseConstraint supplies the raw duration,
        /// type, maximum and requirements, it does the date arithmetic behind AddDate and Subtract,
        /// and it receives the status this class reports.
        /// </summary>
        internal AnalyzedConstraint BaseConstraint { get; private set; }
        /// <summary>
        /// The two linked activities; every check reads their scheduled dates, which may still be
        /// null, and a null date makes the affected check return false.
        /// </summary>
        internal ScheduledActivity PrecedingActivity { get; private set; }
        internal ScheduledActivity SucceedingActivity { get; private set; }

        internal override TimeSpan Duration { get { return BaseConstraint.BaseConstraint.Duration; } }

        internal override Direction Direction
        {
            // Example of the fallback below: preceding ScheduleOrder 5 against succeeding 3 gives
            // Backward, equal orders also give Backward, and 2 against 3 gives Forward.
            get
            {
                // 先行方向または後続方向が未定の場合は先行・後続作業のスケジュール順で判定する
                if (BaseConstraint.Direction == Direction.NoDirection)
                    return
                        PrecedingActivity.BaseActivity.ScheduleOrder >= SucceedingActivity.BaseActivity.ScheduleOrder
                            ? Direction.Backward
                            : Direction.Forward;
                else
                    return BaseConstraint.Direction;
            }
        }

        /// <summary>
        /// Constraint items are never fixed and never splittable, which is why the split overrides
        /// at the end of the class do nothing.
        /// </summary>
        internal override OverloadPlacement OverloadPlacement { get { return OverloadPlacement.OverloadInitial; } }
        internal override AlternativePattern AlternativePattern { get { return AlternativePattern.Delay; } }
        internal override bool Fixed { get { return false; } }
        internal override bool IsSplittable { get { return false; } }
        internal ConstraintType ConstraintType { get { return BaseConstraint.BaseConstraint.ConstraintType; } }
        /// <summary>
        /// Null once SetMaxDurationInvalid has run or when the raw constraint has no maximum; a
        /// null value makes every lifted &gt; comparison against it false.
        /// </summary>
        internal TimeSpan? MaxDuration { get { return MaxDurationValid ? BaseConstraint.BaseConstraint.MaxDuration : null; } }
        internal bool MaxDurationValid { get; private set; } = true;

        internal ScheduledConstraint(
            AnalyzedConstraint baseConstraint,
            TimeRange timeRange,
            ScheduledActivity precedingActivity,
            ScheduledActivity succeedingActivity)
        {
            BaseConstraint = baseConstraint;
            this.TimeRange = timeRange;
            PrecedingActivity = precedingActivity;
            SucceedingActivity = succeedingActivity;
            Status = ScheduleStatus.Unplaced;
        }

        /// <summary>
        /// Builds one Requirement per raw requirement, each sized to Duration; when the raw list is
        /// null, Requirements is left untouched, so Place takes the resource-free path if it is
        /// still null or empty.
        /// </summary>
        internal void SetRequirements()
        {
            if (BaseConstraint.BaseConstraint.Requirements != null)
                Requirements = BaseConstraint.BaseConstraint.Requirements.Select(req => new Requirement(req, Duration)).ToList();
        }

        /// <summary>
        /// After this call MaxDuration reads null, so neither IsMaxDurationBroken nor
        /// SetDurationConsistency can report an exceeded maximum; a later SetDurationConsistency
        /// may still overwrite the status with DurationIncomplete.
        /// </summary>
        internal void SetMaxDurationInvalid()
        {
            MaxDurationValid = false;
            BaseConstraint.Status = ConstraintStatus.MaximumDurationIgnored;
        }

        /// <summary>
        /// Index 'at' becomes the start when placing forward and the finish when placing backward.
        /// Every path that does not throw returns true, including the ones that call PlaceFail, so
        /// success is not signalled by the return value; more than one requirement throws
        /// NotImplementedException.
        /// </summary>
        internal override bool Place(int at)
        {
            // Example: if Duration spans 4 grid units and at is 10, a forward placement runs from
            // index 10 to 14 and a backward one from 6 to 10.
            var duIndex = TimeRange.TimeSpan2TimeUnits(Duration);
            // 思考なし遅延制約はこちら
            if (Requirements == null || !Requirements.Any())
            {
                if (IsForward)
                {
                    ScheduledStart = TimeRange.ConvIndex2Date(at, StartEnd.Start);
                    ScheduledFinish = TimeRange.ConvIndex2Date(at + duIndex, StartEnd.Start);
                }
                else
                {
                    ScheduledFinish = TimeRange.ConvIndex2Date(at, StartEnd.Start);
                    ScheduledStart = TimeRange.ConvIndex2Date(at - duIndex, StartEnd.Start);
                }

                Status = ScheduleStatus.PlacedWithoutOverload;
            }
            // リソース考慮の遅延制約
            else if (Requirements.Count == 1)
            {
                // With a single requirement only the anchored end comes from the grid; the other
                // end is found by stepping Duration through that resource's own AddDate rather
                // than by counting grid units.
                var reqResource = Requirements.First().Resource;
                if (IsForward)
                {
                    ScheduledStart = TimeRange.ConvIndex2Date(at, StartEnd.Start);
                    // ConvIndex2Date can return null here, and then PlaceFail is called instead of
                    // setting the finish and status.
                    if (ScheduledStart != null)
                    {
                        ScheduledFinish = reqResource.AddDate((DateTime)ScheduledStart, Duration);
                        Status = ScheduleStatus.PlacedWithoutOverload;
                    }
                    else PlaceFail();
                }
                else
                {
                    ScheduledFinish = TimeRange.ConvIndex2Date(at, StartEnd.Start);
                    if (ScheduledFinish != null)
                    {
                        // A negated Duration makes AddDate step back from the anchored finish to
                        // find the start.
                        ScheduledStart = reqResource.AddDate((DateTime)ScheduledFinish, -Duration);
                        Status = ScheduleStatus.PlacedWithoutOverload;
                    }
                    else PlaceFail();
                }
            }
            // リソース量考慮の遅延制約(総量資源を想定)
            else throw new NotImplementedException();

            return true;
        }

        /// <summary>
        /// True when the placed lag exceeds MaxDuration. Branches that do not compare Interval
        /// directly project one activity's boundary by MaxDuration with the constraint's AddDate,
        /// then measure the other activity up to that point with its own Subtract and compare the
        /// result with that activity's Duration. A missing date or a null projection yields false.
        /// </summary>
        internal virtual bool IsMaxDurationBroken()
        {
            if (MaxDuration == null)
                return false;

            switch (ConstraintType)
            {
                case ConstraintType.FF:
                    // Forward FF: succeeding finish minus MaxDuration is the earliest allowed
                    // preceding finish. If the preceding activity needs more than its Duration
                    // from its start to reach that point, it ends too early; e.g. 5 days against a
                    // Duration of 3 counts as broken.
                    if (IsForward)
                    {
                        if (SucceedingActivity.ScheduledFinish != null)
                        {
                            var succFinish = AddDate((DateTime)SucceedingActivity.ScheduledFinish, -(TimeSpan)MaxDuration);
                            if (PrecedingActivity.ScheduledStart != null && succFinish != null)
                                return
                                    PrecedingActivity.Subtract((DateTime)PrecedingActivity.ScheduledStart,
                                        (DateTime)succFinish) > PrecedingActivity.Duration;
                        }
                    }
                    else
                        return Interval > MaxDuration;
                    break;
                case ConstraintType.FS:
                    // Same test as forward FF, but anchored on the succeeding start.
                    if (IsForward)
                    {
                        if (SucceedingActivity.ScheduledStart != null)
                        {
                            var succStart = AddDate((DateTime)SucceedingActivity.ScheduledStart, -(TimeSpan)MaxDuration);
                            if (PrecedingActivity.ScheduledStart != null && succStart != null)
                                return PrecedingActivity.Subtract((DateTime)PrecedingActivity.ScheduledStart, (DateTime)succStart) > PrecedingActivity.Duration;
                        }
                    }
                    else
                    {
                        // Backward FS: preceding finish plus MaxDuration is the latest allowed
                        // succeeding start. More than the succeeding Duration between that point
                        // and the succeeding finish means the succeeding activity starts after the
                        // limit.
                        if (PrecedingActivity.ScheduledFinish != null)
                        {
                            var precFinish = AddDate((DateTime)PrecedingActivity.ScheduledFinish, (TimeSpan)MaxDuration);
                            if (precFinish != null && SucceedingActivity.ScheduledFinish != null)
                                return
                                    SucceedingActivity.Subtract((DateTime)precFinish,
                                        (DateTime)SucceedingActivity.ScheduledFinish) > SucceedingActivity.Duration;
                        }
                    }
                    break;
                case ConstraintType.SF:
                    // SF in both directions, and SS forward, compare the raw Interval; a null
                    // Interval compares false.
                    return Interval > MaxDuration;
                case ConstraintType.SS:
                    if (IsForward)
                        return Interval > MaxDuration;
                    else
                    {
                        if (PrecedingActivity.ScheduledStart != null)
                        {
                            // Backward SS uses the same test as backward FS, anchored on the
                            // preceding start.
                            var precStart = AddDate((DateTime)PrecedingActivity.ScheduledStart, (TimeSpan)MaxDuration);
                            if (precStart != null && SucceedingActivity.ScheduledFinish != null)
                                return
                                    SucceedingActivity.Subtract((DateTime)precStart,
                                        (DateTime)SucceedingActivity.ScheduledFinish) > SucceedingActivity.Duration;
                        }
                    }
                    break;
            }
            // Reached after a break when a needed date is null, and for any other ConstraintType.
            return false;
        }

        /// <summary>
        /// Mirror of IsMaxDurationBroken for the minimum lag: each branch projects by Duration
        /// instead of MaxDuration and tests with &lt; instead of &gt;. True means the activities
        /// sit closer than the constraint allows. In forward FS, for instance, needing less than
        /// the preceding Duration to reach succeeding start minus Duration means the preceding
        /// activity finishes after that point.
        /// </summary>
        internal bool IsDurationBroken()
        {
            switch (ConstraintType)
            {
                case ConstraintType.FF:
                    if (IsForward)
                    {
                        if (SucceedingActivity.ScheduledFinish != null)
                        {
                            var succFinish = AddDate((DateTime)SucceedingActivity.ScheduledFinish, -Duration);
                            if (PrecedingActivity.ScheduledStart != null && succFinish != null)
                                return
                                    PrecedingActivity.Subtract((DateTime)PrecedingActivity.ScheduledStart,
                                        (DateTime)succFinish) < PrecedingActivity.Duration;
                        }
                    }
                    else
                        return Interval < Duration;
                    break;
                case ConstraintType.FS:
                    if (IsForward)
                    {
                        if (SucceedingActivity.ScheduledStart != null)
                        {
                            var succStart = AddDate(((DateTime)SucceedingActivity.ScheduledStart), -Duration);
                            if (PrecedingActivity.ScheduledStart != null && succStart != null)
                                return PrecedingActivity.Subtract((DateTime)PrecedingActivity.ScheduledStart, (DateTime)succStart) < PrecedingActivity.Duration;
                        }
                    }
                    else
                    {
                        if (PrecedingActivity.ScheduledFinish != null)
                        {
                            var precFinish = AddDate((DateTime)PrecedingActivity.ScheduledFinish, Duration);
                            if (precFinish != null && SucceedingActivity.ScheduledFinish != null)
                                return
                                    SucceedingActivity.Subtract((DateTime)precFinish,
                                        (DateTime)SucceedingActivity.ScheduledFinish) < SucceedingActivity.Duration;
                        }
                    }
                    break;
                case ConstraintType.SF:
                    return Interval < Duration;
                case ConstraintType.SS:
                    if (IsForward)
                        return Interval < Duration;
                    else
                    {
                        if (PrecedingActivity.ScheduledStart != null)
                        {
                            var precStart = AddDate((DateTime)PrecedingActivity.ScheduledStart, Duration);
                            if (precStart != null && SucceedingActivity.ScheduledFinish != null)
                                return
                                    SucceedingActivity.Subtract((DateTime)precStart,
                                        (DateTime)SucceedingActivity.ScheduledFinish) < SucceedingActivity.Duration;
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// When Interval is null, within bounds, or too long while MaxDuration is null, the status
        /// is left as it was; the too-short check runs first.
        /// </summary>
        internal void SetDurationConsistency()
        {
            if (Interval < Duration)
                BaseConstraint.Status = ConstraintStatus.DurationIncomplete;
            else if (Interval > MaxDuration)
                BaseConstraint.Status = ConstraintStatus.MaximumDurationExceeded;
        }

        /// <summary>
        /// Real lag measured with the constraint's Subtract between the ends named by the type
        /// letters, preceding end first: FS runs from preceding finish to succeeding start, SS from
        /// start to start. Null when either end is unset or the type matches no case.
        /// </summary>
        protected TimeSpan? Interval
        {
            get
            {
                switch (ConstraintType)
                {
                    case ConstraintType.FF:
                        return PrecedingActivity.ScheduledFinish != null
                            && SucceedingActivity.ScheduledFinish != null
                                ? Subtract((DateTime)PrecedingActivity.ScheduledFinish, (DateTime)SucceedingActivity.ScheduledFinish)
                                : null;
                    case ConstraintType.FS:
                        return PrecedingActivity.ScheduledFinish != null
                            && SucceedingActivity.ScheduledStart != null
                                ? Subtract((DateTime)PrecedingActivity.ScheduledFinish, (DateTime)SucceedingActivity.ScheduledStart)
                                : null;
                    case ConstraintType.SF:
                        return PrecedingActivity.ScheduledStart != null
                            && SucceedingActivity.ScheduledFinish != null
                                ? Subtract((DateTime)PrecedingActivity.ScheduledStart, (DateTime)SucceedingActivity.ScheduledFinish)
                                : null;
                    case ConstraintType.SS:
                        return PrecedingActivity.ScheduledStart != null
                            && SucceedingActivity.ScheduledStart != null
                                ? Subtract((DateTime)PrecedingActivity.ScheduledStart, (DateTime)SucceedingActivity.ScheduledStart)
                                : null;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Date arithmetic goes through the analysed constraint, not through either activity, so
        /// lag checks share one rule set; the null that AddDate can return makes callers answer
        /// false.
        /// </summary>
        internal DateTime? AddDate(DateTime from, TimeSpan duration)
        {
            return BaseConstraint.AddDate(from, duration);
        }

        internal TimeSpan Subtract(DateTime from, DateTime until)
        {
            return BaseConstraint.Subtract(from, until);
        }

        /// <summary>
        /// Total-amount resources are not handled for constraints; Place also throws when more than
        /// one requirement is set.
        /// </summary>
        protected override void PlaceWithTotalLoadResource(int at)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// These split hooks do nothing because IsSplittable is false: no limits to set up, never a
        /// split break, no work to split.
        /// </summary>
        protected override void InitializeSplitLimits()
        {
            return;
        }

        protected override bool CheckSplitBreak()
        {
            return false;
        }

        protected override void SplitWork()
        {
            return;
        }

        public override string ToString()
        {
            return BaseConstraint.ToString();
        }
    }
}
