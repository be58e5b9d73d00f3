/*
 * Exceptions that carry the Activity that caused them. The property and constructors are internal,
 * so code outside the assembly sees only the message. Both subclasses build their message from a
 * fixed MessageBase, a full-width colon and the activity's text, plus the requirement's text for
 * the skill-master case.
 */
using System;
using System.Runtime.Serialization;

namespace ZalriTra.Caldavio.Exceptions
{
    [Serializable()]
    public class CaldavioActivityException : Exception
    {
        internal Activity Activity { get; }

        internal CaldavioActivityException(string message, Activity activity) : base(message)
        {
            Activity = activity;
        }

        /// <summary>
        /// Restores only the base Exception state; Activity is not set here, so it is null after
        /// deserialization.
        /// </summary>
        protected CaldavioActivityException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable()]
    public class WorkContentsAndTotalRequirementException : CaldavioActivityException
    {
        public const string MessageBase = "作業内容必要資源と総量必要資源が混在しています";

        internal WorkContentsAndTotalRequirementException(Activity activity) : base($"{MessageBase}：{activity}", activity) { }
    }

    [Serializable()]
    public class SkillMasterNotFoundException : CaldavioActivityException
    {
        public const string MessageBase = "スキル資源のスキルマスタがありません";

        internal SkillMasterNotFoundException(Activity activity, Requirement requirement) : base($"{MessageBase}：{activity}/{requirement}", activity) { }
    }
}
