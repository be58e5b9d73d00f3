/*
 * Places one analyzed activity on the scheduler's indexed time range. Schedule first narrows a
 * window of unit indexes from the activity's dates and its constraints, placing unplaced
 * constraints on the way. It then runs one strategy: a plain search, a work-contents search whose
 * length grows until a quantity is consumed, or a search over skill alternatives that swaps skills
 * for concrete resources. These strategies overwrite shared state, chiefly Requirements,
 * ScheduledDuration, DuIndex and Consumptions, so each rebuilds what it needs before searching.
 * Splittable activities record worked offsets while being placed, and AdjustSplit then cuts each
 * requirement into contiguous pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    /// <summary>
    /// Adds an activity's own data to Scheduled. Most read-only properties forward to the analyzed
    /// activity (BaseActivity) or to the activity under it (BaseActivity.BaseActivity). The private
    /// members hold the per-run search window and the split counters.
    /// </summary>
    internal class ScheduledActivity : Scheduled
    {
        /// <summary>
        /// Relative tolerance for leftover work contents. A loop treats the quantity as covered
        /// once remaining is at most Qty times this value, so with Qty 500 it stops when 0.0005 or
        /// less is left, and decimal residue does not keep it running.
        /// </summary>
        private const decimal WCSResourceTorelance = 0.000001m;

        /// <summary>
        /// Constraints to predecessors and successors. GetEarliestStart and GetLatestFinish read
        /// them, place any that are still unplaced once the other activity is placed, and use their
        /// placed dates to clamp the window.
        /// </summary>
        internal ICollection<ScheduledConstraint> PrecedingConstraints = new List<ScheduledConstraint>();
        internal ICollection<ScheduledConstraint> SucceedingConstraints = new List<ScheduledConstraint>();

        /// <summary>
        /// Starts unplaced with the base activity's full duration. The given requirements stand
        /// until Schedule replaces them with a fresh list.
        /// </summary>
        internal ScheduledActivity(AnalyzedActivity baseActivity, ICollection<Requirement> requirements, TimeRange timeRange)
        {
            BaseActivity = baseActivity;
            ScheduledDuration = BaseActivity.BaseActivity.Duration;
            Requirements = requirements;
            this.TimeRange = timeRange;
            Status = ScheduleStatus.Unplaced;
        }

        internal AnalyzedActivity BaseActivity { get; private set; }

        internal TimeSpan ScheduledDuration { get; private set; }

        /// <summary>
        /// Dates derived from EarliestIndex and LatestIndex by the Update methods. They stay null
        /// when the window could not be computed.
        /// </summary>
        internal DateTime? ScheduledEarlyStart { get; private set; }

        internal DateTime? ScheduledLateFinish { get; private set; }

        internal override TimeSpan Duration
        {
            get { return ScheduledDuration; }
        }

        internal override OverloadPlacement OverloadPlacement
        {
            get { return BaseActivity.BaseActivity.OverloadPlacement; }
        }

        internal override Direction Direction
        {
            get { return BaseActivity.AnalyzedDirection; }
        }

        internal override bool Fixed
        {
            get { return BaseActivity.Fixed; }
        }

        /// <summary>
        /// Reads the current Requirements, which Schedule and the strategies replace, so the answer
        /// can change during a run. Calendar requirements never make the activity splittable,
        /// whatever their breakability.
        /// </summary>
        internal override bool IsSplittable
        {
            get
            {
                return Requirements.Any(req => req.Resource.ResType != ResourceType.Calendar && req.Breakability == Breakability.Breakable);
            }
        }

        internal override AlternativePattern AlternativePattern
        {
            get { return BaseActivity.BaseActivity.AlternativePattern; }
        }

        internal LimitType LimitType
        {
            get { return BaseActivity.BaseActivity.LimitType; }
        }

        internal IEnumerable<Requirement> CalendarRequirements
        {
            get { return BaseActivity.CalendarRequirements; }
        }

        /// <summary>
        /// Search window in time-unit indexes. EarliestIndex is the first allowed start, and
        /// UpdateLatestIndex treats LatestIndex as one past the last allowed unit.
        /// MutipleSkillsSchedule tightens one of them before a retry.
        /// </summary>
        private int? EarliestIndex { get; set; }

        private int? LatestIndex { get; set; }

        /// <summary>
        /// Gap limit in time units, or int.MaxValue when the base activity sets no maximum
        /// interval, so the gap counter never runs out. One minute is added before the conversion
        /// and one unit is taken away after it. Reading this property also writes Interval, so each
        /// read resets the gap counter that CheckSplitBreak decrements.
        /// </summary>
        private int MaximumInterval
        {
            get
            {
                int interval = BaseActivity.BaseActivity.MaximumInterval.HasValue
                    ? this.TimeRange.TimeSpan2TimeUnits(BaseActivity.BaseActivity.MaximumInterval.Value.Add(new TimeSpan(0, 1, 0))) - 1
                    : int.MaxValue;
                Interval = interval;
                return interval;
            }
        }

        /// <summary>
        /// Shortest piece length in time units, or 1 when ShortestSplits is unset. Like
        /// MaximumInterval, reading it also resets WorkedLength.
        /// </summary>
        private int MinimumWorkLength
        {
            get
            {
                int length = BaseActivity.BaseActivity.ShortestSplits.HasValue
                    ? this.TimeRange.TimeSpan2TimeUnits(BaseActivity.BaseActivity.ShortestSplits.Value)
                    : 1;
                WorkedLength = length;
                return length;
            }
        }

        /// <summary>
        /// Split counters. Splits counts down from MaximumSplits, Interval counts the gap left
        /// before the next work, WorkedLength counts units a piece still needs, and LastWorked says
        /// whether the previous unit was worked. They are written by InitializeSplitLimits,
        /// CheckSplitBreak, SplitWork and the two getters above.
        /// </summary>
        private int Splits { get; set; }

        private int Interval { get; set; }

        private int WorkedLength { get; set; }

        private bool LastWorked { get; set; }

        /// <summary>
        /// The &amp;&amp; short-circuits, so the latest finish is computed only when an earliest
        /// start exists. Either index being null, including a constraint that could not be placed,
        /// ends in PlaceFail. Requirements starts empty because each strategy fills it itself. A
        /// work-contents requirement takes precedence over skills unless a compulsory start is set.
        /// ClearWorkArea runs after every branch that returns normally.
        /// </summary>
        internal virtual void Schedule(CaldavioScheduler scheduler)
        {
            if (UpdateEarliestIndex(scheduler) && UpdateLatestIndex(scheduler))
            {
                Requirements = new List<Requirement>();
                if (BaseActivity.BaseActivity.Requirements == null)
                {
                    SimpleSchedule();
                }
                else if (BaseActivity.BaseActivity.Requirements.Any(req => req.Resource.ResType == ResourceType.WorkContents)
                    && !BaseActivity.BaseActivity.CompulsoryStart.HasValue)
                {
                    WorkContentsSchedule(scheduler);
                }
                else if (BaseActivity.BaseActivity.Requirements.Any(req => req.Resource.IsSkills))
                {
                    SkillsSchedule(scheduler);
                }
                else
                {
                    SimpleSchedule();
                }
            }
            else
            {
                PlaceFail();
            }
            ClearWorkArea();
        }

        /// <summary>
        /// Stores the earliest start index and its date. A null index from GetEarliestStart makes
        /// Schedule fail the placement.
        /// </summary>
        protected bool UpdateEarliestIndex(CaldavioScheduler scheduler)
        {
            EarliestIndex = GetEarliestStart(scheduler);
            if (EarliestIndex.HasValue)
            {
                ScheduledEarlyStart = scheduler.TimeRange.ConvIndex2Date(EarliestIndex.Value, StartEnd.Start);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The index is exclusive: LatestIndex - 1 is converted with the End anchor, so a
        /// LatestIndex of 10 gives the end of unit 9 as ScheduledLateFinish.
        /// </summary>
        protected bool UpdateLatestIndex(CaldavioScheduler scheduler)
        {
            LatestIndex = GetLatestFinish(scheduler);
            if (LatestIndex.HasValue)
            {
                ScheduledLateFinish = scheduler.TimeRange.ConvIndex2Date(LatestIndex.Value - 1, StartEnd.End);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Places an activity whose length follows from how fast a work-contents quantity can be
        /// consumed. Schedule dispatches here only when such a requirement exists, so First cannot
        /// fail. More than one work-contents requirement, any skill requirement, any other
        /// Total-profile requirement, or any breakable non-calendar requirement throws before
        /// anything is placed.
        /// </summary>
        private void WorkContentsSchedule(CaldavioScheduler scheduler)
        {
            IEnumerable<Requirement> workContentsRequirements = BaseActivity.BaseActivity.Requirements.Where(requirment => requirment.Resource.ResType == ResourceType.WorkContents);
            if (workContentsRequirements.Count() > 1)
            {
                throw new Exceptions.MultipleWorkContentsRequirementsException(BaseActivity.BaseActivity);
            }
            Requirement workContentsRequirement = workContentsRequirements.First();
            if (BaseActivity.BaseActivity.Requirements.Any(requirement => requirement.Resource.IsSkills))
            {
                throw new Exceptions.SkillAndWorkContentsRequirementsException(BaseActivity.BaseActivity);
            }
            if (BaseActivity.BaseActivity.Requirements.Where(req => req.Resource.ResType != ResourceType.WorkContents && req.ProType == RequirementProfile.Total).Any())
            {
                throw new Exceptions.WorkContentsAndTotalRequirementException(BaseActivity.BaseActivity);
            }
            if (BaseActivity.BaseActivity.Requirements.Any(req => req.Resource.ResType != ResourceType.Calendar && req.Breakability == Breakability.Breakable))
            {
                throw new Exceptions.WorkContentsAndSplitException(BaseActivity.BaseActivity);
            }
            // Copies every requirement except the work-contents one, which each branch below adds
            // or consumes in its own way.
            foreach (Requirement requirement in BaseActivity.BaseActivity.Requirements.Where(requirement => requirement != workContentsRequirement))
            {
                Requirements.Add(new Requirement(requirement));
            }

            // A fixed activity is not searched. It keeps its full base duration, the work-contents
            // requirement is copied with that duration, and the activity is placed at the window
            // edge in its analyzed direction: the latest index unless the direction is Forward.
            if (Fixed)
            {
                int index = BaseActivity.AnalyzedDirection != Direction.Forward ? LatestIndex.Value : EarliestIndex.Value;
                ScheduledDuration = BaseActivity.BaseActivity.Duration;
                Requirements.Add(new Requirement(workContentsRequirement, ScheduledDuration));
                Place(index);
                return;
            }

            // The search runs in the strict resource-limited mode whatever the activity's own
            // limit type is. A time-limited activity rejects a result whose tail passes
            // LatestIndex. RectangleOnly results already carry the requirements that
            // IsPlaceableRectangle built, so they are placed as found. Other profiles go through
            // WCSPlace, which sets the actual dates and returns the consumed length as the new
            // duration.
            Placement placement = WCSSearch(workContentsRequirement, EarliestIndex.Value, LatestIndex.Value, LimitType.ResourceLimitedLogicStrict);
            if (placement != null && placement.Placed
                && !(this.LimitType == LimitType.TimeLimited && placement.Tail > LatestIndex.Value))
            {
                if (workContentsRequirement.ProfileLimit == ProfileLimit.RectangleOnly)
                {
                    Place(placement);
                    return;
                }
                ScheduledDuration = WCSPlace(workContentsRequirement, placement.Head);
                return;
            }
            // If the search finds nothing, a time-limited activity falls back to SimpleSchedule
            // with the original requirements and full duration. For other limit types no placement
            // is attempted here.
            if (this.LimitType == LimitType.TimeLimited)
            {
                Requirements.Clear();
                SimpleSchedule();
            }
        }

        /// <summary>
        /// For a fixed activity the base activity's AlternativePattern is overwritten with
        /// Alternative, so the loop below accepts only placements on the window edge. A single
        /// skill requirement is searched over every combination at once, while several are decided
        /// one at a time.
        /// </summary>
        private void SkillsSchedule(CaldavioScheduler scheduler)
        {
            if (Fixed)
            {
                BaseActivity.BaseActivity.AlternativePattern = AlternativePattern.Alternative;
            }
            if (BaseActivity.BaseActivity.Requirements.Where(req => req.Resource.IsSkills).Count() == 1)
            {
                IEnumerable<IEnumerable<SpreadAlternative>> alternatives = GetAlternatives(scheduler);
                SkillsSchedule(scheduler, alternatives);
                return;
            }
            MutipleSkillsSchedule(scheduler);
        }

        /// <summary>
        /// Tries each combination of concrete alternatives in order. A candidate counts only when
        /// the pattern is not Alternative or the placement sits on the window edge in the analyzed
        /// direction. Without AlternativeDelay, the first resource-feasible combination is placed
        /// at once. With AlternativeDelay every combination is tried, and the one that finishes
        /// first (forward) or last (backward) wins. ProceedToNextAlternative runs after every
        /// combination, whether it was accepted or not.
        /// </summary>
        private void SkillsSchedule(CaldavioScheduler scheduler, IEnumerable<IEnumerable<SpreadAlternative>> alternatives)
        {
            Placement bestPlacement = null;
            IEnumerable<SpreadAlternative> bestAlternative = null;
            decimal bestCost = decimal.MaxValue;
            foreach (IEnumerable<SpreadAlternative> alternative in alternatives)
            {
                SetAlternativeRequirements(scheduler.TimeRange, alternative);
                Placement placement = Search(EarliestIndex.Value, LatestIndex.Value, this.LimitType, true);
                if (placement != null
                    && (BaseActivity.BaseActivity.AlternativePattern != AlternativePattern.Alternative
                        || (BaseActivity.AnalyzedDirection == Direction.Forward && placement.Head == EarliestIndex.Value)
                        || (BaseActivity.AnalyzedDirection == Direction.Backward && placement.Head == LatestIndex.Value)))
                {
                    if (placement.Placed)
                    {
                        if (BaseActivity.BaseActivity.AlternativePattern == AlternativePattern.AlternativeDelay)
                        {
                            // A bestCost of zero marks a feasible best. A feasible placement
                            // replaces any infeasible one (cost above zero); otherwise it must
                            // finish earlier going forward or later going backward. For example,
                            // forward tails of 14 and then 12 keep the second.
                            if (bestPlacement == null || bestCost > decimal.Zero
                                || (BaseActivity.AnalyzedDirection == Direction.Forward && placement.Tail < bestPlacement.Tail)
                                || (BaseActivity.AnalyzedDirection == Direction.Backward && placement.Tail > bestPlacement.Tail))
                            {
                                bestPlacement = placement;
                                bestAlternative = alternative;
                                bestCost = decimal.Zero;
                            }
                        }
                        else
                        {
                            Place(placement);
                            SaveByAlternativeGroup(scheduler, alternative);
                            return;
                        }
                    }
                    else if (MinimumCost < bestCost)
                    {
                        bestPlacement = placement;
                        bestAlternative = alternative;
                        bestCost = MinimumCost;
                    }
                }
                ProceedToNextAlternative(scheduler);
            }

            // SetAlternativeRequirements is called again because the loop left the last
            // combination's requirements and duration in place. Only the Alternative and
            // AlternativeDelay patterns use the kept best placement.
            if (bestPlacement != null
                && (this.AlternativePattern == AlternativePattern.AlternativeDelay || this.AlternativePattern == AlternativePattern.Alternative))
            {
                SetAlternativeRequirements(scheduler.TimeRange, bestAlternative);
                Place(bestPlacement);
                SaveByAlternativeGroup(scheduler, bestAlternative);
                return;
            }

            // A time-limited activity is still placed with the first combination. Under
            // OverloadInitial it goes on the window edge; otherwise a second Search is run. If
            // that Search finds nothing, the activity stays unplaced, but the group criteria are
            // saved in either case.
            if (this.LimitType == LimitType.TimeLimited && alternatives.Any())
            {
                SetAlternativeRequirements(scheduler.TimeRange, alternatives.First());
                if (this.OverloadPlacement == OverloadPlacement.OverloadInitial)
                {
                    if (IsForward)
                    {
                        Place(EarliestIndex.Value);
                    }
                    else
                    {
                        Place(LatestIndex.Value);
                    }
                }
                else
                {
                    Placement placement = Search(EarliestIndex.Value, LatestIndex.Value, this.LimitType, false);
                    if (placement != null && placement.Placed)
                    {
                        Place(placement);
                    }
                }
                SaveByAlternativeGroup(scheduler, alternatives.First());
                return;
            }

            // A fixed activity falls back to the first combination on the window edge, spanning
            // DuIndex units forward from EarliestIndex or back from LatestIndex.
            if (Fixed)
            {
                SetAlternativeRequirements(scheduler.TimeRange, alternatives.First());
                Place(new Placement(true, IsForward ? EarliestIndex.Value : LatestIndex.Value, IsForward ? EarliestIndex.Value + DuIndex : LatestIndex.Value - DuIndex, null));
                return;
            }

            // On failure the duration and requirements revert to the base activity's, each
            // requirement copied for the full duration, so the failed activity does not keep the
            // last combination's resources.
            PlaceFail();
            ScheduledDuration = BaseActivity.BaseActivity.Duration;
            Requirements = BaseActivity.BaseActivity.Requirements.Select(req => new Requirement(req, Duration)).ToList();
        }

        /// <summary>
        /// Decides several skill requirements one at a time. They are ordered by their largest
        /// alternative DurationRatio, so the skill that can stretch the activity most is decided
        /// first. Each round searches one skill's candidates together with the alternatives already
        /// decided, then reads the chosen resources back from Requirements. RecordConsumptions
        /// stays on during the rounds, so SaveByAlternativeGroup updates no group criteria until
        /// the end, except in a SoftLogicScheduledActivity.
        /// </summary>
        private void MutipleSkillsSchedule(CaldavioScheduler scheduler)
        {
            RecordConsumptions = true;
            Consumptions = new List<Consumption>();
            List<SpreadAlternative> decidedAlternatives = new List<SpreadAlternative>();
            bool retry;
            do
            {
                decidedAlternatives.Clear();
                DateTime firstStart = DateTime.MinValue;
                DateTime firstFinish = DateTime.MinValue;
                retry = false;
                IOrderedEnumerable<Requirement> skillRequirements = BaseActivity.BaseActivity.Requirements
                    .Where(req => req.Resource.IsSkills)
                    .OrderByDescending(req => scheduler.SkillDictionary[req.Resource].Alternatives.Max(alt => alt.DurationRatio));
                Requirement lastRequirement = skillRequirements.Last();
                foreach (Requirement skillRequirement in skillRequirements)
                {
                    Skill skill = scheduler.SkillDictionary[skillRequirement.Resource];
                    AlternativeGroupCriteria criteria = null;
                    // Candidates are narrowed by the requirement's alternative group only when
                    // criteria for its core are already registered. Otherwise every alternative of
                    // the skill is tried.
                    if (skillRequirement.AlternativeGroup != null)
                    {
                        scheduler.AlternativeGroupDictionary.TryGetValue(skillRequirement.AlternativeGroup.Core, out criteria);
                    }
                    IEnumerable<AlternativeResource> candidates;
                    if (criteria != null)
                    {
                        candidates = skillRequirement.AlternativeGroup.ApplyCriteria(skill.Alternatives, skillRequirement.AlternativeGroup.Type, scheduler.AlternativeGroupDictionary);
                    }
                    else
                    {
                        candidates = skill.Alternatives;
                    }
                    // Each candidate gets its own copy of the decided list, so combinations never
                    // share a list. Select is deferred, so the copies are taken when
                    // SkillsSchedule enumerates them, at which point decidedAlternatives holds the
                    // earlier rounds' choices.
                    IEnumerable<IEnumerable<SpreadAlternative>> alternatives = candidates.Select(alt =>
                    {
                        List<SpreadAlternative> combination = decidedAlternatives.ToList();
                        combination.Add(new SpreadAlternative(alt, skillRequirement));
                        return combination.AsEnumerable();
                    });
                    if (skillRequirement.Resource.ResType == ResourceType.EqualizedSkill)
                    {
                        alternatives = SpreadAlternative.GetEqualizingOrderedAlternatives(scheduler, alternatives);
                    }
                    SkillsSchedule(scheduler, alternatives);

                    // A failed round fails the whole activity and restores the base duration and
                    // requirements before leaving recording mode.
                    if (!ScheduledStart.HasValue)
                    {
                        PlaceFail();
                        ScheduledDuration = BaseActivity.BaseActivity.Duration;
                        Requirements = BaseActivity.BaseActivity.Requirements.Select(req => new Requirement(req, Duration)).ToList();
                        RecordConsumptions = false;
                        Consumptions = null;
                        return;
                    }

                    // The first round's dates become the reference. Going forward, firstStart is
                    // the start and firstFinish the finish. Going backward the two are swapped, so
                    // firstStart is always the anchored edge.
                    if (firstStart == DateTime.MinValue)
                    {
                        firstStart = IsForward ? ScheduledStart.Value : ScheduledFinish.Value;
                        firstFinish = IsForward ? ScheduledFinish.Value : ScheduledStart.Value;
                    }
                    else if ((IsForward && firstStart < ScheduledStart) || (!IsForward && firstStart > ScheduledFinish))
                    {
                        if (IsForward)
                        {
                            EarliestIndex = scheduler.TimeRange.ConvDate2Index(firstStart) + 1;
                        }
                        else
                        {
                            LatestIndex = scheduler.TimeRange.ConvDate2Index(firstStart) - 1;
                        }
                        retry = true;
                        Unplace();
                        break;
                    }
                    else if ((IsForward && firstFinish < ScheduledFinish) || (!IsForward && firstFinish > ScheduledStart))
                    {
                        Unplace();
                        SkillsSchedule(scheduler, GetAlternatives(scheduler));
                        break;
                    }

                    // The decided list is rebuilt from the placed requirements. An unsplit
                    // activity has concrete requirements whose OriginalRequirement is the skill
                    // requirement. A split activity has pieces from AdjustSplit one level deeper,
                    // so the pieces are grouped by their parent and each parent yields one entry.
                    // The alternative itself is looked up by resource in the skill's list.
                    decidedAlternatives.Clear();
                    if (BaseActivity.BaseActivity.MaximumSplits == 1)
                    {
                        foreach (Requirement requirement in Requirements.Where(req => !req.Resource.IsSkills && req.OriginalRequirement != null && req.OriginalRequirement.Resource.IsSkills))
                        {
                            Skill originalSkill = scheduler.SkillDictionary[requirement.OriginalRequirement.Resource];
                            decidedAlternatives.Add(new SpreadAlternative(originalSkill.Alternatives.First(alt => alt.Resource == requirement.Resource), requirement.OriginalRequirement));
                        }
                    }
                    else
                    {
                        ILookup<Requirement, Requirement> groups = Requirements
                            .Where(req => !req.Resource.IsSkills && req.OriginalRequirement?.OriginalRequirement != null && req.OriginalRequirement.OriginalRequirement.Resource.IsSkills)
                            .ToLookup(req => req.OriginalRequirement);
                        foreach (IGrouping<Requirement, Requirement> group in groups)
                        {
                            Skill originalSkill = scheduler.SkillDictionary[group.Key.OriginalRequirement.Resource];
                            decidedAlternatives.Add(new SpreadAlternative(originalSkill.Alternatives.First(alt => alt.Resource == group.Key.Resource), group.Key.OriginalRequirement));
                        }
                    }
                    // Every round except the last is unplaced again, so only the final combined
                    // placement remains.
                    if (skillRequirement != lastRequirement)
                    {
                        Unplace();
                    }
                }
            }
            while (retry);
            // Recording is switched off before saving, so the decided alternatives do update group
            // criteria. After the far-edge branch breaks out, the list still holds the choices
            // made before that round.
            RecordConsumptions = false;
            Consumptions = null;
            SaveByAlternativeGroup(scheduler, decidedAlternatives);
        }

        /// <summary>
        /// Hook called after each combination in SkillsSchedule. It does nothing here.
        /// </summary>
        protected virtual void ProceedToNextAlternative(CaldavioScheduler scheduler)
        {
        }

        /// <summary>
        /// Builds every combination of concrete alternatives, one per skill requirement. A skill
        /// requirement with no entry in SkillDictionary throws, naming the first missing one. The
        /// last CartesianProduct argument is true only for the Delay pattern. When any skill is
        /// equalized, the result is reordered.
        /// </summary>
        protected virtual IEnumerable<IEnumerable<SpreadAlternative>> GetAlternatives(CaldavioScheduler scheduler)
        {
            IEnumerable<Requirement> skillRequirements = BaseActivity.BaseActivity.Requirements.Where(req => req.Resource.IsSkills);
            if (skillRequirements.Any(sr => !scheduler.SkillDictionary.ContainsKey(sr.Resource)))
            {
                throw new Exceptions.SkillMasterNotFoundException(BaseActivity.BaseActivity, skillRequirements.First(sr => !scheduler.SkillDictionary.ContainsKey(sr.Resource)));
            }
            IEnumerable<IEnumerable<SpreadAlternative>> alternatives = SpreadAlternative.CartesianProduct(skillRequirements, scheduler.SkillDictionary, scheduler.AlternativeGroupDictionary, this.AlternativePattern == AlternativePattern.Delay);
            if (skillRequirements.Any(req => req.Resource.ResType == ResourceType.EqualizedSkill))
            {
                alternatives = SpreadAlternative.GetEqualizingOrderedAlternatives(scheduler, alternatives);
            }
            return alternatives;
        }

        /// <summary>
        /// Writes the chosen resource of each alternative that has an alternative group into that
        /// group's criteria. This is skipped while consumptions are being recorded, unless this is
        /// a SoftLogicScheduledActivity.
        /// </summary>
        private void SaveByAlternativeGroup(CaldavioScheduler scheduler, IEnumerable<SpreadAlternative> alternatives)
        {
            if (!RecordConsumptions || this is SoftLogicScheduledActivity)
            {
                foreach (SpreadAlternative alternative in alternatives.Where(alt => alt.SkillRequirement.AlternativeGroup != null))
                {
                    alternative.SkillRequirement.AlternativeGroup.UpdateCriteria(scheduler.AlternativeGroupDictionary, alternative.AlternativeResource.Resource);
                }
            }
        }

        /// <summary>
        /// Rebuilds Requirements for one combination; an empty combination makes Max throw. The
        /// slowest alternative sets the duration: with ratios 1.0 and 1.5, the base duration goes
        /// to GetDuration with 1.5. Non-skill requirements are copied for the new duration. Each
        /// alternative adds a requirement on its concrete resource with quantity Qty times QtyRatio
        /// (2 times 0.5 gives 1), its own Dur scaled by the same ratio or else the whole duration,
        /// and the skill requirement as its origin.
        /// </summary>
        private void SetAlternativeRequirements(TimeRange timeRange, IEnumerable<SpreadAlternative> alternatives)
        {
            decimal durationRatio = alternatives.Max(x => x.AlternativeResource.DurationRatio);
            ScheduledDuration = timeRange.GetDuration(BaseActivity.BaseActivity.Duration, durationRatio);
            Requirements.Clear();
            foreach (Requirement requirement in BaseActivity.BaseActivity.Requirements.Where(req => !req.Resource.IsSkills))
            {
                Requirements.Add(new Requirement(requirement, ScheduledDuration));
            }
            foreach (SpreadAlternative alternative in alternatives)
            {
                Requirement skillRequirement = alternative.SkillRequirement;
                Requirements.Add(new Requirement(
                    alternative.AlternativeResource.Resource,
                    skillRequirement.ProType,
                    skillRequirement.Breakability,
                    skillRequirement.Qty * alternative.AlternativeResource.QtyRatio,
                    skillRequirement.Leadr,
                    skillRequirement.Dur.HasValue ? timeRange.GetDuration(skillRequirement.Dur.Value, durationRatio) : ScheduledDuration,
                    skillRequirement));
            }
        }

        /// <summary>
        /// Copies each base requirement with the part of the activity's duration left after its
        /// lead: a duration of 8h and a lead of 3h give 5h. A requirement with no duration of its
        /// own whose lead reaches the end (a lead of 8h here) is dropped. One search then covers
        /// the whole window, and finding nothing ends in PlaceFail.
        /// </summary>
        private void SimpleSchedule()
        {
            if (BaseActivity.BaseActivity.Requirements != null)
            {
                foreach (Requirement requirement in BaseActivity.BaseActivity.Requirements)
                {
                    TimeSpan duration = BaseActivity.BaseActivity.Duration.Subtract(requirement.Leadr);
                    if (requirement.Dur.HasValue || duration > TimeSpan.Zero)
                    {
                        Requirements.Add(new Requirement(requirement, duration));
                    }
                }
            }
            ScheduledDuration = BaseActivity.BaseActivity.Duration;
            Placement placement = Search(EarliestIndex.Value, LatestIndex.Value, this.LimitType, false);
            if (placement != null && placement.Placed)
            {
                Place(placement);
                return;
            }
            PlaceFail();
        }

        /// <summary>
        /// Walks back from an exclusive finish index over the activity's work units, checking only
        /// calendar requirements that have no duration of its own. A unit that some calendar cannot
        /// work is skipped by moving breakOffset one further back. The start is therefore finish
        /// minus work units minus skipped units: a finish of 10, three units and one skipped unit
        /// give 6. Running before index 0 returns -1.
        /// </summary>
        protected int GetStart(int finish)
        {
            IEnumerable<Requirement> calendarRequirements = BaseActivity.CalendarRequirements.Where(req => !req.Dur.HasValue);
            int duIndex = this.TimeRange.TimeSpan2TimeUnits(Duration);
            int breakOffset = 0;
            int offset = duIndex;
            while (offset > 0)
            {
                if (calendarRequirements.Any(req => !req.IsWorkabilityAdequate(finish - duIndex, offset - 1, breakOffset, Duration)))
                {
                    breakOffset--;
                    if (finish - duIndex + offset + breakOffset - 1 < 0)
                    {
                        return -1;
                    }
                }
                else
                {
                    offset--;
                }
            }
            return finish - duIndex + breakOffset;
        }

        /// <summary>
        /// Without a time range the calendars are ignored and the duration is subtracted directly.
        /// Otherwise the index round trip applies GetStart's calendar skipping.
        /// </summary>
        internal DateTime? GetStartDate(DateTime finish)
        {
            TimeRange timeRange = this.TimeRange;
            if (timeRange == null)
            {
                return finish.Add(-Duration);
            }
            return timeRange.ConvIndex2Date(GetStart(timeRange.ConvDate2Index(finish)), StartEnd.Start);
        }

        /// <summary>
        /// Mirror of GetStart: going forward from start, each unworkable calendar unit pushes the
        /// finish one unit further. A start of 4, three work units and two skipped units give 9.
        /// Running past the range returns TimeRange.Length instead of failing.
        /// </summary>
        protected int GetFinish(int start)
        {
            IEnumerable<Requirement> calendarRequirements = BaseActivity.CalendarRequirements.Where(req => !req.Dur.HasValue);
            int duIndex = this.TimeRange.TimeSpan2TimeUnits(Duration);
            int breakOffset = 0;
            int offset = 0;
            while (offset < duIndex)
            {
                if (calendarRequirements.Any(req => !req.IsWorkabilityAdequate(start, offset, breakOffset, Duration)))
                {
                    breakOffset++;
                    if (start + offset + breakOffset >= this.TimeRange.Length)
                    {
                        return this.TimeRange.Length;
                    }
                }
                else
                {
                    offset++;
                }
            }
            return start + duIndex + breakOffset;
        }

        /// <summary>
        /// The index from GetFinish is exclusive, so converting it with the Start anchor gives the
        /// moment when the unit after the last work begins.
        /// </summary>
        internal DateTime? GetFinishDate(DateTime start)
        {
            TimeRange timeRange = this.TimeRange;
            if (timeRange == null)
            {
                return start.Add(Duration);
            }
            return timeRange.ConvIndex2Date(GetFinish(timeRange.ConvDate2Index(start)), StartEnd.Start);
        }

        /// <summary>
        /// Searches for a placement whose length comes from a work-contents quantity. It starts
        /// from one unit, sets MinOffset to the earliest lead (negative leads reach before the
        /// start) and MaxOffset to the latest end of the other requirements, and splits them by
        /// breakability for the checks. The scan order follows IsForward, and the first placed
        /// result wins. A time-limited activity that finds nothing still gets a placement, at start
        /// under OverloadInitial or at BestIndex otherwise, using the DuIndex left by the last
        /// attempt. Other limit types get null.
        /// </summary>
        internal Placement WCSSearch(Requirement workContentsRequirement, int start, int end, LimitType limitType)
        {
            DuIndex = 1;
            ScheduledDuration = this.TimeRange.TimeUnits2TimeSpan(DuIndex);
            MinOffset = Math.Min(
                Requirements.Any() ? this.TimeRange.TimeSpan2TimeUnits(Requirements.Min(req => req.Leadr)) : 0,
                this.TimeRange.TimeSpan2TimeUnits(workContentsRequirement.Leadr));
            MaxOffset = Requirements.Any() ? this.TimeRange.TimeSpan2TimeUnits(Requirements.Max(req => req.Leadr.Add(req.Dur ?? Duration))) : 0;
            Breakables = Requirements.Where(req => req.Breakability == Breakability.Breakable).ToList();
            Unbreakables = Requirements.Where(req => req.Breakability == Breakability.Unbreakable).ToList();
            BestIndex = start;
            MinimumCost = decimal.MaxValue;

            // Time-limited with OverloadMinimum uses the same per-index check as ProfileLimit
            // None, through IsPlaceableWithoutAbortion.
            if (limitType == LimitType.TimeLimited && this.OverloadPlacement == OverloadPlacement.OverloadMinimum)
            {
                if (IsForward)
                {
                    for (int index = start; index <= end; index++)
                    {
                        Placement placement = IsPlaceableWithoutAbortion(workContentsRequirement, index);
                        if (placement.Placed)
                        {
                            return placement;
                        }
                    }
                }
                else
                {
                    for (int index = end; index >= start; index--)
                    {
                        Placement placement = IsPlaceableWithoutAbortion(workContentsRequirement, index);
                        if (placement.Placed)
                        {
                            return placement;
                        }
                    }
                }
            }
            else if (workContentsRequirement.ProfileLimit == ProfileLimit.None)
            {
                if (IsForward)
                {
                    for (int index = start; index <= end; index++)
                    {
                        Placement placement = IsPlaceableWCS(workContentsRequirement, index);
                        if (placement != null && placement.Placed)
                        {
                            return placement;
                        }
                    }
                }
                else
                {
                    for (int index = end; index >= start; index--)
                    {
                        Placement placement = IsPlaceableWCS(workContentsRequirement, index);
                        if (placement != null && placement.Placed)
                        {
                            return placement;
                        }
                    }
                }
            }
            else
            {
                // Rectangle profiles need a positive MaximumQuantity. The shortest possible length
                // is Qty divided by it, rounded up, with a minimum of one unit: Qty 10 and
                // MaximumQuantity 4 give 3 units. Going forward, the scanned index is a candidate
                // finish limited by start; going backward, it is a candidate start limited by end.
                if (workContentsRequirement.MaximumQuantity <= decimal.Zero)
                {
                    return null;
                }
                int minDuIndex = Math.Max(Convert.ToInt32(Math.Ceiling(workContentsRequirement.Qty / workContentsRequirement.MaximumQuantity)), 1);
                if (IsForward)
                {
                    for (int index = start + 1; index <= end; index++)
                    {
                        Placement placement = IsPlaceableRectangle(workContentsRequirement, index, start, end - index, minDuIndex);
                        if (placement != null && placement.Placed)
                        {
                            return placement;
                        }
                    }
                }
                else
                {
                    for (int index = end - 1; index >= start; index--)
                    {
                        Placement placement = IsPlaceableRectangle(workContentsRequirement, index, end, index - start, minDuIndex);
                        if (placement != null && placement.Placed)
                        {
                            return placement;
                        }
                    }
                }
            }

            if (limitType == LimitType.TimeLimited)
            {
                if (this.OverloadPlacement == OverloadPlacement.OverloadInitial)
                {
                    return new Placement(true, start, start + DuIndex, null);
                }
                return new Placement(true, BestIndex, BestIndex + DuIndex, null);
            }
            return null;
        }

        /// <summary>
        /// Tries lengths from minDuIndex upward at one fixed edge. A positive MinimumQuantity caps
        /// the length at Qty divided by it, rounded up, so Qty 12 and MinimumQuantity 3 allow at
        /// most 4 units. GetStart or GetFinish finds the other edge, including calendar breaks.
        /// Once that edge crosses the limit, longer lengths would cross it too, so the loop stops.
        /// Each length rebuilds all requirements from the base activity and resets offsets before
        /// IsPlaceable checks it.
        /// </summary>
        private Placement IsPlaceableRectangle(Requirement workContentsRequirement, int index, int limit, int maxDuIndex, int minDuIndex)
        {
            if (workContentsRequirement.MinimumQuantity > decimal.Zero)
            {
                maxDuIndex = Math.Min(maxDuIndex, Convert.ToInt32(Math.Ceiling(workContentsRequirement.Qty / workContentsRequirement.MinimumQuantity)));
            }
            for (int duIndex = minDuIndex; duIndex <= maxDuIndex; duIndex++)
            {
                DuIndex = duIndex;
                TimeSpan duration = this.TimeRange.TimeUnits2TimeSpan(duIndex);
                ScheduledDuration = duration;
                int otherEnd = IsForward ? GetStart(index) : GetFinish(index);
                if (IsForward ? otherEnd < limit : otherEnd > limit)
                {
                    break;
                }
                Requirements = BaseActivity.BaseActivity.Requirements.Select(req => new Requirement(req, duration)).ToList();
                SetOffsets();
                Placement placement = IsPlaceable(otherEnd, index);
                if (placement != null && placement.Placed)
                {
                    return placement;
                }
            }
            return null;
        }

        /// <summary>
        /// Trial check of one candidate edge. Everything taken along the way is recorded in
        /// Consumptions and handed back through RestoreConsumptions(false) on every exit. A
        /// breakable requirement that cannot work on a unit shifts the work by one unit. An
        /// unbreakable shortfall, a failed WorkContentsCheck, a break at the first work unit,
        /// running off the range, or exceeding MaximumElapse returns null.
        /// </summary>
        private Placement IsPlaceableWCS(Requirement workContentsRequirement, int index)
        {
            decimal remaining = workContentsRequirement.Qty;
            Consumptions = new List<Consumption>();
            int breakOffset = 0;
            int maximumElapse = !BaseActivity.BaseActivity.MaximumElapse.HasValue ? int.MaxValue : this.TimeRange.TimeSpan2TimeUnits(BaseActivity.BaseActivity.MaximumElapse.Value);
            int offset;

            if (IsForward)
            {
                // Going forward, the first pass covers lead time before the start, from offset -1
                // down to MinOffset. When MinOffset is not negative, this pass does not run.
                offset = -1;
                while (offset >= MinOffset)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)))
                    {
                        breakOffset--;
                        if (index + offset + breakOffset < 0)
                        {
                            RestoreConsumptions(false);
                            return null;
                        }
                    }
                    else
                    {
                        if (Unbreakables.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)))
                        {
                            RestoreConsumptions(false);
                            return null;
                        }
                        offset--;
                    }
                }

                breakOffset = 0;
                offset = 0;
                // The second pass starts at the start. It continues while other requirements still
                // extend past offset or work contents remain above tolerance, and
                // WorkContentsCheck updates remaining through its ref argument. DuIndex stays one
                // more than the units walked, so three worked units with no breaks end at offset
                // 3, DuIndex 4, and a tail of index + 3.
                while (offset < MaxOffset || remaining > workContentsRequirement.Qty * WCSResourceTorelance)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)))
                    {
                        if (offset == 0)
                        {
                            RestoreConsumptions(false);
                            return null;
                        }
                        breakOffset++;
                        if (index + offset + breakOffset >= this.TimeRange.Length)
                        {
                            RestoreConsumptions(false);
                            return null;
                        }
                    }
                    else
                    {
                        if (Unbreakables.Any(req => !req.IsWorkabilityAdequate(index, offset, breakOffset, Duration, Consumptions)))
                        {
                            RestoreConsumptions(false);
                            return null;
                        }
                        if (remaining > workContentsRequirement.Qty * WCSResourceTorelance
                            && !workContentsRequirement.WorkContentsCheck(index, offset, breakOffset, Duration, ref remaining, Consumptions))
                        {
                            RestoreConsumptions(false);
                            return null;
                        }
                        offset++;
                        if (offset > maximumElapse)
                        {
                            RestoreConsumptions(false);
                            return null;
                        }
                        if (offset + 1 > DuIndex)
                        {
                            DuIndex = offset + 1;
                            ScheduledDuration = this.TimeRange.TimeUnits2TimeSpan(DuIndex);
                        }
                    }
                }
                RestoreConsumptions(false);
                return new Placement(true, index, index + DuIndex + breakOffset - 1, null);
            }

            // Going backward, the work contents are consumed first, walking back from index - 1.
            // DuIndex again ends one above the units walked, so the decrement below brings it to
            // the worked length before startIndex = index - DuIndex + breakOffset is derived. The
            // two passes after it check the lead and trailing requirements from that start.
            breakOffset = 0;
            offset = 0;
            while (remaining > workContentsRequirement.Qty * WCSResourceTorelance)
            {
                if (Breakables.Any(req => !req.IsWorkabilityAdequate(index - DuIndex - 1, offset + DuIndex, breakOffset, Duration, Consumptions)))
                {
                    if (offset == 0)
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                    breakOffset--;
                    if (index + offset + breakOffset < 0)
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                }
                else
                {
                    if (remaining > workContentsRequirement.Qty * WCSResourceTorelance
                        && !workContentsRequirement.WorkContentsCheck(index - 1, offset, breakOffset, Duration, ref remaining, Consumptions))
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                    offset--;
                    if (offset < -maximumElapse)
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                    if (-offset + 1 > DuIndex)
                    {
                        DuIndex = -offset + 1;
                        ScheduledDuration = this.TimeRange.TimeUnits2TimeSpan(DuIndex);
                    }
                }
            }
            DuIndex--;
            ScheduledDuration = this.TimeRange.TimeUnits2TimeSpan(DuIndex);
            int startIndex = index - DuIndex + breakOffset;

            breakOffset = 0;
            offset = -1;
            while (offset >= MinOffset)
            {
                if (Breakables.Any(req => !req.IsWorkabilityAdequate(startIndex, offset, breakOffset, Duration, Consumptions)))
                {
                    breakOffset--;
                    if (index + offset + breakOffset < 0)
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                }
                else
                {
                    if (Unbreakables.Any(req => !req.IsWorkabilityAdequate(startIndex, offset, breakOffset, Duration, Consumptions)))
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                    offset--;
                }
            }

            breakOffset = 0;
            offset = 0;
            while (offset < MaxOffset)
            {
                if (Breakables.Any(req => !req.IsWorkabilityAdequate(startIndex, offset, breakOffset, Duration, Consumptions)))
                {
                    if (offset == 0)
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                    breakOffset++;
                    if (index + offset + breakOffset >= this.TimeRange.Length)
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                }
                else
                {
                    if (Unbreakables.Any(req => !req.IsWorkabilityAdequate(startIndex, offset, breakOffset, Duration, Consumptions)))
                    {
                        RestoreConsumptions(false);
                        return null;
                    }
                    offset++;
                }
            }
            RestoreConsumptions(false);
            return new Placement(true, index, index - DuIndex + breakOffset - 1, null);
        }

        /// <summary>
        /// Same check as IsPlaceableWCS, used by the OverloadMinimum branch of WCSSearch.
        /// </summary>
        private Placement IsPlaceableWithoutAbortion(Requirement workContentsRequirement, int index)
        {
            return IsPlaceableWCS(workContentsRequirement, index);
        }

        /// <summary>
        /// Commits the work-contents placement at a found edge and returns the resulting duration.
        /// Unlike the search, an unbreakable shortfall only marks the activity as overloaded
        /// instead of failing. Running off the range or a failed WorkContentsCheck returns the
        /// unchanged Duration without setting Status. Each unit the work-contents resource supplied
        /// becomes its own one-unit Level, Unbreakable requirement at its lead, so Requirements
        /// ends up holding the actual consumption profile.
        /// </summary>
        protected TimeSpan WCSPlace(Requirement workContentsRequirement, int at)
        {
            decimal remaining = workContentsRequirement.Qty;
            Consumptions = new List<Consumption>();
            MinOffset = Math.Min(
                Requirements.Any() ? this.TimeRange.TimeSpan2TimeUnits(Requirements.Min(req => req.Leadr)) : 0,
                this.TimeRange.TimeSpan2TimeUnits(workContentsRequirement.Leadr));
            MaxOffset = Requirements.Any() ? this.TimeRange.TimeSpan2TimeUnits(Requirements.Max(req => req.Leadr.Add(req.Dur ?? Duration))) : 0;
            Breakables = Requirements.Where(req => req.Breakability == Breakability.Breakable);
            Unbreakables = Requirements.Where(req => req.Breakability == Breakability.Unbreakable);
            int breakOffset = 0;
            int workLength = this.TimeRange.TimeSpan2TimeUnits(Duration);
            bool overloaded = false;
            int offset;

            if (IsForward)
            {
                ScheduledStart = this.TimeRange.ConvIndex2Date(at, StartEnd.Start);
                offset = -1;
                while (offset >= MinOffset)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(at, offset, breakOffset, Duration)))
                    {
                        breakOffset--;
                        if (at + offset + breakOffset < 0)
                        {
                            return Duration;
                        }
                    }
                    else
                    {
                        // ToList makes every unbreakable requirement run its check before Any,
                        // instead of stopping at the first inadequate one.
                        overloaded |= Unbreakables.Select(req => !req.IsWorkabilityAdequate(at, offset, breakOffset, Duration)).ToList().Any(b => b);
                        offset--;
                    }
                }

                breakOffset = 0;
                offset = 0;
                while (offset < MaxOffset || remaining > workContentsRequirement.Qty * WCSResourceTorelance)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(at, offset, breakOffset, Duration)))
                    {
                        breakOffset++;
                        if (at + offset + breakOffset >= this.TimeRange.Length)
                        {
                            return Duration;
                        }
                    }
                    else
                    {
                        if (!workContentsRequirement.WorkContentsCheck(at, offset, breakOffset, Duration, ref remaining, Consumptions))
                        {
                            return Duration;
                        }
                        overloaded |= Unbreakables.Select(req => !req.IsWorkabilityAdequate(at, offset, breakOffset, Duration)).ToList().Any(b => b);
                        // Going forward, the finish is the end of the unit where remaining fell
                        // within tolerance, and the work length is offset + 1. Covering on offset
                        // 2 gives three units.
                        if (remaining <= workContentsRequirement.Qty * WCSResourceTorelance)
                        {
                            ScheduledFinish = this.TimeRange.ConvIndex2Date(at + offset + breakOffset, StartEnd.End);
                            workLength = offset + 1;
                            break;
                        }
                        offset++;
                    }
                }
            }
            else
            {
                ScheduledFinish = this.TimeRange.ConvIndex2Date(at, StartEnd.Start);
                breakOffset = 0;
                offset = -1;
                while (remaining > workContentsRequirement.Qty * WCSResourceTorelance)
                {
                    if (Breakables.Any(req => !req.IsWorkabilityAdequate(at - DuIndex, offset + DuIndex, breakOffset, Duration)))
                    {
                        breakOffset--;
                        if (at + offset + breakOffset < 0)
                        {
                            return Duration;
                        }
                    }
                    else
                    {
                        overloaded |= Unbreakables.Select(req => !req.IsWorkabilityAdequate(at - DuIndex, offset + DuIndex, breakOffset, Duration)).ToList().Any(b => b);
                        if (!workContentsRequirement.WorkContentsCheck(at, offset, breakOffset, Duration, ref remaining, Consumptions))
                        {
                            return Duration;
                        }
                        offset--;
                    }
                }
                // Going backward, offset has stepped once past the last covered unit. Covering on
                // offset -3 leaves offset at -4, a work length of 3, and a start at at - 3 +
                // breakOffset.
                workLength = -(offset + 1);
                ScheduledStart = this.TimeRange.ConvIndex2Date(at + offset + breakOffset + 1, StartEnd.Start);
            }

            Status = overloaded ? ScheduleStatus.PlacedWithOverload : ScheduleStatus.PlacedWithoutOverload;
            // Going backward, leads are measured from the finish and shifted by the work length.
            // Without breaks this equals the distance from the start, as in the forward case.
            foreach (Consumption consumption in Consumptions.Where(c => c.Resource.Equals(workContentsRequirement.Resource)))
            {
                DateTime consumedAt = this.TimeRange.ConvIndex2Date(consumption.Index, StartEnd.Start).Value.Add(this.TimeRange.TimeUnits2TimeSpan(-consumption.BreakOffset));
                TimeSpan lead = IsForward
                    ? consumedAt.Subtract(ScheduledStart.Value)
                    : consumedAt.Subtract(ScheduledFinish.Value).Add(this.TimeRange.TimeUnits2TimeSpan(workLength));
                Requirements.Add(new Requirement(consumption.Resource, RequirementProfile.Level, Breakability.Unbreakable, consumption.Quantity, lead, this.TimeRange.TimeUnit, null, decimal.MaxValue, decimal.Zero, ProfileLimit.None, null));
            }
            return this.TimeRange.TimeUnits2TimeSpan(workLength);
        }

        /// <summary>
        /// Date arithmetic is delegated to the analyzed activity. AdjustLateFinishByStartCalendar
        /// and AdjustSplit measure and step dates through these two methods.
        /// </summary>
        internal DateTime? AddDate(DateTime from, TimeSpan duration)
        {
            return BaseActivity.AddDate(from, duration);
        }

        internal TimeSpan Subtract(DateTime from, DateTime until)
        {
            return BaseActivity.Subtract(from, until);
        }

        /// <summary>
        /// Maps logical work-unit numbers to actual offsets that include skipped units. Negative
        /// offsets get keys -1, -2 and so on, from nearest to farthest. Non-negative offsets get
        /// keys 0, 1, 2 in order, so worked offsets 0, 1, 4, 5 map keys 0 to 3 onto 0, 1, 4, 5.
        /// When the analyzed activity has a time range, each non-negative offset is re-measured
        /// with Subtract from ScheduledStart, so ScheduledStart must already be set.
        /// </summary>
        private IDictionary<int, int> BuildConversionTable(IEnumerable<int> workedOffsets)
        {
            Dictionary<int, int> table = new Dictionary<int, int>();
            int key = 0;
            foreach (int offset in workedOffsets.Where(i => i < 0).OrderByDescending(i => i))
            {
                table.Add(--key, offset);
            }
            key = 0;
            foreach (int offset in workedOffsets.Where(i => i >= 0).OrderBy(i => i))
            {
                int converted = offset;
                TimeRange timeRange = BaseActivity.TimeRange;
                if (timeRange != null)
                {
                    DateTime at = ScheduledStart.Value.Add(timeRange.TimeUnits2TimeSpan(offset));
                    converted = timeRange.TimeSpan2TimeUnits(Subtract(ScheduledStart.Value, at));
                }
                table.Add(key++, converted);
            }
            return table;
        }

        /// <summary>
        /// Places a splittable activity forward from at. It walks a lead pass and then a main pass
        /// like IsPlaceableWCS, but records every worked position (breakOffset + offset) for
        /// AdjustSplit and counts unbreakable shortfalls as overload instead of failing. Breaks at
        /// the very start move ScheduledStart to at + breakOffset. ScheduledFinish is set when
        /// duIndex units have been worked, or after the loop when MaxOffset does not exceed
        /// duIndex. It returns false only on running off the range.
        /// </summary>
        private bool PlaceForwardSplit(int at, int duIndex)
        {
            int breakOffset = 0;
            List<int> workedOffsets = new List<int>();
            Consumptions = new List<Consumption>();
            bool overloaded = false;
            ScheduledStart = this.TimeRange.ConvIndex2Date(at, StartEnd.Start);

            int offset = -1;
            while (offset >= MinOffset)
            {
                if (Breakables.Any(GetSplitBreakableResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)))
                {
                    breakOffset--;
                    if (at + offset + breakOffset < 0)
                    {
                        return false;
                    }
                }
                else
                {
                    overloaded |= Unbreakables.Count(GetResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)) > 0;
                    workedOffsets.Add(breakOffset + offset--);
                }
            }

            breakOffset = 0;
            offset = 0;
            while (offset < MaxOffset)
            {
                if (Breakables.Any(GetSplitBreakableResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)))
                {
                    breakOffset++;
                    if (at + offset + breakOffset >= this.TimeRange.Length)
                    {
                        return false;
                    }
                }
                else
                {
                    if (offset == 0)
                    {
                        ScheduledStart = this.TimeRange.ConvIndex2Date(at + breakOffset, StartEnd.Start);
                    }
                    overloaded |= Unbreakables.Count(GetResourceCheckFunction(at, offset, breakOffset, Duration, Consumptions)) > 0;
                    workedOffsets.Add(breakOffset + offset++);
                    if (offset == duIndex)
                    {
                        ScheduledFinish = this.TimeRange.ConvIndex2Date(at + offset + breakOffset - 1, StartEnd.End);
                    }
                }
            }
            if (duIndex >= MaxOffset)
            {
                ScheduledFinish = this.TimeRange.ConvIndex2Date(at + duIndex + breakOffset - 1, StartEnd.End);
            }
            Status = overloaded ? ScheduleStatus.PlacedWithOverload : ScheduleStatus.PlacedWithoutOverload;
            AdjustSplit(workedOffsets);
            return true;
        }

        /// <summary>
        /// Backward counterpart, with at as the exclusive finish. The first pass covers
        /// requirements that run past the finish, offsets from duIndex upward measured from at -
        /// duIndex. The second pass walks back from the finish through the work and any lead,
        /// fixing ScheduledFinish at the first worked unit and ScheduledStart at unit -duIndex.
        /// Worked positions are then shifted by startOffset, so AdjustSplit sees them relative to
        /// the start.
        /// </summary>
        private bool PlaceBackwardSplit(int at, int duIndex)
        {
            int breakOffset = 0;
            List<int> workedOffsets = new List<int>();
            Consumptions = new List<Consumption>();
            bool overloaded = false;
            ScheduledFinish = this.TimeRange.ConvIndex2Date(at - 1, StartEnd.End);

            int offset = 0;
            while (offset < MaxOffset - duIndex)
            {
                if (Breakables.Any(GetSplitBreakableResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)))
                {
                    breakOffset++;
                    if (at + offset + breakOffset >= this.TimeRange.Length)
                    {
                        return false;
                    }
                }
                else
                {
                    overloaded |= Unbreakables.Count(GetResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)) > 0;
                    workedOffsets.Add(breakOffset + offset++);
                }
            }

            breakOffset = 0;
            int startOffset = 0;
            offset = -1;
            while (offset >= Math.Min(MinOffset, 0) - duIndex)
            {
                if (Breakables.Any(GetSplitBreakableResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)))
                {
                    breakOffset--;
                    if (at + offset + breakOffset < 0)
                    {
                        return false;
                    }
                }
                else
                {
                    if (offset == -1)
                    {
                        ScheduledFinish = this.TimeRange.ConvIndex2Date(at + breakOffset - 1, StartEnd.End);
                    }
                    overloaded |= Unbreakables.Count(GetResourceCheckFunction(at - duIndex, offset + duIndex, breakOffset, Duration, Consumptions)) > 0;
                    if (offset == -duIndex)
                    {
                        ScheduledStart = this.TimeRange.ConvIndex2Date(at - duIndex + breakOffset, StartEnd.Start);
                        startOffset = breakOffset + offset;
                    }
                    workedOffsets.Add(breakOffset + offset--);
                }
            }
            workedOffsets = new List<int>(workedOffsets.Select(i => i - startOffset));
            if (MinOffset > duIndex)
            {
                ScheduledStart = this.TimeRange.ConvIndex2Date(at - duIndex + breakOffset, StartEnd.Start);
            }
            Status = overloaded ? ScheduleStatus.PlacedWithOverload : ScheduleStatus.PlacedWithoutOverload;
            AdjustSplit(workedOffsets);
            return true;
        }

        /// <summary>
        /// Cuts each requirement into pieces that follow the split placement, and only when
        /// MaximumSplits is above 1. Each work unit of a requirement is looked up in the conversion
        /// table, so every unit in its lead and duration span must be among the worked offsets or
        /// the lookup throws. Consecutive units merge into one piece, and a gap starts a new one. A
        /// Total quantity is divided per unit and summed per piece: Qty 6 over three units mapped
        /// to 0, 1 and 4 gives a 2-unit piece of 4 and a 1-unit piece of 2.
        /// </summary>
        protected void AdjustSplit(IEnumerable<int> workedOffsets)
        {
            if (BaseActivity.BaseActivity.MaximumSplits > 1)
            {
                if (ScheduledStart.HasValue && ScheduledFinish.HasValue)
                {
                    // The duration becomes the span from start to finish as Subtract measures it.
                    ScheduledDuration = Subtract(ScheduledStart.Value, ScheduledFinish.Value);
                }
                IDictionary<int, int> conversionTable = BuildConversionTable(workedOffsets);
                List<Requirement> splitRequirements = new List<Requirement>();
                // Requirements whose Dur is exactly zero are left out of the result. A null Dur
                // falls back to the activity's Duration.
                foreach (Requirement requirement in Requirements.Where(req => req.Dur != TimeSpan.Zero))
                {
                    Requirement current = null;
                    Workability workability = requirement.Resource.Workability;
                    // Lead and span are converted to units of the resource's own workability with
                    // Convert.ToInt32, which rounds to the nearest whole unit. A Level requirement
                    // keeps its full quantity in every piece.
                    int firstOffset = Convert.ToInt32(requirement.Leadr.TotalMinutes / workability.TimeUnit.TotalMinutes);
                    int lastOffset = firstOffset + Convert.ToInt32((requirement.Dur ?? Duration).TotalMinutes / workability.TimeUnit.TotalMinutes);
                    decimal quantity = requirement.ProType != RequirementProfile.Level
                        ? requirement.Qty / workability.TimeSpan2TimeUnits(requirement.Dur ?? Duration)
                        : requirement.Qty;
                    for (int offset = firstOffset; offset < lastOffset; offset++)
                    {
                        TimeSpan lead = workability.TimeUnits2TimeSpan(conversionTable[offset]);
                        if (current != null)
                        {
                            if (current.Leadr.Add(current.Dur ?? Duration) == lead)
                            {
                                current.Dur = current.Dur + workability.TimeUnit;
                                if (requirement.ProType != RequirementProfile.Total)
                                {
                                    continue;
                                }
                                current.Qty += quantity;
                                continue;
                            }
                            splitRequirements.Add(current);
                        }
                        current = new Requirement(requirement.Resource, requirement.ProType, requirement.Breakability, quantity, lead, workability.TimeUnit, requirement);
                    }
                    if (current != null)
                    {
                        splitRequirements.Add(current);
                    }
                }
                Requirements = splitRequirements;
            }
        }

        /// <summary>
        /// Builds the predicate used with Any for breakable requirements. Each call checks into a
        /// private list. On failure its consumptions are returned with ReturnResource(false); on
        /// success they are added to the shared list, so the placement keeps them.
        /// </summary>
        private Func<Requirement, bool> GetSplitBreakableResourceCheckFunction(int startIndex, int workOffset, int breakOffset, TimeSpan du, ICollection<Consumption> baseConsumptions)
        {
            return requirement =>
            {
                List<Consumption> consumptions = new List<Consumption>();
                bool inadequate = !requirement.IsWorkabilityAdequate(startIndex, workOffset, breakOffset, du, consumptions);
                if (inadequate)
                {
                    consumptions.ForEach(cns => cns.ReturnResource(false));
                    return inadequate;
                }
                consumptions.ForEach(cns => baseConsumptions.Add(cns));
                return inadequate;
            };
        }

        /// <summary>
        /// Computes the first allowed start index. A backward activity under
        /// ResourceLimitedLogicLoose gets 0 at once. Otherwise the index starts at the scheduler's
        /// Timenow. The analyzed EarlyStart replaces it for a fixed activity, one without decisive
        /// activities, or a backward one; otherwise TargetStartEarly can only push it later. Each
        /// placed preceding constraint can then push it later still.
        /// </summary>
        internal virtual int? GetEarliestStart(CaldavioScheduler scheduler)
        {
            if (!IsForward && this.LimitType == LimitType.ResourceLimitedLogicLoose)
            {
                return 0;
            }
            int earliest = this.TimeRange.ConvDate2Index(scheduler.Timenow);
            if ((BaseActivity.Fixed || BaseActivity.DecisiveActivities == null || !IsForward) && BaseActivity.EarlyStart.HasValue)
            {
                earliest = this.TimeRange.ConvDate2Index(BaseActivity.EarlyStart.Value);
            }
            else if (BaseActivity.BaseActivity.TargetStartEarly.HasValue)
            {
                int targetStart = this.TimeRange.ConvDate2Index(BaseActivity.BaseActivity.TargetStartEarly.Value);
                if (earliest < targetStart)
                {
                    earliest = targetStart;
                }
            }

            // For a non-fixed activity, a constraint not yet placed whose predecessor is placed
            // gets placed now. It goes forward from the predecessor's finish (its start for SF and
            // SS) up to the late start, or up to the scheduler finish under the loose limit. If it
            // cannot be placed, the method returns null and Schedule fails the activity.
            if (PrecedingConstraints != null && !Fixed)
            {
                DateTime lateStart = BaseActivity.LateStart ?? scheduler.Finish;
                foreach (ScheduledConstraint constraint in PrecedingConstraints)
                {
                    if (constraint.Status == ScheduleStatus.Unplaced
                        && constraint.PrecedingActivity.Status != ScheduleStatus.Unplaced
                        && constraint.PrecedingActivity.ScheduledFinish.HasValue)
                    {
                        constraint.BaseConstraint.Direction = Direction.Forward;
                        constraint.SetRequirements();
                        DateTime from = constraint.ConstraintType != ConstraintType.SF && constraint.ConstraintType != ConstraintType.SS
                            ? constraint.PrecedingActivity.ScheduledFinish.Value
                            : constraint.PrecedingActivity.ScheduledStart.Value;
                        int fromIndex = this.TimeRange.ConvDate2Index(from);
                        int untilIndex = this.TimeRange.ConvDate2Index(this.LimitType == LimitType.ResourceLimitedLogicLoose ? scheduler.Finish : lateStart);
                        Placement placement = constraint.Search(fromIndex, untilIndex, this.LimitType, false);
                        if (placement != null && placement.Placed)
                        {
                            constraint.Place(placement.Head);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    // A placed constraint bounds the start. For FF and SF the constraint ends at
                    // this activity's finish, so GetStart turns that finish into a start that
                    // allows for calendar breaks. For SS and the default case it ends at the start
                    // itself: a default constraint ending at index 20 lifts an earliest of 15 to
                    // 20.
                    if (constraint.IsPlaced && constraint.ScheduledFinish.HasValue)
                    {
                        int index;
                        switch (constraint.ConstraintType)
                        {
                            case ConstraintType.FF:
                                index = GetStart(this.TimeRange.ConvDate2Index(constraint.ScheduledFinish.Value));
                                break;
                            case ConstraintType.SF:
                                index = GetStart(this.TimeRange.ConvDate2Index(constraint.ScheduledFinish.Value));
                                break;
                            case ConstraintType.SS:
                                index = this.TimeRange.ConvDate2Index(constraint.ScheduledFinish.Value);
                                break;
                            default:
                                index = this.TimeRange.ConvDate2Index(constraint.ScheduledFinish.Value);
                                break;
                        }
                        if (earliest < index)
                        {
                            earliest = index;
                        }
                    }
                }
            }
            return earliest;
        }

        /// <summary>
        /// Mirror of GetEarliestStart. A forward activity under the loose limit gets the last index
        /// at once. Otherwise the index starts at the range end. The analyzed LateFinish replaces
        /// it for a fixed, non-decisive or forward activity; otherwise TargetFinishLate can only
        /// pull it earlier. Succeeding constraints are placed backward if needed and then pull it
        /// earlier, and the result passes through AdjustLateFinishByStartCalendar.
        /// </summary>
        internal virtual int? GetLatestFinish(CaldavioScheduler scheduler)
        {
            if (IsForward && this.LimitType == LimitType.ResourceLimitedLogicLoose)
            {
                return this.TimeRange.Length - 1;
            }
            int latest = this.TimeRange.Length - 1;
            if ((BaseActivity.Fixed || BaseActivity.DecisiveActivities == null || IsForward) && BaseActivity.LateFinish.HasValue)
            {
                latest = this.TimeRange.ConvDate2Index(BaseActivity.LateFinish.Value);
            }
            else if (BaseActivity.BaseActivity.TargetFinishLate.HasValue)
            {
                int targetFinish = this.TimeRange.ConvDate2Index(BaseActivity.BaseActivity.TargetFinishLate.Value);
                if (latest > targetFinish)
                {
                    latest = targetFinish;
                }
            }

            // A constraint not yet placed whose successor is placed is placed backward. It goes
            // from the early finish (the scheduler start under the loose limit) up to the
            // successor's finish for SF and FF, or up to its start otherwise. Failure returns
            // null.
            if (SucceedingConstraints != null && !BaseActivity.Fixed)
            {
                DateTime earlyFinish = BaseActivity.EarlyFinish ?? scheduler.Start;
                foreach (ScheduledConstraint constraint in SucceedingConstraints)
                {
                    if (constraint.Status == ScheduleStatus.Unplaced
                        && constraint.SucceedingActivity.Status != ScheduleStatus.Unplaced
                        && constraint.SucceedingActivity.ScheduledStart.HasValue)
                    {
                        constraint.BaseConstraint.Direction = Direction.Backward;
                        constraint.SetRequirements();
                        int fromIndex = this.TimeRange.ConvDate2Index(this.LimitType == LimitType.ResourceLimitedLogicLoose ? scheduler.Start : earlyFinish);
                        DateTime until = constraint.ConstraintType == ConstraintType.SF || constraint.ConstraintType == ConstraintType.FF
                            ? constraint.SucceedingActivity.ScheduledFinish.Value
                            : constraint.SucceedingActivity.ScheduledStart.Value;
                        int untilIndex = this.TimeRange.ConvDate2Index(until);
                        Placement placement = constraint.Search(fromIndex, untilIndex, this.LimitType, false);
                        if (placement != null && placement.Placed)
                        {
                            constraint.Place(placement.Head);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    // For FF and the default case the constraint starts at this activity's finish,
                    // so its start index is the bound. For SF and SS it starts at this activity's
                    // start, so GetFinish adds the duration, allowing for calendar breaks.
                    if (constraint.IsPlaced && constraint.ScheduledStart.HasValue)
                    {
                        int index;
                        switch (constraint.ConstraintType)
                        {
                            case ConstraintType.FF:
                                index = this.TimeRange.ConvDate2Index(constraint.ScheduledStart.Value);
                                break;
                            case ConstraintType.SF:
                                index = GetFinish(this.TimeRange.ConvDate2Index(constraint.ScheduledStart.Value));
                                break;
                            case ConstraintType.SS:
                                index = GetFinish(this.TimeRange.ConvDate2Index(constraint.ScheduledStart.Value));
                                break;
                            default:
                                index = this.TimeRange.ConvDate2Index(constraint.ScheduledStart.Value);
                                break;
                        }
                        if (latest > index)
                        {
                            latest = index;
                        }
                    }
                }
            }
            return AdjustLateFinishByStartCalendar(scheduler, latest);
        }

        /// <summary>
        /// Derives the late finish again by way of a late start. Without a breakable calendar, the
        /// start is lateFinish minus the duration in units and the result adds the same units back:
        /// with a duration of 6 units, 40 gives a start of 34 and then 40 again. With a breakable
        /// calendar, that calendar's AddDate steps back and then forward by Duration. An
        /// unbreakable calendar moves the start to one unit after AddDate's result for one unit
        /// before it. Null dates fall back to the scheduler's start or finish.
        /// </summary>
        private int? AdjustLateFinishByStartCalendar(CaldavioScheduler scheduler, int lateFinish)
        {
            Requirement breakableCalendar = CalendarRequirements.FirstOrDefault(req => req.Resource.ResType == ResourceType.Calendar && req.Breakability == Breakability.Breakable);
            Requirement unbreakableCalendar = CalendarRequirements.FirstOrDefault(req => req.Resource.ResType == ResourceType.Calendar && req.Breakability == Breakability.Unbreakable);
            DateTime? lateStart;
            if (breakableCalendar == null)
            {
                // Writes the inherited DuIndex, which the searches also use.
                DuIndex = this.TimeRange.TimeSpan2TimeUnits(Duration);
                lateStart = this.TimeRange.ConvIndex2Date(lateFinish - DuIndex, StartEnd.Start);
            }
            else
            {
                Workability workability = breakableCalendar.Resource.Workability;
                DateTime? finish = this.TimeRange.ConvIndex2Date(lateFinish, StartEnd.Start);
                lateStart = workability.AddDate(finish ?? scheduler.Start, -Duration);
            }
            if (unbreakableCalendar != null)
            {
                DateTime? previous = AddDate(lateStart ?? scheduler.Start, -this.TimeRange.TimeUnit);
                lateStart = (previous ?? scheduler.Start).Add(this.TimeRange.TimeUnit);
            }
            if (breakableCalendar == null)
            {
                return this.TimeRange.ConvDate2Index(lateStart ?? scheduler.Start) + DuIndex;
            }
            DateTime? adjustedFinish = breakableCalendar.Resource.Workability.AddDate(lateStart, Duration);
            return this.TimeRange.ConvDate2Index(adjustedFinish ?? scheduler.Finish);
        }

        /// <summary>
        /// A splittable activity (MaximumSplits above 1) uses the split walk; any other uses the
        /// base placement.
        /// </summary>
        protected override bool PlaceForward(int at, int duIndex)
        {
            if (BaseActivity.BaseActivity.MaximumSplits > 1)
            {
                return PlaceForwardSplit(at, duIndex);
            }
            return base.PlaceForward(at, duIndex);
        }

        protected override bool PlaceBackward(int at, int duIndex)
        {
            if (BaseActivity.BaseActivity.MaximumSplits > 1)
            {
                return PlaceBackwardSplit(at, duIndex);
            }
            return base.PlaceBackward(at, duIndex);
        }

        /// <summary>
        /// Copies every requirement whose resource has a TotalLoadResource onto that resource as
        /// unbreakable. A separate ScheduledActivity, sharing this analyzed activity and time
        /// range, then places the copies at the same index.
        /// </summary>
        protected override void PlaceWithTotalLoadResource(int at)
        {
            List<Requirement> totalLoadRequirements = Requirements
                .Where(req => req.Resource.TotalLoadResource != null)
                .Select(req => new Requirement(req) { Resource = req.Resource.TotalLoadResource, Breakability = Breakability.Unbreakable })
                .ToList();
            new ScheduledActivity(BaseActivity, totalLoadRequirements, this.TimeRange).Place(at);
        }

        /// <summary>
        /// Resets the split counters. Both getters also write their fields, so Interval and
        /// WorkedLength are assigned twice with the same values.
        /// </summary>
        protected override void InitializeSplitLimits()
        {
            Splits = BaseActivity.BaseActivity.MaximumSplits;
            Interval = MaximumInterval;
            WorkedLength = MinimumWorkLength;
            LastWorked = false;
        }

        /// <summary>
        /// Inside a worked stretch, each call uses up one of Splits; while any remain, it also
        /// counts WorkedLength down, and once that drops below zero the stretch ends and false is
        /// returned. Outside a stretch, each call counts Interval down and returns true once it
        /// reaches zero. For example, Splits 3 and WorkedLength 1 give true (Splits 2, WorkedLength
        /// 0), then false (Splits 1, WorkedLength -1).
        /// </summary>
        protected override bool CheckSplitBreak()
        {
            if (LastWorked)
            {
                if (--Splits > 0 && --WorkedLength < 0)
                {
                    LastWorked = false;
                    return false;
                }
                return true;
            }
            if (--Interval <= 0)
            {
                return true;
            }
            LastWorked = false;
            return false;
        }

        /// <summary>
        /// Marks a worked unit. The first unit after a gap resets Interval and WorkedLength through
        /// the getters before WorkedLength counts it, so with a shortest split of 2 units
        /// WorkedLength is 1 after the first unit.
        /// </summary>
        protected override void SplitWork()
        {
            if (!LastWorked)
            {
                Interval = MaximumInterval;
                WorkedLength = MinimumWorkLength;
            }
            LastWorked = true;
            WorkedLength--;
        }

        public override string ToString()
        {
            return BaseActivity.ToString();
        }
    }
}
