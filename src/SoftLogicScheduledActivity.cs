/*
 * Schedules an activity from a soft-logic group and repairs broken maximum-duration constraints
 * around it. Before the base placement it unplaces the chain of placed soft-logic followers, which
 * are the successors when scheduling forward and the predecessors when backward, and it schedules
 * them again at the end. If a constraint on the already-placed side ends up with its maximum
 * duration broken, it unplaces itself, tightens the neighbours' SoftLogicEarlyStart or
 * SoftLogicLateFinish, reschedules them and then calls Schedule on itself again. When that fails,
 * it either moves to the next cached alternative or invalidates the broken constraints and replans
 * the earlier group members. The soft-logic bounds reach the search window through
 * GetEarliestStart and GetLatestFinish, and the Alternatives cache is shared by GetAlternatives,
 * ProceedToNextAlternative and CheckLinkedAlternativesUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio {
    internal class SoftLogicScheduledActivity : ScheduledActivity {
        #region 独自メンバ

        //SoftLogic発生の場合に検索開始日時の後ろにシフトする値
        private DateTime? SoftLogicEarlyStart { get; set; }

        //SoftLogic発生の場合に検索終了日時の前にシフトする値
        private DateTime? SoftLogicLateFinish { get; set; }

        /// <summary>
        /// Cache of alternative combinations, filled lazily by GetAlternatives from the base class;
        /// ProceedToNextAlternative drops the first entry with Skip(1), and setting it to null
        /// makes the next GetAlternatives call build it again.
        /// </summary>
        private IEnumerable<IEnumerable<SpreadAlternative>> Alternatives { get; set; }

        /// <summary>
        /// True only for the delay-alternative pattern with at least two combinations left, so that
        /// Skip(1) still leaves one to try; Count() enumerates the whole sequence on every
        /// evaluation.
        /// </summary>
        private bool IsAlternativeResetRequired =>
            AlternativePattern == AlternativePattern.DelayAlternative && Alternatives != null && Alternatives.Count() > 1;
        #endregion

        /// <summary>
        /// Consumptions are recorded for this activity, and Place starts each attempt with an empty
        /// list.
        /// </summary>
        internal override bool RecordConsumptions => true;

        internal SoftLogicScheduledActivity(
            AnalyzedActivity baseActivity,
            ICollection<Requirement> requirements,
            TimeRange timeRange
        )
            : base(baseActivity, requirements, timeRange)
        { }

        internal override void Schedule(CaldavioScheduler scheduler) {

            //このアクティビティをプランから削除した場合、その先にあるアクティビティが影響を受けるので、このタイミングで削除しておく。
            var reschedules = UnplaceFollowers(scheduler);

            // Placement happens only after the followers are unplaced, so their old positions no
            // longer hold their constraints in place.
            base.Schedule(scheduler);
            StackUtility.Check();

            // The repair below runs only when the base placement succeeded with both dates; an
            // unplaced result goes straight to rescheduling the followers.
            if (IsPlaced && ScheduledStart.HasValue && ScheduledFinish.HasValue) {
                // Forward scheduling places preceders first, so only the preceding constraints can
                // have been broken by this placement.
                if (IsForward) {
                    var brokenConstraints = PrecedingConstraints.Where(scn => scn.IsMaxDurationBroken()).ToList();
                    if (brokenConstraints.Any()) {
                        // Unplace is called first so that this activity's placement is removed
                        // before the preceders are moved and it is placed again.
                        Unplace();
                        bool retry = false;
                        do {
                            // Grouping by preceder moves each one once with all of its broken
                            // constraints; All stops at the first preceder that is Fixed or cannot
                            // be placed. On the first pass retry is false, so preceders get a
                            // delayed early start; after an alternative change it is true, and
                            // their bounds are cleared instead.
                            if (brokenConstraints.ToLookup(scn => scn.PrecedingActivity).All(grp => ReschedulePreceder(scheduler,grp, retry))) {
                                // Cached alternatives are checked against the scheduler's group
                                // selections before the recursive Schedule, which repeats the
                                // whole check including unplacing followers.
                                CheckLinkedAlternativesUpdated(scheduler);
                                Schedule(scheduler);
                                if (IsPlaced) {
                                    break;
                                }
                            }

                            // retry is reset so that the loop repeats only when a new alternative
                            // is actually tried.
                            retry = false;
                            Unplace();

                            // With two or more alternatives left, the current one is dropped and
                            // the preceders are reset on the next pass; otherwise the constraints
                            // are given up.
                            if (IsAlternativeResetRequired) {
                                ProceedToNextAlternative(scheduler);
                                retry = true;
                            }
                            else {
                                // This path ends the loop because retry stays false.
                                IgnoreBrokenConstraintsAndReschedule(scheduler, brokenConstraints);
                            }
                        } while (retry);
                    }
                }
                else {
                    // Backward mirror: succeeders are placed first, so only succeeding constraints
                    // are checked, and succeeders get their late finish moved earlier.
                    var brokenConstraints = SucceedingConstraints.Where(scn => scn.IsMaxDurationBroken()).ToList();
                    if (brokenConstraints.Any()) {
                        Unplace();
                        bool retry = false;
                        do {
                            if (brokenConstraints.ToLookup(con => con.SucceedingActivity).All(grp => RescheduleSucceeder(scheduler, grp, retry))) {
                                CheckLinkedAlternativesUpdated(scheduler);
                                Schedule(scheduler);
                                if (IsPlaced) {
                                    break;
                                }
                            }

                            retry = false;
                            Unplace();

                            if (IsAlternativeResetRequired) {
                                ProceedToNextAlternative(scheduler);
                                retry = true;
                            }
                            else {
                                IgnoreBrokenConstraintsAndReschedule(scheduler, brokenConstraints);
                            }
                        } while (retry);
                    }
                }
            }

            //スケジューリングはこのアクティビティを含めて、計画に登録が完了し、日時も確定しているので、
            //この段階で後続アクティビティを再計算する。
            reschedules.ForEach(ssa => ssa.Schedule(scheduler));

        }
        /// <summary>
        /// Gives up the maximum durations of the broken constraints. It unplaces every scheduled
        /// member of the same soft-logic group whose ScheduleOrder is lower than this one, and it
        /// resets the soft-logic members' alternatives and bounds. It then sets the constraints
        /// that lead into those members back to Normal, reschedules them in list order and finally
        /// schedules this activity again with fresh alternatives.
        /// </summary>
        private void IgnoreBrokenConstraintsAndReschedule(CaldavioScheduler scheduler ,List<ScheduledConstraint> brokenConstraints) {

            brokenConstraints.ForEach(scn => scn.SetMaxDurationInvalid());
            // BaseActivity must be a SoftLogicAnalyzedActivity, because its SoftLogicGroup
            // supplies the members.
            var affectedAnalyzedActivities = (BaseActivity as SoftLogicAnalyzedActivity).SoftLogicGroup.Members.Where(saa => saa.ScheduleOrder < BaseActivity.ScheduleOrder);
            // ToList fixes the set, so the Contains checks and the rescheduling loop below all
            // work on the same activities.
            var reschedules = scheduler.ScheduledActivities.Where(sca => affectedAnalyzedActivities.Contains(sca.BaseActivity)).ToList();
            foreach (var scheduledActivity in reschedules) {
                scheduledActivity.Unplace();
                if (scheduledActivity is SoftLogicScheduledActivity) {
                    (scheduledActivity as SoftLogicScheduledActivity).Alternatives = null;
                    (scheduledActivity as SoftLogicScheduledActivity).ClearSoftLogicEarlyStart(scheduler);
                    (scheduledActivity as SoftLogicScheduledActivity).ClearSoftLogicLateFinish(scheduler);
                }
            }

            // Forward scheduling resets the constraints whose succeeding activity is being
            // replanned; backward scheduling resets those whose preceding activity is.
            if (IsForward) {
                var updateTargets = scheduler.ScheduledConstraints.Where(con => reschedules.Contains(con.SucceedingActivity));
                foreach (var updateTarget in updateTargets) {
                    updateTarget.BaseConstraint.Status = ConstraintStatus.Normal;
                }
            }
            else {
                var updateTargets = scheduler.ScheduledConstraints.Where(con => reschedules.Contains(con.PrecedingActivity));
                foreach (var updateTarget in updateTargets) {
                    updateTarget.BaseConstraint.Status = ConstraintStatus.Normal;
                }
            }
            reschedules.ForEach(saa => saa.Schedule(scheduler));

            Alternatives = null;
            Schedule(scheduler);
        }

        /// <summary>
        /// Drops the cached alternatives as soon as any combination uses a resource listed as
        /// selectable for an alternative group that this activity's requirements belong to, so the
        /// next GetAlternatives call builds them again; the first match is enough.
        /// </summary>
        private void CheckLinkedAlternativesUpdated(CaldavioScheduler scheduler) {
            if (Alternatives != null) {
                if (BaseActivity.BaseActivity.Requirements != null && BaseActivity.BaseActivity.Requirements.Any()) {
                    foreach (var req in BaseActivity.BaseActivity.Requirements.Where(req => req.AlternativeGroup != null)) {
                        AlternativeGroupCriteria criteria;
                        if (scheduler.AlternativeGroupDictionary.TryGetValue(req.AlternativeGroup.Core, out criteria)) {
                            if (Alternatives.Any(sas => sas.Any(spa => spa.SkillRequirement.AlternativeGroup.Core == req.AlternativeGroup.Core && criteria.Selectables.Contains(spa.AlternativeResource.Resource)))) {
                                Alternatives = null;
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves one preceder closer to this activity and reports whether it could be placed; a
        /// Fixed preceder returns false at once, which makes the caller's All fail. The key is cast
        /// to SoftLogicScheduledActivity, so preceders reached here must be of that type.
        /// </summary>
        private bool ReschedulePreceder(CaldavioScheduler scheduler ,IGrouping<ScheduledActivity, ScheduledConstraint> brokenConstraints, bool clear) {
            if (brokenConstraints.Key.Fixed) {
                return false;
            }
            var reschedule = (SoftLogicScheduledActivity)brokenConstraints.Key;
            reschedule.Unplace();

            // The clear path removes the preceder's early-start bound, which also clears its
            // soft-logic successors, and first re-places its own preceders that have maximum
            // durations.
            if (clear) {
                reschedule.ClearSoftLogicEarlyStart(scheduler);
                reschedule.PrecedingConstraints
                    .Where(con => con.MaxDuration.HasValue)
                    .ToLookup(scn => scn.PrecedingActivity)
                    .ToList().ForEach(grp => ReschedulePreceder(scheduler, grp ,true));
            }
            else {
                // Secure mode only creeps the preceder's ScheduledStart forward by one TimeUnit;
                // for example, a start at index 8 with a unit of one index gives a bound of 9.
                if ((scheduler as CaldavioSoftLogicScheduler).Secure) {
                    reschedule.DelaySoftLogicEarlyStart(reschedule.ScheduledStart.Value.Add(scheduler.TimeUnit));
                }
                else {
                    // Each broken constraint gives the preceder's anchor as this activity's anchor
                    // minus MaxDuration. DelaySoftLogicEarlyStart keeps the latest bound, so the
                    // strictest constraint wins.
                    foreach (var con in brokenConstraints) {
                        con.Unplace();
                        switch (con.ConstraintType) {
                            case ConstraintType.FF:
                                // FF: the preceder's finish target is this finish minus
                                // MaxDuration, for example 20 − 4 = 16. GetStartDate turns that
                                // target into a start for the preceder.
                                var targetFromFinish = con.AddDate((DateTime)ScheduledFinish, -con.MaxDuration.Value);
                                if (targetFromFinish.HasValue) {

                                    var newStart = reschedule.GetStartDate(targetFromFinish.Value);

                                    // With StretchDelay, a start whose finish still falls before
                                    // the target is pushed one TimeUnit later.
                                    if (scheduler.StretchDelay && newStart.HasValue && reschedule.GetFinishDate(newStart.Value) < targetFromFinish) {
                                        newStart = newStart.Value.Add(scheduler.TimeUnit);
                                    }
                                    reschedule.DelaySoftLogicEarlyStart(newStart);
                                }
                                break;
                            case ConstraintType.FS:
                                // FS: the preceder's finish target comes from this activity's
                                // start.
                                var targetFromStart = con.AddDate((DateTime)ScheduledStart, -con.MaxDuration.Value);
                                if (targetFromStart.HasValue) {

                                    var newStart = reschedule.GetStartDate(targetFromStart.Value);

                                    if (scheduler.StretchDelay && newStart.HasValue && reschedule.GetFinishDate(newStart.Value) < targetFromStart) {
                                        newStart = newStart.Value.Add(scheduler.TimeUnit);
                                    }
                                    reschedule.DelaySoftLogicEarlyStart(newStart);
                                }
                                break;
                            case ConstraintType.SF:
                                // SF and SS constrain the preceder's start directly, so no
                                // conversion from a finish target is needed.
                                reschedule.DelaySoftLogicEarlyStart(con.AddDate((DateTime)ScheduledFinish, -con.MaxDuration.Value));
                                break;
                            case ConstraintType.SS:
                                reschedule.DelaySoftLogicEarlyStart(con.AddDate((DateTime)ScheduledStart, -con.MaxDuration.Value));
                                break;

                        }
                    }
                }
            }
            // The preceder is placed under its new bound, and the result feeds the caller's All.
            reschedule.Schedule(scheduler);
            return reschedule.IsPlaced;
        }
        /// <summary>
        /// Mirror of ReschedulePreceder for backward scheduling: a succeeder's late finish is
        /// pulled earlier to this activity's anchor plus MaxDuration.
        /// </summary>
        private bool RescheduleSucceeder(CaldavioScheduler scheduler ,IGrouping<ScheduledActivity, ScheduledConstraint> brokenConstraints ,bool clear) {
            if (brokenConstraints.Key.Fixed) {
                return false;
            }

            var reschedule = (SoftLogicScheduledActivity)brokenConstraints.Key;
            reschedule.Unplace();
            if (clear) {
                reschedule.ClearSoftLogicLateFinish(scheduler);
                reschedule.SucceedingConstraints
                    .Where(con => con.MaxDuration.HasValue)
                    .ToLookup(scn => scn.SucceedingActivity)
                    .ToList().ForEach(grp => RescheduleSucceeder(scheduler,grp,true));
            }
            else {
                if ((scheduler as CaldavioSoftLogicScheduler).Secure) {
                    // Secure mode moves the late finish one TimeUnit before the succeeder's
                    // ScheduledFinish.
                    reschedule.AdvanceSoftLogicLateFinish(reschedule.ScheduledFinish.Value.Add(-scheduler.TimeUnit));
                }
                else {

                    foreach (var con in brokenConstraints) {
                        con.Unplace();
                        switch (con.ConstraintType) {
                            case ConstraintType.FF:
                                reschedule.AdvanceSoftLogicLateFinish(con.AddDate((DateTime)ScheduledFinish, con.MaxDuration.Value));
                                break;
                            case ConstraintType.FS:
                                // FS: this finish plus MaxDuration is the succeeder's start
                                // target, for example 10 + 3 = 13. GetFinishDate turns it into a
                                // finish, and with StretchDelay that finish is pulled back one
                                // unit if its start would fall after the target.
                                var targetFromFinish = con.AddDate((DateTime)ScheduledFinish, con.MaxDuration.Value);
                                if (targetFromFinish.HasValue) {
                                    var newFinish = reschedule.GetFinishDate(targetFromFinish.Value);
                                    if (scheduler.StretchDelay && newFinish.HasValue && reschedule.GetStartDate(newFinish.Value) > targetFromFinish) {
                                        newFinish = newFinish.Value.Add(-scheduler.TimeUnit);
                                    }
                                    reschedule.AdvanceSoftLogicLateFinish(newFinish);
                                }
                                break;
                            case ConstraintType.SF:
                                reschedule.AdvanceSoftLogicLateFinish(con.AddDate((DateTime)ScheduledStart, con.MaxDuration.Value));
                                break;
                            case ConstraintType.SS:
                                // SS works the same way, using this activity's start as the
                                // anchor.
                                var targetFromStart = con.AddDate((DateTime)ScheduledStart, con.MaxDuration.Value);
                                if (targetFromStart.HasValue) {
                                    var newFinish = reschedule.GetFinishDate(targetFromStart.Value);
                                    if (scheduler.StretchDelay && newFinish.HasValue && reschedule.GetStartDate(newFinish.Value) > targetFromStart) {
                                        newFinish = newFinish.Value.Add(-scheduler.TimeUnit);
                                    }
                                    reschedule.AdvanceSoftLogicLateFinish(newFinish);
                                }
                                break;

                        }
                    }
                }
            }
            reschedule.Schedule(scheduler);
            return reschedule.IsPlaced;

        }
        /// <summary>
        /// このアクティビティから開始するチェーン上に登録されているアクティビティの登録を消す
        /// </summary>
        /// <param name="scheduler"></param>
        /// <returns></returns>
        private List<SoftLogicScheduledActivity> UnplaceFollowers(CaldavioScheduler scheduler) {
            // Activities are added parent first, followed by their own followers, so rescheduling
            // in list order moves downstream. Activities already Unplaced are skipped, which stops
            // repeats where chains join and cuts the recursion.
            var result = new List<SoftLogicScheduledActivity>();
            if (IsForward) {
                foreach (var succeedingConstraint in SucceedingConstraints) {
                    succeedingConstraint.Unplace();
                }
                foreach (var succeedinhActivity in SucceedingConstraints.ToLookup(scn => scn.SucceedingActivity).Where(grp => grp.Key is SoftLogicScheduledActivity)) {
                    var slsa = (SoftLogicScheduledActivity)succeedinhActivity.Key;
                    if (slsa.Status != ScheduleStatus.Unplaced) {
                        slsa.Unplace();
                        result.Add(slsa);
                        result.AddRange(slsa.UnplaceFollowers(scheduler));
                    }
                }
            }
            else {
                foreach (var precedingConstraint in PrecedingConstraints) {
                    precedingConstraint.Unplace();
                }
                foreach (var precedingActivity in PrecedingConstraints.ToLookup(scn => scn.PrecedingActivity).Where(grp => grp.Key is SoftLogicScheduledActivity)) {
                    var slsa = (SoftLogicScheduledActivity)precedingActivity.Key;
                    if (slsa.Status != ScheduleStatus.Unplaced) {
                        slsa.Unplace();
                        result.Add(slsa);
                        result.AddRange(slsa.UnplaceFollowers(scheduler));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The bound only ever moves later; a new value that is not later is ignored, except when
        /// no bound is set yet.
        /// </summary>
        private void DelaySoftLogicEarlyStart(DateTime? earlyStart) {
            if (!SoftLogicEarlyStart.HasValue || SoftLogicEarlyStart < earlyStart) {
                SoftLogicEarlyStart = earlyStart;
            }
        }
        /// <summary>
        /// Clearing cascades to every soft-logic successor, because their bounds were derived from
        /// this activity's position; UpdateEarliestIndex refreshes the scheduler's index after the
        /// change.
        /// </summary>
        private void ClearSoftLogicEarlyStart(CaldavioScheduler scheduler) {
            SoftLogicEarlyStart = null;
            UpdateEarliestIndex(scheduler);
            foreach (var postcon in SucceedingConstraints.Where(con => con.SucceedingActivity is SoftLogicScheduledActivity).Select(con => con.SucceedingActivity)) {
                ((SoftLogicScheduledActivity)postcon).ClearSoftLogicEarlyStart(scheduler);
            }
        }
        /// <summary>
        /// The bound only ever moves earlier; a new value that is not earlier is ignored unless no
        /// bound is set yet.
        /// </summary>
        private void AdvanceSoftLogicLateFinish(DateTime? lateFinish) {
            if (!SoftLogicLateFinish.HasValue || SoftLogicLateFinish > lateFinish) {
                SoftLogicLateFinish = lateFinish;
            }
        }
        private void ClearSoftLogicLateFinish(CaldavioScheduler scheduler) {
            SoftLogicLateFinish = null;
            UpdateLatestIndex(scheduler);
            foreach (var precon in PrecedingConstraints.Where(con => con.PrecedingActivity is SoftLogicScheduledActivity).Select(con => con.PrecedingActivity)) {
                ((SoftLogicScheduledActivity)precon).ClearSoftLogicLateFinish(scheduler);
            }
        }

        /// <summary>
        /// The soft-logic bound is cleared so the next combination searches the full window, and
        /// then the current combination is dropped; the caller checks IsAlternativeResetRequired
        /// first, so Alternatives is non-null here.
        /// </summary>
        protected override void ProceedToNextAlternative(CaldavioScheduler scheduler) {
            if (AlternativePattern == AlternativePattern.DelayAlternative) {
                if (IsForward) {
                    ClearSoftLogicEarlyStart(scheduler);
                }
                else {
                    ClearSoftLogicLateFinish(scheduler);
                }

                Alternatives = Alternatives.Skip(1);
            }
        }

        /// <summary>
        /// Returns the cached sequence, building it only when it is null, so skipped alternatives
        /// stay skipped across retries.
        /// </summary>
        protected override IEnumerable<IEnumerable<SpreadAlternative>> GetAlternatives(CaldavioScheduler scheduler) {
            if (Alternatives == null) {
                Alternatives = base.GetAlternatives(scheduler);
            }
            return Alternatives;
        }

        /// <summary>
        /// Forward scheduling uses the later of the base index and the converted
        /// SoftLogicEarlyStart, for example 10 and 14 give 14; a null base result stays null.
        /// </summary>
        internal override int? GetEarliestStart(CaldavioScheduler scheduler) {
            var result = base.GetEarliestStart(scheduler);
            if (IsForward) {
                if (SoftLogicEarlyStart.HasValue) {
                    var newEarlyStart = scheduler.TimeRange.ConvDate2Index(SoftLogicEarlyStart.Value);
                    if(newEarlyStart > result && result != null) {
                        result = newEarlyStart;
                    }
                }
            }
            return result;

        }
        /// <summary>
        /// Backward scheduling uses the earlier of the base index and the converted
        /// SoftLogicLateFinish, for example 40 and 35 give 35; a null base result stays null.
        /// </summary>
        internal override int? GetLatestFinish(CaldavioScheduler scheduler) {
            var result = base.GetLatestFinish(scheduler);
            if (!IsForward) {
                if (SoftLogicLateFinish.HasValue) {
                    var newLateFinish = scheduler.TimeRange.ConvDate2Index(SoftLogicLateFinish.Value);
                    if (newLateFinish < result && result != null) {
                        result = newLateFinish;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A fresh list for each placement keeps consumptions from an earlier attempt out of this
        /// one.
        /// </summary>
        internal override bool Place(int at) {
            Consumptions = new List<Consumption>();
            return base.Place(at);
        }
    }
}
