/*
 * Analyzes and schedules a network of activities joined by precedence constraints. Callers first
 * hand in resources, activities, constraints and skills through the setters. LoopCheck then builds
 * AnalyzedActivities and AnalyzedConstraints, marking constraints as dangling or looping. Analyze
 * links constraints to activities, runs a forward and a backward pass, and sets floats. Schedule
 * checks the license options, numbers the activities, builds the scheduled network and schedules
 * each activity in number order. The license object is static, so every instance shares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriTra.Caldavio.Exceptions;
using ZalriTra.Caldavio.License;

namespace ZalriTra.Caldavio
{
    public class CaldavioScheduler
    {
        /// <summary>
        /// Shared by every scheduler instance. The first constructor call that passes the license
        /// check sets it, and later constructions reuse it whatever keys they pass. A failed check
        /// resets it to null, so the next construction tries again.
        /// </summary>
        private static CaldavioLicense License;
        #region 事前処理<1>:タイムアナリシス

        /// <summary>
        /// The forward pass must finish before the backward pass starts. Subclasses may override
        /// this to change or extend the analysis.
        /// </summary>
        protected virtual void TimeAnalysis()
        {
            ForwardPath();
            BackwardPath();
        }

        /// <summary>
        /// Processes an activity only after every activity that precedes it through
        /// PreceedingConstraints is done, and repeats whole sweeps until one sweep processes
        /// nothing. The Where is lazy and checks alreadyDone per element, so one sweep can do a
        /// whole chain if the list order allows it. Example for A→B→C stored as C,B,A: sweep 1 does
        /// only A, sweep 2 does B, sweep 3 does C, and sweep 4 finds nothing and ends the loop.
        /// Activities whose predecessors never finish, such as those in a cycle, are never
        /// processed.
        /// </summary>
        protected void ForwardPath()
        {
            HashSet<Activity> alreadyDone = new HashSet<Activity>();
            bool foundNew;
            do
            {
                foundNew = false;
                foreach (AnalyzedActivity analyzedActivity in AnalyzedActivities.Where(act => !alreadyDone.Contains(act.BaseActivity)))
                {
                    if (analyzedActivity.PreceedingConstraints != null)
                    {
                        // A null constraint list means there are no predecessors, so the activity
                        // is ready at once.
                        if (!analyzedActivity.PreceedingConstraints.All(cons => alreadyDone.Contains(cons.BaseConstraint.PrecedingActivity))) continue;
                    }

                    analyzedActivity.SetEarlyDates(this);
                    analyzedActivity.PropagateEarlyDates(this, false);

                    alreadyDone.Add(analyzedActivity.BaseActivity);
                    foundNew = true;
                }
            } while (foundNew);
        }

        /// <summary>
        /// Mirror of ForwardPath: an activity gets its late dates only after all of its successors
        /// are done. The sweeps repeat until one sweep makes no progress.
        /// </summary>
        protected void BackwardPath()
        {
            HashSet<Activity> alreadyDone = new HashSet<Activity>();
            bool foundNew;
            do
            {
                foundNew = false;
                foreach (AnalyzedActivity analyzedActivity in AnalyzedActivities.Where(act => !alreadyDone.Contains(act.BaseActivity)))
                {
                    if (analyzedActivity.SucceedingConstraints != null)
                    {
                        if (!analyzedActivity.SucceedingConstraints.All(cons => alreadyDone.Contains(cons.BaseConstraint.SucceedingActivity))) continue;
                    }

                    analyzedActivity.SetLateDates(this);
                    analyzedActivity.PropagateLateDates(this, false);

                    alreadyDone.Add(analyzedActivity.BaseActivity);
                    foundNew = true;
                }
            } while (foundNew);
        }

        /// <summary>
        /// Needs both passes to have run, since floats are set after early and late dates exist.
        /// </summary>
        protected void SetFloats()
        {
            foreach (AnalyzedActivity ana in AnalyzedActivities) ana.SetFloat(this);
        }
        #endregion

        #region 実データのリスト

        internal IList<Resource> Resources { get; set; }
        internal IList<Activity> Activities { get; set; }
        /// <summary>
        /// Built by LoopCheck, with one entry per activity, including activities caught in loops.
        /// </summary>
        internal IList<AnalyzedActivity> AnalyzedActivities { get; set; }
        /// <summary>
        /// Built by CreateEmptyScheduledNetwork during Schedule, with one entry per analyzed
        /// activity.
        /// </summary>
        internal IList<ScheduledActivity> ScheduledActivities { get; set; }

        internal IList<Constraint> Constraints { get; set; }
        internal IList<AnalyzedConstraint> AnalyzedConstraints { get; set; }
        internal IList<ScheduledConstraint> ScheduledConstraints { get; set; }

        internal IList<Skill> Skills { get; set; }
        #endregion

        #region パラメータ

        internal TimeRange TimeRange { get; set; }

        internal DateTime Start => TimeRange.Start;
        internal TimeSpan TimeUnit => TimeRange.TimeUnit;
        internal int Length => TimeRange.Length;
        internal DateTime Finish => TimeRange.Finish;

        /// <summary>
        /// Set by Analyze from the pushed time. It keeps its earlier value when the push yields no
        /// time.
        /// </summary>
        internal DateTime Timenow { get; private set; }
        /// <summary>
        /// Set on each Schedule call. It defaults to Timenow when no equalize start is given.
        /// </summary>
        internal DateTime EqualizedStart { get; private set; }
        internal DateTime EqualizedFinish { get; private set; }

        /// <summary>
        /// Built in Schedule and keyed by each skill's EquivalentResource. Two skills with the same
        /// equivalent resource make ToDictionary throw.
        /// </summary>
        internal IDictionary<Resource, Skill> SkillDictionary { get; private set; }
        internal IDictionary<object, AlternativeGroupCriteria> AlternativeGroupDictionary { get; set; }
        /// <summary>
        /// Selects whether CreateEmptyScheduledNetwork creates StretchDelayScheduleConstraint or
        /// plain ScheduledConstraint objects.
        /// </summary>
        internal bool StretchDelay { get; }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// Builds the time range first, so a scheduler that fails the license check has still built
        /// its range before the exception is thrown.
        /// </summary>
        internal CaldavioScheduler(DateTime start, DateTime end, TimeSpan timeUnit, bool stretchDelay, 
            string licenseKey = null, string protectKey = null)
        {
            TimeRange = new TimeRange(start, end, timeUnit);
            this.StretchDelay = stretchDelay;

            // The license is initialized only while no shared license exists, so later key
            // arguments are ignored.
            if (License == null)
            {
                License = new CaldavioLicense(licenseKey, protectKey);
                License.Initialize(false, false);
                License.UpdateLastInvocation();

                if (!License.HasValidLicense())
                {
                    License = null;
                    throw new LicenseException();
                }
            }
        }

        #endregion
        #region メインメソッド

        /// <summary>
        /// Must follow LoopCheck, because it reads AnalyzedActivities and AnalyzedConstraints.
        /// Constraints are linked to activities first because both passes read the constraint lists
        /// on each activity.
        /// </summary>
        internal void Analyze(DateTime timenow)
        {
            var pushedTime = TimeRange.Push(timenow);
            // When the pushed time has no value, nothing is analyzed and earlier results stay as
            // they were.
            if (pushedTime.HasValue)
            {
                Timenow = pushedTime.Value;
                SetActivitiesToConstraints();
                TimeAnalysis();
                SetFloats();
            }
        }

        /// <summary>
        /// Provisional numbers by ToString give a fixed tie-breaker, since List.Sort is not stable.
        /// Example: A and C have float 0 and B has float 5. The provisional numbers are 1, 2 and 3,
        /// and the sort gives A, C, B. If none is fixed and B is decisive for A, the final orders
        /// are B=1, A=2, C=3.
        /// </summary>
        internal void SetSchedulingOrders(Comparison<AnalyzedActivity> comparison)
        {
            List<AnalyzedActivity> analyzedActivities = AnalyzedActivities.OrderBy(ana => ana.ToString()).ToList();

            int counter = 0;
            analyzedActivities.ForEach(analyzed => analyzed.SetScheduleOrder(++counter));

            if (comparison == null)
            {
                // By default, activities with less total float come first.
                comparison = (x, y) => x.TotalFloat.CompareTo(y.TotalFloat);
            }

            // Breaks ties with the ScheduleOrder value at the moment of comparison. During the
            // main sort that is the provisional number. During later sorts of decisive lists it is
            // 0 for activities not yet numbered.
            Comparison<AnalyzedActivity> stableComparison = (x, y) =>
            {
                int comp1 = comparison(x, y);
                if (comp1 != 0) return comp1;

                return x.ScheduleOrder.CompareTo(y.ScheduleOrder);
            };

            analyzedActivities.Sort(stableComparison);

            // Resets all orders to 0, which SetSchedulingOrderAfterDecisives reads as "not yet
            // numbered".
            analyzedActivities.ForEach(analyzed => analyzed.SetScheduleOrder(0));
            counter = 0;
            // Fixed activities take the lowest numbers, in sorted order, before any others.
            analyzedActivities.Where(analyzed => analyzed.Fixed).ToList().ForEach(analyzed => analyzed.SetScheduleOrder(++counter));

            foreach (AnalyzedActivity analyzedActivity in analyzedActivities)
            {
                counter = SetSchedulingOrderAfterDecisives(analyzedActivity, counter, stableComparison);
            }
        }

        /// <summary>
        /// Numbers the activities that decide this one first, depth-first and in comparison order,
        /// so that each activity comes after its deciding activities. Activities that already have
        /// a number are skipped, which stops an activity from being numbered twice. Sort reorders
        /// the DecisiveActivities list in place. The updated counter is returned to the caller.
        /// </summary>
        internal virtual int SetSchedulingOrderAfterDecisives(AnalyzedActivity analyzed, int counter, Comparison<AnalyzedActivity> comparison)
        {
            if (analyzed.ScheduleOrder == 0)
            {
                if (analyzed.DecisiveActivities != null)
                {
                    analyzed.DecisiveActivities.Sort(comparison);

                    foreach (AnalyzedActivity decisve in analyzed.DecisiveActivities)
                    {
                        counter = SetSchedulingOrderAfterDecisives(decisve, counter, comparison);
                    }
                }

                counter = SetSchedulingOrder(analyzed, counter, comparison);
            }

            return counter;
        }

        /// <summary>
        /// Hook that gives one activity its number. Subclasses may override it to number more than
        /// one activity per call, as long as the returned counter is the last number used.
        /// </summary>
        internal virtual int SetSchedulingOrder(AnalyzedActivity analyzed, int counter, Comparison<AnalyzedActivity> comparison)
        {
            analyzed.SetScheduleOrder(++counter);

            return counter;
        }

        /// <summary>
        /// Each option check throws before any state changes. The checks enumerate Resources,
        /// Constraints and Activities directly, so all three must be set. Timenow and
        /// AnalyzedActivities come from Analyze, so Schedule must follow it.
        /// </summary>
        internal bool Schedule(Comparison<AnalyzedActivity> comparison = null,  DateTime? equalizeStart = null, DateTime? equalizeFinish = null)
        {
            if (!License.IsSkillsScheduleLicensed())
            {
                // Skillスケージューリングが許可されていない場合

                if (Resources.Any(res => res.ResType == ResourceType.Skill || res.ResType == ResourceType.EqualizedSkill))
                {
                    // Skillが含まれている場合はエラー
                    throw new LicenseOptionException(LicenseOption.Skills);
                }
            }

            if (!License.IsWorkContentsScheduleLicensed())
            {
                // 作業内容スケジューリングが許可されていない場合

                if (Resources.Any(res => res.ResType == ResourceType.WorkContents))
                {
                    // 作業内容が含まれている場合はエラー
                    throw new LicenseOptionException(LicenseOption.WorkContents);
                }
            }

            if (!License.IsSoftLogicLicensed())
            {
                // ソフトロジックが許可されていない場合

                if (Constraints.Any(con => con.MaxDuration.HasValue))
                {
                    // ソフトロジックをしようしている場合はエラー
                    throw new LicenseOptionException(LicenseOption.SoftLogic);
                }
            }

            if (!License.IsSplitLicensed())
            {
                // 分割スケージューリングが許可されていない場合

                if (Activities.Any(act => act.MaximumSplits > 1))
                {
                    // 分割情報が含まれている場合はエラー
                    throw new LicenseOptionException(LicenseOption.Split);
                }
            }

            EqualizedStart = equalizeStart ?? Timenow;
            // The finish is moved back by one time unit. Example: with a finish of 18:00 and a
            // unit of 1 hour, EqualizedFinish is 17:00.
            EqualizedFinish = (equalizeFinish ?? Finish).Add(-TimeUnit);

            // Numbering must come before the network is built, because activities are then
            // scheduled in ScheduleOrder.
            SetSchedulingOrders(comparison);
            CreateEmptyScheduledNetwork();

            // The dictionary must exist before the consumable resources are created and before any
            // activity is scheduled.
            SkillDictionary = Skills == null ? new Dictionary<Resource, Skill>() : Skills.ToDictionary(skill => skill.EquivalentResource);
            CreateConsumableResourcesForEqualizedSkills();

            // Scheduling happens one activity at a time, in the order from SetSchedulingOrders, so
            // earlier activities are placed before later ones.
            foreach (ScheduledActivity scheduled in ScheduledActivities.OrderBy(aa => aa.BaseActivity.ScheduleOrder))
            {
                scheduled.Schedule(this);
            }

            // Runs only after every activity has been scheduled, and only for constraints whose
            // status is Normal.
            foreach (ScheduledConstraint scheduledConstraint in ScheduledConstraints.Where(con => con.BaseConstraint.Status == ConstraintStatus.Normal))
            {
                scheduledConstraint.SetDurationConsistency();
            }
            
            // Reached only when no license exception is thrown, so a normal return is always true.
            return true;
        }

        /// <summary>
        /// Gives each alternative resource of an equalized skill one consumable resource for its
        /// total load. The resource copies the alternative's cost and gets a workability tied to
        /// this scheduler. The null check means a resource shared by several skills gets only one.
        /// Resources must be a list that accepts Add.
        /// </summary>
        private void CreateConsumableResourcesForEqualizedSkills()
        {
            if (Skills != null)
            {
                foreach (var skill in Skills.Where(skl => skl.EquivalentResource.ResType == ResourceType.EqualizedSkill))
                {
                    foreach (var alternative in skill.Alternatives.Where(alt => alt.Resource.TotalLoadResource == null))
                    {
                        alternative.Resource.TotalLoadResource = 
                            new Resource(ResourceType.Consumable, alternative.Resource.Cost, new Workability(this));

                        Resources.Add(alternative.Resource.TotalLoadResource);
                    }
                }
            }
        }

        private void CreateEmptyScheduledNetwork()
        {
            // Scheduled activities wrap analyzed activities, which in turn wrap the base
            // activities.
            ScheduledActivities = AnalyzedActivities.Select(aa => NewScheduledActivity(aa)).ToList();

            // Keyed by the base Activity, found through scheduled, then analyzed, then base, so
            // that constraint ends can be resolved.
            var activityToScheduledDictionary = ScheduledActivities.ToDictionary(sa => sa.BaseActivity.BaseActivity);

            ScheduledConstraints = new List<ScheduledConstraint>();
            // Only succeeding constraints are walked. Each analyzed constraint is therefore
            // created once and then registered on both of its end activities and in
            // ScheduledConstraints.
            foreach (var sca in ScheduledActivities.Where(sca => sca.BaseActivity.SucceedingConstraints != null))
            {
                foreach (var cons in sca.BaseActivity.SucceedingConstraints)
                {
                    var scheduledConstraint = StretchDelay
                        ? new StretchDelayScheduleConstraint(cons, TimeRange, sca,
                                activityToScheduledDictionary[cons.BaseConstraint.SucceedingActivity])
                        : new ScheduledConstraint(cons, TimeRange, sca,
                                activityToScheduledDictionary[cons.BaseConstraint.SucceedingActivity]);
                    scheduledConstraint.SucceedingActivity.PrecedingConstraints.Add(scheduledConstraint);
                    ScheduledConstraints.Add(scheduledConstraint);
                    sca.SucceedingConstraints.Add(scheduledConstraint);
                }
            }
        }

        /// <summary>
        /// Factory hook that lets subclasses supply their own scheduled activity type.
        /// </summary>
        internal virtual ScheduledActivity NewScheduledActivity(AnalyzedActivity analyzedActivity)
        {
            return new ScheduledActivity(analyzedActivity, null, TimeRange);
        }

        internal void SetResources(IList<Resource> resources)
        {
            Resources = resources;
        }

        internal void SetActivities(IList<Activity> activities)
        {
            Activities = activities;
        }

        internal void SetConstraints(IList<Constraint> constraints)
        {
            Constraints = constraints;
        }

        internal void SetSkills(IList<Skill> skills)
        {
            Skills = skills;
        }

        /// <summary>
        /// Peels the network from both ends in the manner of a topological sort. Constraints whose
        /// ends are missing are removed first. Phase one starts from activities with no incoming
        /// constraints. Phase two starts from activities not yet analyzed that have no outgoing
        /// constraints. Whatever constraints remain are in a cycle or blocked by one. Example: A→B,
        /// B→C, C→B, C→D. Phase one analyzes A, but B still has C→B. Phase two analyzes D, but C
        /// still has C→B. B→C and C→B end as Loop, so the method returns false.
        /// </summary>
        internal bool LoopCheck()
        {
            AnalyzedActivities = new List<AnalyzedActivity>();

            // Works on a copy, so removing dangling constraints leaves the caller's Constraints
            // list unchanged.
            var remainingConstraints = Constraints == null
                ? new List<Constraint>()
                : Constraints.ToList();

            AnalyzedConstraints = HandleDanlingConstraints(remainingConstraints, Activities);

            ConstraintLibrarian constraints = new ConstraintLibrarian(remainingConstraints);

            if (Activities != null)
            {
                {
                    // The Tuple flag marks that a predecessor was analyzed Forward, which forces
                    // this activity to Forward as well.
                    var activityList = new List<Tuple<Activity, bool>>(Activities.Where(
                            a => !constraints.GetBySucceeding(a).Any()).Select(act => new Tuple<Activity, bool>(act, false)));
            
                    while (activityList.Any())
                    {
                        // Taking the last entry makes the list act as a stack, so the walk runs
                        // depth-first.
                        var activity = activityList.Last();
                        activityList.Remove(activity);
                        AddToAnalyzedActivitiesWithSuccessors(constraints, activity.Item1, activity.Item2, activityList);
                    }
                }

                {
                    var analyzedActivityDictionary = AnalyzedActivities.ToDictionary(aa => aa.BaseActivity);
                    // Skips activities already analyzed in phase one. Such activities have had all
                    // their outgoing constraints removed, so they cannot be reached again here.
                    var activityList = new List<Tuple<Activity, bool>>(Activities.Where(
                            a => !analyzedActivityDictionary.ContainsKey(a) && !constraints.GetByPreceding(a).Any()).Select(
                            act => new Tuple<Activity, bool>(act, false)));

                    while (activityList.Any())
                    {
                        var activity = activityList.Last();
                        activityList.Remove(activity);
                        AddToAnalyzedActivitiesWithPredecessors(constraints, activity.Item1, activity.Item2,
                            activityList);
                    }
                }
            }

            // Constraints that neither phase removed are recorded as loops.
            HandleLoopConstraints(constraints.GetAll());

            // True only when every analyzed constraint is Normal, that is, when there is no
            // dangling or loop constraint.
            return !AnalyzedConstraints.Any(cons => cons.Status != ConstraintStatus.Normal);
        }

        /// <summary>
        /// A constraint is dangling when either end is null or is not in the activity list. Such
        /// constraints are removed from the given list and reported with Dangling status. ToList
        /// takes a snapshot, so removal does not disturb the enumeration. Duplicate activities make
        /// ToDictionary throw.
        /// </summary>
        private IList<AnalyzedConstraint> HandleDanlingConstraints(IList<Constraint> constraints, IList<Activity> activities)
        {
            var list = new List<AnalyzedConstraint>();
            var activityDictionary = activities.ToDictionary(act => act);

            foreach (var dangling in constraints.Where(cons => cons.PrecedingActivity == null || 
                            !activityDictionary.ContainsKey(cons.PrecedingActivity) ||
                            cons.SucceedingActivity == null || 
                            !activityDictionary.ContainsKey(cons.SucceedingActivity)).ToList())
            {
                AnalyzedConstraint analyzed = new AnalyzedConstraint(dangling, ConstraintStatus.Dangling);
                list.Add(analyzed);
                constraints.Remove(dangling);
            }

            return list;
        }

        /// <summary>
        /// Adds loop-flagged analyzed activities for constraint ends not yet analyzed, and records
        /// each constraint with Loop status. Then any activity still missing, for example one
        /// blocked behind a cycle, is also added with the loop flag.
        /// </summary>
        private void HandleLoopConstraints(ICollection<Constraint> loopConstraints)
        {
            foreach (var remainingConstraint in loopConstraints)
            {
                if (!AnalyzedActivities.Any(a => a.BaseActivity == remainingConstraint.PrecedingActivity))
                {
                    AnalyzedActivity precActivity = NewAnalyzedActivity(remainingConstraint.PrecedingActivity, true);
                    AnalyzedActivities.Add(precActivity);
                }

                if (!AnalyzedActivities.Any(a => a.BaseActivity == remainingConstraint.SucceedingActivity))
                {
                    AnalyzedActivity succActivity = NewAnalyzedActivity(remainingConstraint.SucceedingActivity, true);
                    AnalyzedActivities.Add(succActivity);
                }

                AnalyzedConstraint analyzedConstraint = new AnalyzedConstraint(remainingConstraint, ConstraintStatus.Loop);
                AnalyzedConstraints.Add(analyzedConstraint);
            }

            var alreadyCreated = new HashSet<Activity>(AnalyzedActivities.Select(a => a.BaseActivity));

            if (Activities != null)
            { 
                foreach (var a in Activities.Where(a => !alreadyCreated.Contains(a)))
                {
                    AnalyzedActivity analyzedActivity = NewAnalyzedActivity(a, true);
                    AnalyzedActivities.Add(analyzedActivity);
                }
            }
        }

        /// <summary>
        /// Analyzes the activity and turns its outgoing constraints into Normal analyzed
        /// constraints. Each successor is pushed onto the work list once its last remaining
        /// incoming constraint is gone, so every successor is pushed exactly once.
        /// </summary>
        private void AddToAnalyzedActivitiesWithSuccessors(ConstraintLibrarian constraints, Activity activity, bool forward, IList<Tuple<Activity, bool>> list)
        {
            var analyzed = NewAnalyzedActivity(activity, false, forward ? Direction.Forward : activity.Direction);
            AnalyzedActivities.Add(analyzed);

            var movingConstraints = constraints.GetByPreceding(activity);
            if (movingConstraints != null)
            {
                foreach (Constraint movingCons in movingConstraints.ToList())
                {
                    // Forward when the predecessor was analyzed Forward. Otherwise the constraint
                    // is ForwardConserved when the successor's own direction is Forward, and
                    // Backward when it is not.
                    AnalyzedConstraint analyzedCons = new AnalyzedConstraint(movingCons, ConstraintStatus.Normal)
                    {
                        Direction = analyzed.AnalyzedDirection == Direction.Forward ? Direction.Forward : 
                        movingCons.SucceedingActivity.Direction == Direction.Forward ? Direction.ForwardConserved : Direction.Backward
                    };
                    AnalyzedConstraints.Add(analyzedCons);
                    constraints.Remove(movingCons);

                    // The constraint has already been removed, so this is true when the successor
                    // has no incoming constraints left.
                    if (!constraints.GetBySucceeding(movingCons.SucceedingActivity).Any(c => c != movingCons))
                    {
                        list.Add(new Tuple<Activity, bool>(movingCons.SucceedingActivity, analyzed.AnalyzedDirection == Direction.Forward));
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of AddToAnalyzedActivitiesWithSuccessors. It walks incoming constraints and
        /// pushes a predecessor once its last outgoing constraint is removed.
        /// </summary>
        private void AddToAnalyzedActivitiesWithPredecessors(ConstraintLibrarian constraints, Activity activity, bool backward, IList<Tuple<Activity, bool>> list)
        {
            var analyzed = NewAnalyzedActivity(activity, false, backward ? Direction.Backward : activity.Direction);
            AnalyzedActivities.Add(analyzed);

            var movingConstraints = constraints.GetBySucceeding(activity);
            if (movingConstraints != null)
            {
                foreach (Constraint movingCons in movingConstraints.ToList())
                {
                    // Backward when this activity was analyzed Backward. Otherwise the constraint
                    // is BackwardConserved when the predecessor's own direction is Backward, and
                    // Forward when it is not.
                    AnalyzedConstraint analyzedCons = new AnalyzedConstraint(movingCons, ConstraintStatus.Normal)
                    {
                        Direction = analyzed.AnalyzedDirection == Direction.Backward ? Direction.Backward : 
                        movingCons.PrecedingActivity.Direction == Direction.Backward ? Direction.BackwardConserved : Direction.Forward
                    };
                    AnalyzedConstraints.Add(analyzedCons);
                    constraints.Remove(movingCons);

                    if (!constraints.GetByPreceding(movingCons.PrecedingActivity).Any(c => c != movingCons))
                    {
                        list.Add(new Tuple<Activity, bool>(movingCons.PrecedingActivity, analyzed.AnalyzedDirection == Direction.Backward));
                    }
                }
            }
        }

        /// <summary>
        /// Factory hook for subclasses. Loop activities use the default NoDirection.
        /// </summary>
        internal virtual AnalyzedActivity NewAnalyzedActivity(Activity baseActivity, bool loop, Direction direction = Direction.NoDirection)
        {
            return new AnalyzedActivity(baseActivity, loop, direction);
        }

        /// <summary>
        /// Hook that sets the order in which SetActivitiesToConstraints links constraints. The base
        /// version keeps insertion order.
        /// </summary>
        internal virtual IList<AnalyzedConstraint> SortedAnalyzedConstraints()
        {
            return AnalyzedConstraints;
        }

        /// <summary>
        /// A Forward constraint makes its predecessor decide its successor, and a Backward
        /// constraint does the reverse. Other directions add nothing here.
        /// </summary>
        internal virtual void SetDecisiveActivity(AnalyzedConstraint constraint)
        {
            if (constraint.Direction == Direction.Forward)
            {
                constraint.Succeedor.AddDecisiveActivity(constraint.Precedor);
            }

            if (constraint.Direction == Direction.Backward)
            {
                constraint.Precedor.AddDecisiveActivity(constraint.Succeedor);
            }
        }

        /// <summary>
        /// Links each constraint to both analyzed ends. Constraints with a null end, which are
        /// dangling, are skipped. The successor side is linked even when the predecessor is
        /// missing, but the decisive activity is set only when both ends exist.
        /// </summary>
        protected void SetActivitiesToConstraints()
        {
            Dictionary<Activity, AnalyzedActivity> analyzedActivityDictionary =
                AnalyzedActivities.ToDictionary(aa => aa.BaseActivity);
            foreach (AnalyzedConstraint cons in SortedAnalyzedConstraints())
            {
                if (cons.BaseConstraint.SucceedingActivity != null && cons.BaseConstraint.PrecedingActivity != null)
                {
                    AnalyzedActivity succeedingActivity;
                    if (analyzedActivityDictionary.TryGetValue(
                        cons.BaseConstraint.SucceedingActivity,
                        out succeedingActivity))
                    {
                        cons.Succeedor = succeedingActivity;
                        succeedingActivity.AddPreceedingConstraint(cons);

                        AnalyzedActivity precedingActivity;
                        if (analyzedActivityDictionary.TryGetValue(
                            cons.BaseConstraint.PrecedingActivity,
                            out precedingActivity))
                        {
                            cons.Precedor = precedingActivity;
                            precedingActivity.AddSucceedingConstraint(cons);

                            SetDecisiveActivity(cons);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Indexes the remaining constraints by their preceding activity and by their succeeding
        /// activity, so each constraint sits in two lists. Both ends must be non-null, because null
        /// dictionary keys throw. LoopCheck ensures this by removing dangling constraints first.
        /// </summary>
        private class ConstraintLibrarian
        {
            private IDictionary<Activity, IList<Constraint>> PrecedingDictionary;
            private IDictionary<Activity, IList<Constraint>> SucceedingDictionary;

            internal ConstraintLibrarian(IEnumerable<Constraint> constraints)
            {
                PrecedingDictionary = new Dictionary<Activity, IList<Constraint>>();
                SucceedingDictionary = new Dictionary<Activity, IList<Constraint>>();

                foreach (Constraint constraint in constraints)
                {
                    IList<Constraint> constraintList;
                    if (!PrecedingDictionary.TryGetValue(constraint.PrecedingActivity, out constraintList))
                    {
                        constraintList = new List<Constraint>();
                        PrecedingDictionary.Add(constraint.PrecedingActivity, constraintList);
                    }

                    constraintList.Add(constraint);

                    if (!SucceedingDictionary.TryGetValue(constraint.SucceedingActivity, out constraintList))
                    {
                        constraintList = new List<Constraint>();
                        SucceedingDictionary.Add(constraint.SucceedingActivity, constraintList);
                    }

                    constraintList.Add(constraint);
                }
            }

            /// <summary>
            /// Removes the constraint from both indexes so that the two lists stay consistent.
            /// </summary>
            internal void Remove(Constraint constraint)
            {
                IList<Constraint> constraints;
                if (PrecedingDictionary.TryGetValue(constraint.PrecedingActivity, out constraints))
                {
                    constraints.Remove(constraint);
                }

                if (SucceedingDictionary.TryGetValue(constraint.SucceedingActivity, out constraints))
                {
                    constraints.Remove(constraint);
                }
            }

            /// <summary>
            /// On a miss this returns a fresh empty list that is not stored, so adding to it
            /// changes nothing.
            /// </summary>
            internal IList<Constraint> GetByPreceding(Activity activity)
            {
                IList<Constraint> constraints;
                return PrecedingDictionary.TryGetValue(activity, out constraints) ? constraints : new List<Constraint>();
            }

            internal IList<Constraint> GetBySucceeding(Activity activity)
            {
                IList<Constraint> constraints;
                return SucceedingDictionary.TryGetValue(activity, out constraints) ? constraints : new List<Constraint>();
            }

            /// <summary>
            /// Collects constraints from the preceding index only, so each remaining constraint
            /// appears once.
            /// </summary>
            internal IList<Constraint> GetAll()
            {
                var list = new List<Constraint>();

                foreach (var constraintList in PrecedingDictionary.Values)
                {
                    list.AddRange(constraintList);
                }

                return list;
            }

        }


    }
}
