/*
 * Distinguishes setup work as its own scheduled activity type, passing every constructor argument
 * unchanged to the base.
 */
using System.Collections.Generic;

namespace ZalriTra.Caldavio
{
    class SetupScheduledActivity : ScheduledActivity
    {
        internal SetupScheduledActivity(AnalyzedActivity baseActivity, ICollection<Requirement> requirements,
            TimeRange timeRange)
            : base(baseActivity, requirements, timeRange)
        {
        }
    }
}
