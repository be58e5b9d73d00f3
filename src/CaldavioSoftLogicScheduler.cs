/*
 * Extends the scheduler with soft-logic groups. Non-fixed, non-loop activities become
 * SoftLogicAnalyzedActivity objects. They are merged into groups across constraints that have a
 * maximum duration, or where one activity already precedes the other. TimeAnalysis fills group
 * preceders and succeeders until stable, then runs the base analysis, then repeatedly pulls
 * activities together across maximum-duration constraints until no date moves. Scheduling order is
 * given group by group: outside decisive activities first, then members depth-first, so
 * same-direction predecessors come before an activity and maximum-duration partners right after
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{

  public class CaldavioSoftLogicScheduler: CaldavioScheduler
  {
        internal bool Secure { get; }
        internal CaldavioSoftLogicScheduler(DateTime start, DateTime end, TimeSpan timeUnit, bool secure, bool stretchDelay, string licenseKey = null, string protectKey = null): base(start, end, timeUnit, stretchDelay, licenseKey, protectKey)
    {
            Secure = secure;
        }

        /// <summary>
        /// Numbers one group member depth-first and returns the last number handed out. A
        /// ScheduleOrder of 0 means not yet numbered, which also keeps the recursion from
        /// revisiting an activity. Example: counter 4 and one unnumbered in-group preceder give the
        /// preceder 5 and this activity 6, and 6 is returned.
        /// </summary>
        private int SetSchedulingOrderInGroup(AnalyzedActivity analyzed, int counter, IList<SoftLogicAnalyzedActivity> group, Comparison<AnalyzedActivity> comparison)
        {
            if (analyzed.ScheduleOrder == 0)
            {
                // Scheduling predecessors depend on direction: a forward activity waits on forward
                // precedors, a backward one on backward succeedors.
                var preceders = analyzed.IsForward
                    ? analyzed.PreceedingConstraints?.Select(con => con.Precedor).Where(ana => ana.IsForward)
                    : analyzed.SucceedingConstraints?.Select(con => con.Succeedor).Where(ana => !ana.IsForward);

                if (!(preceders is null) && preceders.Any())
          {
                    // Only preceders inside the same group are visited, in the caller's comparison
                    // order.
                    var sa = preceders.Where(ana => group.Contains(ana)).ToList();
                    sa.Sort(comparison);
                    foreach (var aa in sa)
            {
                        counter = SetSchedulingOrderInGroup(aa, counter, group, comparison);
            }
          }

                // Checked again because the recursion above can come back to this activity through
                // a maximum-duration link and number it first.
                if (analyzed.ScheduleOrder == 0)
          {
                    analyzed.SetScheduleOrder(++counter);
                    IEnumerable<AnalyzedActivity> successors = null;

                    // Partners tied by a maximum-duration constraint are numbered right after this
                    // activity, on the side matching its direction; unlike the preceders they are
                    // not filtered by group membership.
                    if (analyzed.IsForward)
                    {
                        if (!(analyzed.SucceedingConstraints is null) && analyzed.SucceedingConstraints.Any())
                        {
                            successors = analyzed.SucceedingConstraints.Where(con => con.MaxDuration.HasValue)?.Select(con => con.Succeedor);
                        }
                    }
                    else
                    {
                        if (!(analyzed.PreceedingConstraints is null) && analyzed.PreceedingConstraints.Any())
                        {
                            successors = analyzed.PreceedingConstraints.Where(con => con.MaxDuration.HasValue)?.Select(con => con.Precedor);
                        }
                    }

                    if (!(successors is null))
                    {
                        foreach (var aa in successors)
                        {
                            counter = SetSchedulingOrderInGroup(aa, counter, group, comparison);
                        }
                    }
          }
        }
            return counter;
        }

        protected void SetSoftLogicGroups()
        {
            SetPrecedersAndSucceedersToSoftLogicGroups();
            foreach (var analyzed in AnalyzedActivities.Where(act => act is SoftLogicAnalyzedActivity))
            {
                ((SoftLogicAnalyzedActivity)analyzed).MoveAllLoopingsToMembers();
            }
        }

        /// <summary>
        /// Repeats full passes over constraints that have no maximum duration and are not loops,
        /// registering each side with the other's soft-logic group. It stops after a pass in which
        /// no TryAdd call returns true, so it can only end once TryAdd refuses entries it already
        /// holds.
        /// </summary>
        private void SetPrecedersAndSucceedersToSoftLogicGroups()
        {
            bool stepIn;
            do
            {
                stepIn = false;
                foreach (var con in AnalyzedConstraints.Where(con => !con.MaxDuration.HasValue && con.Status != ConstraintStatus.Loop))
                {
                    if (con.Precedor is SoftLogicAnalyzedActivity &&
                      ((SoftLogicAnalyzedActivity)con.Precedor).TryAddSucceeder(con.Succeedor)
                    )
                    {
                        stepIn = true;
                    }
                    if (con.Succeedor is SoftLogicAnalyzedActivity
                        && ((SoftLogicAnalyzedActivity)con.Succeedor).TryAddPreceder(con.Precedor)
                        )
                    {
                        stepIn = true;
                    }
                }
            } while (stepIn);
        }

        /// <summary>
        /// Each maximum-duration constraint limits the gap between its activities. The precedor's
        /// early date is pushed later to the succeedor's date minus MaxDuration, and the
        /// succeedor's late date pulled earlier to the precedor's date plus MaxDuration; fixed
        /// activities are not moved. A move can break a constraint already visited, so passes
        /// repeat until one reports no change.
        /// </summary>
        protected void SoftLogicAdjustment()
        {
            bool changed = false;
            do
            {
                changed = false;
                foreach (var con in AnalyzedConstraints.Where(con => con.MaxDuration.HasValue))
                {
                    switch (con.ConstraintType)
                    {
                        // FS pairs precedor finish with succeedor start. Example: a succeedor
                        // EarlyStart of 10:00 and MaxDuration of 2h give con.AddDate a target 2h
                        // back from 10:00 for the precedor's early finish.
                        case ConstraintType.FS:
                            if (con.Succeedor.EarlyStart.HasValue && !con.Precedor.Fixed)
                            {
                                var earlyStart = con.AddDate(con.Succeedor.EarlyStart.Value, -con.MaxDuration.Value);
                                changed |= con.Precedor.DelayByEarlyFinish(this, earlyStart);
                            }
                            if (con.Precedor.LateFinish.HasValue && !con.Succeedor.Fixed)
                            {
                                var lateFinish = con.AddDate(con.Precedor.LateFinish.Value, con.MaxDuration.Value);
                                changed |= con.Succeedor.AdvanceByLateStart(this, lateFinish);
                            }
                            break;
                        // FF pairs the two finishes, SF pairs precedor start with succeedor
                        // finish, and SS pairs the two starts; the steps otherwise match FS.
                        case ConstraintType.FF:
                            if (con.Succeedor.EarlyFinish.HasValue && !con.Precedor.Fixed)
                            {
                                var earlyFinish = con.AddDate(con.Succeedor.EarlyFinish.Value, -con.MaxDuration.Value);
                                changed |= con.Precedor.DelayByEarlyFinish(this, earlyFinish);
                            }
                            if (con.Precedor.LateFinish.HasValue && !con.Succeedor.Fixed)
                            {
                                var lateStart = con.AddDate(con.Precedor.LateFinish.Value, con.MaxDuration.Value);
                                changed |= con.Succeedor.AdvanceByLateFinish(this, lateStart);
                            }
                            break;
                        case ConstraintType.SF:
                            if (con.Succeedor.EarlyFinish.HasValue && !con.Precedor.Fixed)
                            {
                                var earlyStart = con.AddDate(con.Succeedor.EarlyFinish.Value, -con.MaxDuration.Value);
                                changed |= con.Precedor.DelayByEarlyStart(this, earlyStart);
                            }
                            if (con.Precedor.LateStart.HasValue && !con.Succeedor.Fixed)
                            {
                                var lateFinish = con.AddDate(con.Precedor.LateStart.Value, con.MaxDuration.Value);
                                changed |= con.Succeedor.AdvanceByLateFinish(this, lateFinish);
                            }
                            break;
                        case ConstraintType.SS:
                            if (con.Succeedor.EarlyStart.HasValue && !con.Precedor.Fixed)
                            {
                                var earlyStart = con.AddDate(con.Succeedor.EarlyStart.Value, -con.MaxDuration.Value);
                                changed |= con.Precedor.DelayByEarlyStart(this, earlyStart);
                            }
                            if (con.Precedor.LateStart.HasValue && !con.Succeedor.Fixed)
                            {
                                var lateStart = con.AddDate(con.Precedor.LateStart.Value, con.MaxDuration.Value);
                                changed |= con.Succeedor.AdvanceByLateStart(this, lateStart);
                            }
                            break;
                    }
                }
            } while (changed);
        }

        /// <summary>
        /// Groups must exist before the base analysis. The adjustment comes last because it skips
        /// any side whose early or late date has no value.
        /// </summary>
        protected override void TimeAnalysis()
        {
            SetSoftLogicGroups();
            base.TimeAnalysis();
            SoftLogicAdjustment();
        }

        /// <summary>
        /// Loop and fixed activities keep the base analyzed type, so the soft-logic checks below
        /// pass them to the base behaviour.
        /// </summary>
        internal override AnalyzedActivity NewAnalyzedActivity(Activity baseActivity, bool loop, Direction direction = Direction.Forward)
        {
            if (loop || baseActivity.Fixed)
            {
                return base.NewAnalyzedActivity(baseActivity, loop, direction);
            }
            else
            {
                return new SoftLogicAnalyzedActivity(baseActivity, loop, direction);
            }
        }
        internal override ScheduledActivity NewScheduledActivity(AnalyzedActivity analyzedActivity)
        {
            if (analyzedActivity is SoftLogicAnalyzedActivity)
            {
                return new SoftLogicScheduledActivity(analyzedActivity, null, TimeRange);
            }
            else
            {
                return base.NewScheduledActivity(analyzedActivity);
            }
        }

        /// <summary>
        /// Orders constraints by MaxDuration, largest first; under the default nullable comparer a
        /// constraint without one sorts lowest and comes last.
        /// </summary>
        internal override IList<AnalyzedConstraint> SortedAnalyzedConstraints() => AnalyzedConstraints.OrderByDescending(anc => anc.MaxDuration).ToList();

        /// <summary>
        /// Before a soft-logic group is numbered, the decisive activities of all its members that
        /// lie outside the group are numbered recursively, so the group follows what it depends on.
        /// </summary>
        internal override int SetSchedulingOrderAfterDecisives(AnalyzedActivity analyzed, int counter, Comparison<AnalyzedActivity> comparison)
        {
            if (analyzed.ScheduleOrder == 0)
            {
                if (analyzed is SoftLogicAnalyzedActivity)
                {
                    var group = ((SoftLogicAnalyzedActivity)analyzed).SoftLogicGroup.Members;
                    // Merges the members' decisive lists without duplicates, keeping first-seen
                    // order: [X, Y] and [Y, Z] give [X, Y, Z].
                    var decisives = group.Select(saa => saa.DecisiveActivities).Aggregate((x, y) => x.Concat(y).Distinct().ToList());
                    if (!(decisives is null))
          {
                        decisives.Sort(comparison);
                        foreach (var aa in decisives.Where(ana => !group.Contains(ana)))
                        {
                            counter = SetSchedulingOrderAfterDecisives(aa, counter, comparison);
                        }
                    }
                }
                counter = SetSchedulingOrder(analyzed, counter, comparison);
            }
            return counter;
        }

        /// <summary>
        /// For a soft-logic activity the whole group is sorted in place and every member is
        /// numbered through SetSchedulingOrderInGroup, so asking for one member numbers them all.
        /// </summary>
        internal override int SetSchedulingOrder(AnalyzedActivity analyzed, int counter, Comparison<AnalyzedActivity> comparison)
        {
            if (analyzed is SoftLogicAnalyzedActivity)
            {
                var group = ((SoftLogicAnalyzedActivity)analyzed).SoftLogicGroup.Members;
                group.Sort(comparison);
                if (!(group is null))
                {
                    foreach (var aa in group)
                    {
                        counter = SetSchedulingOrderInGroup(aa, counter, group, comparison);
                    }
                    return counter;
                }
            }
            return base.SetSchedulingOrder(analyzed, counter, comparison);
        }

        /// <summary>
        /// For two soft-logic activities in different groups, the groups are joined when
        /// pred.IsPreceeding(succ) holds or the constraint has a maximum duration. Otherwise the
        /// base handling runs and each group records the other as succeeder or preceder. Pairs
        /// already sharing a group are left alone.
        /// </summary>
        internal override void SetDecisiveActivity(AnalyzedConstraint constraint)
        {
            if (constraint.Precedor is SoftLogicAnalyzedActivity && constraint.Succeedor is SoftLogicAnalyzedActivity)
            {
                var pred = constraint.Precedor as SoftLogicAnalyzedActivity;
                var succ = constraint.Succeedor as SoftLogicAnalyzedActivity;
                if (!pred.SoftLogicGroup.Members.Contains(succ))
                {
                    if (pred.IsPreceeding(succ) || constraint.MaxDuration.HasValue)
                    {
                        pred.JoinSoftLogicGroup(succ);
                    }
                    else
                    {
                        base.SetDecisiveActivity(constraint);
                        pred.SoftLogicGroup.Succeeders.Add(succ);
                        succ.SoftLogicGroup.Preceders.Add(pred);
                    }
                }
            }
            else
            {
                base.SetDecisiveActivity(constraint);
            }
        }
  }
}
