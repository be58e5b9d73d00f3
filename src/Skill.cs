/*
 * Pairs an equivalent resource with its alternatives; ToString joins all their texts with slashes,
 * so A with alternatives B and C gives A/B/C, and no alternatives give A/.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    class Skill
    {
        internal Resource EquivalentResource { get; }
        internal ICollection<AlternativeResource> Alternatives { get; }

        internal Skill(Resource equivalentResource, ICollection<AlternativeResource> alternatives)
        {
            EquivalentResource = equivalentResource;
            Alternatives = alternatives;
        }

        public override string ToString()
        {
            return EquivalentResource.ToString() + "/"
                + string.Join("/", Alternatives.Select(alt => alt.ToString()));
        }
    }
}
