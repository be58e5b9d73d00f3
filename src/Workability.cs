/*
 * Attaches a quantity to each slot of a TimeRange grid, where a positive value marks the slot as
 * workable. Date arithmetic on top of the grid counts only workable slots. Push and Pull are
 * overridden to skip over non-workable stretches. SetQty and AddQty clip their ranges to the grid,
 * and GetQty returns zero outside it.
 */
using System;
using ZalriTra.Caldavio.Exceptions;

namespace ZalriTra.Caldavio {
    /// <summary>
    /// 勤務可能情報
    /// </summary>
    internal class Workability : TimeRange {

        internal decimal[] Qty { get; private set; }

        internal Workability(TimeRange timeRange) : base(timeRange) {
            // A new array is made for every instance, so grids copied through this constructor
            // start all zero and share no quantities.
            Qty = new decimal[Length];
        }

        internal Workability(CaldavioScheduler scheduler) : this(scheduler.TimeRange) {
        }

        /// <summary>
        /// startから勤務可能時間を数え、durationに達したときの時刻を返す
        /// </summary>
        public DateTime? AddDate(DateTime start, TimeSpan duration) {
            // Both the start index and the unit count come from the rounding helpers, so a partial
            // duration counts as a whole slot.
            int startIndex = ConvDate2Index(start), units = TimeSpan2TimeUnits(duration);
            // Forward: each workable slot reached uses up one unit. Example: Qty [1,0,1,1], start
            // slot 0, two units. Slot 0 counts, slot 1 is skipped, slot 2 counts, so the result is
            // the start of slot 3.
            if (units >= 0) {
                while (units > 0) {
                    if (startIndex >= Qty.Length) {
                        return null;
                    }
                    if (startIndex >= 0 && Qty[startIndex] > 0) {
                        units--;
                    }
                    startIndex++;
                }
            } else {
                // Backward: the slot just before the index is tested. From slot 3 with -2 units on
                // the same Qty, slots 2 and 0 count, and the result is slot 0's start. Reaching
                // index 0 with units left gives null.
                while (units < 0) {
                    if (startIndex < 1) {
                        return null;
                    }
                    if (startIndex <= Qty.Length && Qty[startIndex - 1] > 0) {
                        units++;
                    }
                    startIndex--;
                }
            }
            // If the index lands at Length, ConvIndex2Date returns null even when all units were
            // used up.
            return ConvIndex2Date(startIndex, StartEnd.Start);
        }

        public DateTime? AddDate(DateTime? start, TimeSpan? duration) {
            if (!start.HasValue || !duration.HasValue) {
                return null;
            }
            return AddDate(start.Value, duration.Value);
        }

        /// <summary>
        /// startからendまでのTimeSpanを求める
        /// </summary>
        public TimeSpan SubtractDate(DateTime end, DateTime start) {
            // Counts workable slots from start's slot up to, but not including, end's slot,
            // clipped to the grid. Reversed arguments give the negated span.
            if (end < start) {
                return -SubtractDate(start, end);
            }

            int endIndex = ConvDate2Index(end), startIndex = ConvDate2Index(start);
            TimeSpan result = TimeSpan.Zero;
            for (int i = Math.Max(startIndex, 0); i < Math.Min(endIndex, Length); i++) {
                if (Qty[i] > 0) {
                    result = result.Add(TimeUnit);
                }
            }
            return result;
        }

        public Workability Multiplies(Workability workability) {
            // The result is a new, zeroed array on the same grid. Slots past the shorter of the
            // two lengths stay zero.
            Workability result = new Workability(this);
            for (int i = 0; i < Math.Min(Length, workability.Length); i++) {
                result.Qty[i] = Qty[i] * workability.Qty[i];
            }
            return result;
        }

        public void SetQty(DateTime when, decimal qty) {
            var index = ConvDate2Index(when);
            if (index < 0 || index >= Length) {
                return;
            }
            Qty[index] = qty;
        }

        public void SetQty(DateTime start, DateTime end, decimal qty) {
            int startIndex = Math.Max(ConvDate2Index(start), 0);
            // Unlike SubtractDate, the slot containing end is included, because the loop runs up
            // to and including endIndex.
            int endIndex = Math.Min(ConvDate2Index(end), Length - 1);
            for (int i = startIndex; i <= endIndex; i++) {
                Qty[i] = qty;
            }
        }
        public void AddQty(DateTime start, DateTime end, decimal qty) {
            int startIndex = Math.Max(ConvDate2Index(start), 0);
            int endIndex = Math.Min(ConvDate2Index(end), Length - 1);
            for (int i = startIndex; i <= endIndex; i++) {
                Qty[i] += qty;
            }
        }

        public decimal GetQty(DateTime when) {
            var index = ConvDate2Index(when);
            if (index < 0 || index >= Length) {
                return decimal.Zero;
            }
            return Qty[index];
        }
        public void ResetQty() {
            for (int i = 0; i < Length; i++) {
                Qty[i] = 0;
            }
        }

        /// <summary>
        /// 制約pushも実装
        /// </summary>
        internal override DateTime? Push(DateTime? src) {
            if (!src.HasValue) {
                return null;
            }
            var index = ConvDate2Index(src.Value);
            if (index < 0 || index >= Length) {
                return null;
            }
            // A workable slot rounds up through the base rule, to the next boundary. Otherwise the
            // code scans forward to the start of the next workable slot, or returns null if there
            // is none.
            if (Qty[index] > 0) {
                return base.Push(src);
            }
            while (++index < Length) {
                if (Qty[index] > 0) {
                    return ConvIndex2Date(index, StartEnd.Start);
                }
            }
            return null;
        }

        /// <summary>
        /// 制約pullも実装
        /// </summary>
        internal override DateTime? Pull(DateTime src) {
            var index = ConvDate2Index(src);
            if (index < 0 || index >= Length) {
                return null;
            }
            // A workable slot floors to its own start. Otherwise the code scans backward and
            // returns the end of the nearest earlier workable slot, or null if there is none.
            if (Qty[index] > 0) {
                return base.Pull(src);
            }
            while (--index >= 0) {
                if (Qty[index] > 0) {
                    return ConvIndex2Date(index, StartEnd.End);
                }
            }
            return null;
        }
    }
}
