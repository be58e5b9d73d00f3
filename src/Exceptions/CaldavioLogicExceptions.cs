/*
 * Defines an activity exception whose message is the fixed base text, a full-width colon, then the
 * activity.
 */
using System;

namespace ZalriTra.Caldavio.Exceptions
{
    [Serializable()]
    public class WorkContentsAndSplitException : CaldavioActivityException
    {
        public const string MessageBase = "作業内容必要資源とスプリット必要資源が混在しています";

        /// <summary>
        /// Internal, so only this assembly can construct it; the activity is also handed to the
        /// base constructor.
        /// </summary>
        internal WorkContentsAndSplitException(Activity activity) : base($"{MessageBase}：{activity}", activity) { }
    }
}
