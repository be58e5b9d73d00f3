/*
 * Lets analysed activities with soft ordering be merged into shared groups. Each instance starts
 * in a group holding only itself, and TryAddPreceder and TryAddSucceeder record outside neighbours
 * on that group. MoveAllLoopingsToMembers pulls in activities that appear on both sides, while
 * IsPreceeding walks succeeders and hands each preceding chain it finds to JoinSoftLogicGroup.
 * Members of one group share a single SoftLogicGroup object, and joining leaves both activities
 * with equal DecisiveActivities content that contains no group member.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    internal class SoftLogicAnalyzedActivity : AnalyzedActivity
    {
        internal SoftLogicAnalyzedActivity(Activity baseActivity, bool loop, Direction direction = Direction.NoDirection) :
            base(baseActivity, loop, direction)
        {
            // Property initialisers run before this body, so the new group already exists and
            // receives this activity as its first member.
            SoftLogicGroup.Members.Add(this);
        }

        internal SoftLogicGroup SoftLogicGroup { get; private set; } = new SoftLogicGroup();

        /// <summary>
        /// Set-style insert: a duplicate returns false and changes nothing. The group object is
        /// shared, so the neighbour is recorded for every member at once; TryAddPreceder works the
        /// same way.
        /// </summary>
        internal bool TryAddSucceeder(AnalyzedActivity succeeder)
        {
            if (!SoftLogicGroup.Succeeders.Contains(succeeder))
            {
                SoftLogicGroup.Succeeders.Add(succeeder);
                return true;
            }
            return false;
        }

        internal bool TryAddPreceder(AnalyzedActivity preceder)
        {
            if (!SoftLogicGroup.Preceders.Contains(preceder))
            {
                SoftLogicGroup.Preceders.Add(preceder);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An activity that both precedes and succeeds the group forms a loop with it, so it
        /// becomes a member: it is removed from each current member's DecisiveActivities, taken off
        /// both neighbour lists and pointed at this group. The ToList snapshot is needed because
        /// the loop edits those lists, and the cast throws InvalidCastException for a looping
        /// activity that is not soft-logic.
        /// </summary>
        internal void MoveAllLoopingsToMembers()
        {
            foreach (var looping in SoftLogicGroup.Preceders.Intersect(SoftLogicGroup.Succeeders).ToList())
            {
                var member = (SoftLogicAnalyzedActivity)looping;
                SoftLogicGroup.Members.ForEach(saa => saa.RemoveFromDecisiveActivities(looping));
                SoftLogicGroup.Members.Add(member);
                SoftLogicGroup.Preceders.Remove(looping);
                SoftLogicGroup.Succeeders.Remove(looping);
                member.SoftLogicGroup = SoftLogicGroup;
            }
        }

        internal void RemoveFromDecisiveActivities(AnalyzedActivity removing)
        {
            if (DecisiveActivities.Contains(removing)) DecisiveActivities.Remove(removing);
        }

        /// <summary>
        /// True when the candidate's group already holds one of this group's preceders. Otherwise
        /// it gathers the succeeders of all the candidate's group members, without repeats, and
        /// recurses on each one. Every one found to precede is merged into this group along the
        /// way, and the result is true if any was; a candidate that is not soft-logic gives false.
        /// </summary>
        internal bool IsPreceeding(AnalyzedActivity candidate)
        {
            if (candidate is SoftLogicAnalyzedActivity)
            {
                var sCandidate = candidate as SoftLogicAnalyzedActivity;
                if (sCandidate.SoftLogicGroup.Members
                    .Any(mem => SoftLogicGroup.Preceders.Contains(mem)))
                    return true;

                // Aggregate concatenates the lists pairwise and throws if the member list is
                // empty.
                var group = sCandidate.SoftLogicGroup.Members.Select(mem => mem.SoftLogicGroup.Succeeders)
                    .Aggregate((x, y) => x.Concat(y).ToList()).Distinct();
                var ret = false;
                foreach (var cand in group)
                {
                    if (IsPreceeding(cand))
                    {
                        JoinSoftLogicGroup(cand);
                        ret = true;
                    }
                }
                return ret;
            }
            return false;
        }

        /// <summary>
        /// Merges the other group into this one, repoints all its members here, then reconciles
        /// DecisiveActivities, where Except also removes repeats. A side without a list takes the
        /// other's entries minus group members, and when both exist this side's entries are
        /// appended to the other's first. Example: this [X, M] and other [Y], with M a member, both
        /// end as [Y, X]. Activities that are not soft-logic are ignored.
        /// </summary>
        internal override void JoinSoftLogicGroup(AnalyzedActivity activityToJoin)
        {
            if (activityToJoin is SoftLogicAnalyzedActivity)
            {
                var asAna = (SoftLogicAnalyzedActivity)activityToJoin;
                SoftLogicGroup.Union(asAna.SoftLogicGroup);
                asAna.SoftLogicGroup.Members.ForEach(saa => saa.SoftLogicGroup = SoftLogicGroup);
                if (DecisiveActivities == null)
                {
                    if (activityToJoin.DecisiveActivities == null)
                    {
                        // With no list on either side both start empty; the final line replaces
                        // the shared instance with a copy.
                        SetDecisiveActivities(new List<AnalyzedActivity>());
                        activityToJoin.SetDecisiveActivities(DecisiveActivities);
                    }
                    else SetDecisiveActivities(activityToJoin.DecisiveActivities.Except(SoftLogicGroup.Members).ToList());
                }
                else
                {
                    if (activityToJoin.DecisiveActivities == null)
                        SetDecisiveActivities(DecisiveActivities.Except(SoftLogicGroup.Members).ToList());
                    else
                    {
                        activityToJoin.DecisiveActivities.AddRange(DecisiveActivities.Except(SoftLogicGroup.Members));
                        SetDecisiveActivities(activityToJoin.DecisiveActivities.Except(SoftLogicGroup.Members).ToList());
                    }
                }
                activityToJoin.SetDecisiveActivities(DecisiveActivities.ToList());
            }
        }
    }
}
