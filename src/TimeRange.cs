/*
 * Splits time into Length slots of TimeUnit from Start, where slot i begins at Start + i units.
 * Helpers convert between dates, slot indexes and unit counts through minutes. Push rounds up to a
 * slot boundary, Pull rounds down, and both return null outside the range. The copy constructor
 * lets Workability reuse the same grid.
 */
using System;
using ZalriTra.Caldavio.Exceptions;

namespace ZalriTra.Caldavio {
    /// <summary>
    /// 時間範囲
    /// </summary>
    public class TimeRange {
        /// <summary>
        /// 開始時刻
        /// </summary>
        internal DateTime Start { get; set; }
        /// <summary>
        /// 時間単位数
        /// </summary>
        public int Length { get; }
        /// <summary>
        /// 時間単位
        /// </summary>
        internal TimeSpan TimeUnit { get; set; }
        /// <summary>
        /// 終了時刻
        /// </summary>
        internal DateTime Finish => Start.AddTicks((Length - 1) * TimeUnit.Ticks);

        internal TimeRange(DateTime start, DateTime end, TimeSpan timeUnit) {
            if (start >= end) {
                throw new ArgumentException("開始日時＜終了日時でなければなりません");
            }
            if (timeUnit <= TimeSpan.Zero) {
                throw new ArgumentException("時間単位は正でなければなりません");
            }
            Start = start;
            TimeUnit = timeUnit;
            // Slot count is the span rounded up to whole units, plus one. Example: 9:00 to 10:10
            // with 30-minute units gives ceil(70/30) = 3, so Length is 4. Finish is then 10:30,
            // the start of the last slot.
            Length = Convert.ToInt32(Math.Ceiling((double)end.Subtract(start).Ticks / timeUnit.Ticks)) + 1;
        }

        protected TimeRange(TimeRange timeRange) {
            Start = timeRange.Start;
            TimeUnit = timeRange.TimeUnit;
            Length = timeRange.Length;
        }

        /// <summary>
        /// 任意の時刻から、時間幅いっぱいに時を進める 2010/7/16 9:31 -> 2010/7/16 10:00(外側)
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        internal virtual DateTime? Push(DateTime? src) {
            if (!src.HasValue) {
                return null;
            }
            var srcOffsetMinutes = src.Value.Subtract(Start).TotalMinutes;
            var offsetUnit = srcOffsetMinutes / TimeUnit.TotalMinutes;
            // The test uses the fractional offset, so any time inside the last slot still counts
            // as in range.
            if (offsetUnit < 0 || offsetUnit >= Length) {
                return null;
            }

            // Example: Start 9:00, unit 60 minutes, 9:31 gives an offset of about 0.52. That
            // rounds up to 1, so the result is 10:00. A time already on a boundary is returned
            // unchanged.
            var ceiledUnit = Convert.ToInt32(Math.Ceiling(offsetUnit));
            return Start.AddMinutes(ceiledUnit * TimeUnit.TotalMinutes);
        }

        /// <summary>
        /// 任意の時刻から、時間幅いっぱいに時を戻す 2010/7/16 9:59 -> 2010/7/16 9:00
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        internal virtual DateTime? Pull(DateTime src) {
            // Floors to the start of the slot containing src. Example: 9:59 with hourly units from
            // 9:00 gives slot 0, which is 9:00.
            var flooredUnit = Math.Floor(src.Subtract(Start).TotalMinutes / TimeUnit.TotalMinutes);
            if (flooredUnit < 0 || flooredUnit >= Length) {
                return null;
            }
            var offset = flooredUnit * TimeUnit.TotalMinutes;
            return Start.AddMinutes(offset);
        }

        /// <summary>
        /// Date -> 配列index へ変換
        /// </summary>
        public int ConvDate2Index(DateTime src) {
            // No range check is made, so the index can be negative or at least Length. Callers
            // must test it before indexing.
            return Convert.ToInt32(Math.Floor(src.Subtract(Start).TotalMinutes / TimeUnit.TotalMinutes));
        }

        /// <summary>
        /// 配列index -> Date へ変換
        /// </summary>
        internal DateTime? ConvIndex2Date(int index, StartEnd startEnd) {
            if (index < 0 || index >= Length) {
                return null;
            }
            // End gives the next slot's start, so the end of slot i equals the start of slot i+1.
            return Start.AddMinutes(TimeUnit.TotalMinutes * (index + (startEnd == StartEnd.Start ? 0 : 1)));
        }

        /// <summary>
        /// TimeSpanをTimeUnit単位へ変換
        /// </summary>
        internal int TimeSpan2TimeUnits(TimeSpan timeSpan) {
            // Magnitude is rounded up and sign kept. Example: minus 90 minutes with 60-minute
            // units gives -2. Zero gives 0.
            return Math.Sign(timeSpan.TotalMinutes) * Convert.ToInt32(Math.Ceiling(Math.Abs(timeSpan.TotalMinutes) / TimeUnit.TotalMinutes));
        }

        /// <summary>
        /// units単位のTimeSpanに変換
        /// </summary>
        internal TimeSpan TimeUnits2TimeSpan(int units) {
            return new TimeSpan(TimeUnit.Ticks * units);
        }

        /// <summary>
        /// 負荷率を反映した期間取得
        /// </summary>
        internal TimeSpan GetDuration(TimeSpan baseDuration, decimal ratio) {
            int baseTimeUnits = TimeSpan2TimeUnits(baseDuration);
            // Units are scaled by ratio and rounded up. Example: 90 minutes at 60-minute units is
            // 2 units. With ratio 1.2 that becomes 2.4, rounded to 3, which is 3 hours.
            return TimeUnits2TimeSpan(Convert.ToInt32(Math.Ceiling(baseTimeUnits * ratio)));
        }
    }
}
