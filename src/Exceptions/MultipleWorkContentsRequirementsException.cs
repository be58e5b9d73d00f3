/*
 * Exception for an activity that has more than one work-contents requirement; only this assembly
 * can build it. Its message is MessageBase, a full-width colon, then the activity's string form.
 */
using System;
using System.Runtime.Serialization;

namespace ZalriTra.Caldavio.Exceptions {

	[Serializable]
    public class MultipleWorkContentsRequirementsException : CaldavioActivityException {

		public const string MessageBase = "作業内容必要資源が複数あります";

		internal MultipleWorkContentsRequirementsException(Activity activity) : base($"{MessageBase}：{activity}", activity) {
        }

        #region serialization

        /// <summary>
        /// No fields of its own exist, so deserialization and GetObjectData only defer to the base
        /// type.
        /// </summary>
        public MultipleWorkContentsRequirementsException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
        #endregion
    }
}
