/*
 * Exception for an activity that has both a skill requirement and a work-contents requirement. The
 * message is MessageBase, a full-width colon, then the activity's string form.
 */
using System;
using System.Runtime.Serialization;

namespace ZalriTra.Caldavio.Exceptions {

	[Serializable]
    public class SkillAndWorkContentsRequirementsException : CaldavioActivityException {

		public const string MessageBase = "スキル資源の必要資源と作業内容必要資源があります";

		internal SkillAndWorkContentsRequirementsException(Activity activity) : base($"{MessageBase}：{activity}", activity) {
		}

		#region serialization

		/// <summary>
		/// No fields of its own exist, so both serialization members only pass through to the base
		/// type.
		/// </summary>
		public SkillAndWorkContentsRequirementsException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);
		}
		#endregion
	}
}
