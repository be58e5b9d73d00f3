/*
 * Holds one soft-logic group: its member activities plus the outside activities that precede or
 * succeed it, with Union merging another group into this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Caldavio
{
    internal class SoftLogicGroup
    {
        /// <summary>
        /// Example: members [A] and preceders [B], joined with members [B], give members [A, B] and
        /// no preceders; repeated members are not removed.
        /// </summary>
        internal void Union(SoftLogicGroup anotherGroup)
        {
            Members.AddRange(anotherGroup.Members);
            Preceders.AddRange(anotherGroup.Preceders);
            Preceders.RemoveAll(ana => Members.Contains(ana));
            Succeeders.AddRange(anotherGroup.Succeeders);
            Succeeders.RemoveAll(ana => Members.Contains(ana));
        }

        internal List<SoftLogicAnalyzedActivity> Members { get; private set; } = new List<SoftLogicAnalyzedActivity>();
        internal List<AnalyzedActivity> Preceders { get; private set; } = new List<AnalyzedActivity>();
        internal List<AnalyzedActivity> Succeeders { get; private set; } = new List<AnalyzedActivity>();
    }
}
