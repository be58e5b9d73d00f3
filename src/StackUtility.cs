/*
 * Counts the frames on the current call stack and throws OutOfStackMemoryException past 1100.
 * Recursive callers then stop with a catchable exception before the stack overflows.
 */
using ZalriTra.Caldavio.Exceptions;

namespace ZalriTra.Caldavio {

    /// <summary>
    /// 再帰計算のスタック溢れ対策
    /// </summary>
    internal static class StackUtility {

        private const int SafeStackFlames = 1100;

        internal static int GetStackFrameCount() {
            return new System.Diagnostics.StackTrace().FrameCount;
        }

        internal static void Check() {
            if (GetStackFrameCount() > SafeStackFlames) {
                throw new OutOfStackMemoryException();
            }
        }
    }
}
