/*
 * Two enumerations naming kinds of alternative group and orderings of delay and alternative steps.
 */
namespace ZalriTra.Caldavio
{
    public enum AlternativeGroupType
    {
        None = 0,
        Linked = 1,
        Exclusive = 2,
        Child = 3
    }

    public enum AlternativePattern
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 names no member.
        /// </summary>
        Delay = 1,
        Alternative = 2,
        AlternativeDelay = 3,
        DelayAlternative = 4
    }
}
