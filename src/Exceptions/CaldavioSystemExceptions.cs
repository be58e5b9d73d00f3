/*
 * Three exceptions whose message is a fixed MessageBase; LicenseOptionException adds the offending
 * option after a full-width colon. Program catches LicenseException around the scheduler's
 * constructor.
 */
using System;
using ZalriTra.Caldavio.License;

namespace ZalriTra.Caldavio.Exceptions
{
    [Serializable()]
    public class OutOfStackMemoryException : Exception
    {
        public const string MessageBase = "再帰計算のスタックが上限を超えました";

        internal OutOfStackMemoryException() : base(MessageBase) { }
    }

    [Serializable()]
    public class LicenseException : Exception
    {
        public const string MessageBase = "有効なライセンスがありません";

        internal LicenseException() : base(MessageBase) { }
    }

    [Serializable()]
    public class LicenseOptionException : Exception
    {
        public const string MessageBase = "ライセンスされていないオプションが使われています";

        internal LicenseOptionException(LicenseOption option) : base($"{MessageBase}：{option}") { }
    }
}
