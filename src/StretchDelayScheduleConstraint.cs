/*
 * Scheduled constraint whose only added rule is its max-duration test. That test reports a break
 * just when both values are present and the interval is strictly longer than MaxDuration.
 */
namespace ZalriTra.Caldavio {
    /// <summary>
    /// 遅延制約の延長
    /// </summary>
    internal class StretchDelayScheduleConstraint : ScheduledConstraint {

        internal StretchDelayScheduleConstraint(AnalyzedConstraint baseConstraint, TimeRange timeRange, ScheduledActivity precedingActivity, ScheduledActivity succeedingActivity) : base(baseConstraint, timeRange, precedingActivity, succeedingActivity) {
        }

        /// <summary>
        /// 最大遅延に抵触していればtrue
        /// </summary>
        internal override bool IsMaxDurationBroken() {
            if (!MaxDuration.HasValue) {
                return false;
            }
            if (!Interval.HasValue || !MaxDuration.HasValue) {
                return false;
            }
            // The comparison is strict: an interval equal to MaxDuration is not broken.
            return Interval > MaxDuration;
        }
    }
}
