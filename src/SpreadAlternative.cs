/*
 * Builds every way to staff an activity's skill requirements, with one alternative resource per
 * requirement. The builder picks the first requirement whose resource has a skill and recurses on
 * the rest. A combination list can then be reordered by equalizing cost.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ZalriTra.Caldavio.Exceptions;

namespace ZalriTra.Caldavio {
    /// <summary>
    /// 拡張必要資源
    /// </summary>
    internal class SpreadAlternative {

        internal AlternativeResource AlternativeResource { get; }
        internal Requirement SkillRequirement { get; }

        internal SpreadAlternative(AlternativeResource alternativeResource, Requirement skillRequirement) {
            AlternativeResource = alternativeResource;
            SkillRequirement = skillRequirement;
        }

        internal static IEnumerable<IEnumerable<SpreadAlternative>> CartesianProduct(
            IEnumerable<Requirement> skillRequirements,
            IDictionary<Resource, Skill> skillDict,
            IDictionary<object, AlternativeGroupCriteria> alternativeGroupDict, bool noAlternative) {
            // Base case: zero factors give exactly one empty combination, so callers always get at
            // least one element here. Requirements whose resource has no skill entry are skipped.
            if (skillRequirements == null || skillDict == null || !skillRequirements.Any(req => skillDict.ContainsKey(req.Resource))) {
                return new IEnumerable<SpreadAlternative>[] { new SpreadAlternative[] { } };
            }

            var requirement = skillRequirements.First(req => skillDict.ContainsKey(req.Resource));
            var skill = skillDict[requirement.Resource];

            // Recursion depth equals the number of skill requirements. Each combination lists
            // later requirements first and this one last. If this requirement yields no
            // alternatives, the whole result is empty. Example: 2 and 3 alternatives give 6
            // combinations.
            var partialResult = CartesianProduct(skillRequirements.SkipWhile(req => req != requirement).Skip(1), skillDict, alternativeGroupDict, noAlternative);
            var result = new List<IEnumerable<SpreadAlternative>>();
            foreach (var partialElement in partialResult) {
                foreach (var alternative in GetAlternatives(noAlternative, requirement, alternativeGroupDict, skill, partialElement)) {
                    var l = new List<SpreadAlternative>();
                    l.AddRange(partialElement);
                    var spreadAlternative = new SpreadAlternative(alternative, requirement);
                    l.Add(spreadAlternative);
                    result.Add(l);
                }
            }
            return result;
        }


        internal static IEnumerable<IEnumerable<SpreadAlternative>> GetEqualizingOrderedAlternatives(CaldavioScheduler scheduler, IEnumerable<IEnumerable<SpreadAlternative>> source) {
            // A combination's score is the sum of costs for its equalized-skill entries only.
            // OrderByDescending is stable, so combinations with equal scores keep their input
            // order.
            return source.OrderByDescending(alts => alts.Where(spa => spa.SkillRequirement.Resource.ResType == ResourceType.EqualizedSkill).Sum(spa => spa.GetEqualizingCost(scheduler)));
        }

        private decimal GetEqualizingCost(CaldavioScheduler scheduler) {
            var tlr = AlternativeResource.Resource.TotalLoadResource;
            // The cost is the resource's cost times the change in workability quantity. That
            // change runs from one time unit before the equalized start to the equalized finish.
            // GetQty gives zero outside the grid.
            return tlr.Cost * (tlr.Workability.GetQty(scheduler.EqualizedFinish) - tlr.Workability.GetQty(scheduler.EqualizedStart.Add(-scheduler.TimeUnit)));
        }

        private static IEnumerable<AlternativeResource> GetAlternatives(bool noAlternative, Requirement requirement, IDictionary<object, AlternativeGroupCriteria> alternativeGroupDict, Skill skill, IEnumerable<SpreadAlternative> partialElement) {
            // Only the alternative with the lowest Priority is kept. Among ties, the first one
            // listed wins because OrderBy is stable.
            if (noAlternative) {
                return skill.Alternatives.OrderBy(x => x.Priority).Take(1);
            }
            // Group criteria apply only when the group's Core key is in the dictionary. Otherwise
            // the code falls through to all alternatives in ascending Priority.
            if (requirement.AlternativeGroup != null && alternativeGroupDict.TryGetValue(requirement.AlternativeGroup.Core, out _)) {
                return requirement.AlternativeGroup.ApplyCriteria(skill.Alternatives, requirement.AlternativeGroup.Type, alternativeGroupDict);
            }
            return skill.Alternatives.OrderBy(x => x.Priority);
        }

        public override string ToString() {
            return $"{SkillRequirement}/{AlternativeResource}";
        }
    }
}
