/*
 * Turns a precedence constraint between two analyzed activities into a dated interval of its own
 * length. GetEarlyDates derives the early interval from the predecessor's start or finish,
 * depending on type, and GetLateDates derives the late interval from the successor's start or
 * finish; SetLateDates stores the latter. The activity passes call these while propagating, and
 * the resulting EarlyFinish or LateStart becomes the limit on the activity at the other end. Dates
 * use the time range when there is no calendar and that calendar's Workability when there is
 * exactly one; more than one throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    class AnalyzedConstraint : Analyzed
    {
        internal Constraint BaseConstraint { get; private set; }
        internal Direction Direction { get; set; }
        internal ConstraintStatus Status { get; set; }
        /// <summary>
        /// Set by callers; the float and propagation code in AnalyzedActivity reads Precedor's late
        /// dates and Succeedor's early dates through these.
        /// </summary>
        internal AnalyzedActivity Precedor { get; set; }
        internal AnalyzedActivity Succeedor { get; set; }
        
        /// <summary>
        /// The constraint's own length, added to or subtracted from the anchor date in both passes.
        /// </summary>
        internal override TimeSpan Duration => BaseConstraint.Duration;
        internal override IEnumerable<Requirement> CalendarRequirements
        {
            get
            {
                if (BaseConstraint.Requirements == null)
                {
                    return new List<Requirement>();
                }

                return BaseConstraint.Requirements.Where(req => req.Resource.ResType == ResourceType.Calendar);
            }
        }
        internal TimeSpan? MaxDuration => BaseConstraint.MaxDuration;
        internal ConstraintType ConstraintType => BaseConstraint.ConstraintType;
        internal AnalyzedConstraint(Constraint baseConstraint, ConstraintStatus status)
        {
            BaseConstraint = baseConstraint;
            Status = status;
        }

        /// <summary>
        /// Only for backward-direction
        /// </summary>
        /// <param name="scheduler"></param>
        internal void SetLateDates(CaldavioScheduler scheduler, AnalyzedActivity succeedor)
        {
            // Takes the successor's late dates and stores the resulting interval; both dates
            // become null when the anchor the type needs is null.
            GetLateDates(scheduler, succeedor.LateStart, succeedor.LateFinish, out DateTime? lateStart, out DateTime? lateFinish);
            LateStart = lateStart;
            LateFinish = lateFinish;
        }

        /// <summary>
        /// Only for backward-direction
        /// </summary>
        internal void GetLateDates(CaldavioScheduler scheduler, DateTime? start, DateTime? finish, out DateTime? lateStart, out DateTime? lateFinish)
        {
            IEnumerable<Requirement> calendarReqs = CalendarRequirements;
            lateStart = null;
            lateFinish = null;

            // SF and FF anchor on the successor's finish, FS and SS on its start; the interval
            // ends at the anchor and starts Duration earlier. Example: FS with a two-day Duration
            // and a successor LateStart of day 10 gives LateFinish day 10 and LateStart day 8.
            if (!calendarReqs.Any())
            {
                if (ConstraintType == ConstraintType.SF || ConstraintType == ConstraintType.FF)
                {
                    if (finish != null)
                    {
                        lateFinish = scheduler.TimeRange.Pull((DateTime)finish);
                        lateStart = scheduler.TimeRange.Pull(((DateTime)finish).Add(-BaseConstraint.Duration));
                    }
                }
                else
                {
                    if (start != null)
                    {
                        lateFinish = scheduler.TimeRange.Pull((DateTime)start);
                        lateStart = scheduler.TimeRange.Pull(((DateTime)start).Add(-BaseConstraint.Duration));
                    }
                }
                return;
            }

            if (calendarReqs.Count() == 1)
            {
                // With one calendar, the finish is pulled by that calendar's Workability, but the
                // start is counted back from the raw anchor rather than from the pulled finish.
                Requirement curCalReq = BaseConstraint.Requirements.First(req => req.Resource.ResType == ResourceType.Calendar);
                if (ConstraintType == ConstraintType.SF || ConstraintType == ConstraintType.FF)
                {
                    if (finish != null)
                    {
                        lateFinish = curCalReq.Resource.Workability.Pull((DateTime)finish);
                        lateStart = curCalReq.Resource.Workability.AddDate((DateTime)finish, -BaseConstraint.Duration);
                    }
                }
                else
                {
                    if (start != null)
                    {
                        lateFinish = curCalReq.Resource.Workability.Pull((DateTime)start);
                        lateStart = curCalReq.Resource.Workability.AddDate((DateTime)start, -BaseConstraint.Duration);
                    }
                }
                return;
            }
            // More than one calendar requirement is rejected with InvalidOperationException.
            throw new InvalidOperationException();//CalReqs cannot be > 1.
        }

        /// <summary>
        /// Only for Forward-direction.
        /// </summary>
        /// <param name="scheduler"></param>
        /// <param name="start"></param>
        /// <param name="finish"></param>
        internal void GetEarlyDates(CaldavioScheduler scheduler, DateTime? start, DateTime? finish, out DateTime? earlyStart, out DateTime? earlyFinish)
        {
            IEnumerable<Requirement> calendarReqs = CalendarRequirements;
            earlyStart = null;
            earlyFinish = null;

            if (!calendarReqs.Any())
            {
                // FS and FF anchor on the predecessor's finish, SS and SF on its start; the
                // interval starts at the pushed anchor and ends Duration later, so EarlyFinish is
                // the date successors must respect.
                if (ConstraintType == ConstraintType.FS || ConstraintType == ConstraintType.FF)
                {
                    if (finish != null)
                    {
                        earlyStart = scheduler.TimeRange.Push((DateTime)finish);
                        earlyFinish = scheduler.TimeRange.Push(((DateTime)finish).Add(BaseConstraint.Duration));
                    }
                }
                else
                {
                    if (start != null)
                    {
                        earlyStart = scheduler.TimeRange.Push((DateTime)start);
                        earlyFinish = scheduler.TimeRange.Push(((DateTime)start).Add(BaseConstraint.Duration));
                    }
                }
                return;
            }

            if (calendarReqs.Count() == 1)
            {
                // The single calendar is found again in the raw Requirements; the start is pushed
                // by its Workability and the finish is counted forward from the raw anchor.
                Requirement curCalReq = BaseConstraint.Requirements.First(req => req.Resource.ResType == ResourceType.Calendar);
                if (ConstraintType == ConstraintType.FS || ConstraintType == ConstraintType.FF)
                {
                    if (finish != null)
                    {
                        earlyStart = curCalReq.Resource.Workability.Push((DateTime)finish);
                        earlyFinish = curCalReq.Resource.Workability.AddDate((DateTime)finish, BaseConstraint.Duration);
                    }
                }
                else
                {
                    if (start != null)
                    {
                        earlyStart = curCalReq.Resource.Workability.Push((DateTime)start);
                        earlyFinish = curCalReq.Resource.Workability.AddDate((DateTime)start, BaseConstraint.Duration);
                    }
                }
                return;
            }

            throw new InvalidOperationException();//CalReqs cannot be > 1.
        }

        internal override DateTime? GetEarliestStart(CaldavioScheduler scheduler, DateTime? start, DateTime? finish)
        {
            // Returns the anchor for the type unchanged, with no calendar or range adjustment.
            if (ConstraintType == ConstraintType.FS || ConstraintType == ConstraintType.FF) return finish;
            return start;
        }

        public override string ToString()
        {
            return BaseConstraint.ToString();
        }
    }
}
