/*
 * Scheduling enumerations; a member without an explicit value is one more than the member before
 * it.
 */
using System.Xml.Serialization;

namespace ZalriTra.Caldavio
{
    public enum Breakability
    {
        Unbreakable = 0,
        Breakable
    }

    public enum ConstraintType
    {
        FS = 0,
        /// <summary>
        /// Implicitly 1, so SF is 2 and SS is 3.
        /// </summary>
        FF,
        SF,
        SS
    }

    public enum ConstraintStatus
    {
        Normal = 0,
        Dangling,
        Loop,
        DurationIncomplete,
        MaximumDurationExceeded,
        MaximumDurationIgnored
    }

    public enum Direction
    {
        Forward = 0,
        Backward,
        ForwardConserved,
        BackwardConserved,
        /// <summary>
        /// Set to 9, so 4 through 8 have no name.
        /// </summary>
        NoDirection = 9
    }

    public enum OverloadPlacement
    {
        OverloadInitial = 0,
        OverloadMinimum
    }

    public enum ProfileLimit
    {
        None = 0,
        RectangleOnly
    }

    public enum RequirementProfile
    {
        /// <summary>
        /// Numbering starts at 1, so Total is 2 and 0 names no member.
        /// </summary>
        Level = 1,
        Total
    }

    public enum LimitType
    {
        ResourceLimitedLogicStrict = 0,
        ResourceLimitedLogicLoose,
        TimeLimited
    }

    public enum ResourceType
    {
        Recurring = 0,
        Consumable,
        Skill,
        WorkContents,
        EqualizedSkill,
        /// <summary>
        /// Set to 9, not the 5 that would follow EqualizedSkill.
        /// </summary>
        Calendar = 9
    }

    public enum ScheduleStatus
    {
        PlacedWithoutOverload = 0,
        PlacedWithOverload,
        PlacementFailed,
        /// <summary>
        /// Set to 9, apart from the placed statuses at 0 through 2.
        /// </summary>
        Unplaced = 9
    }

    public enum StartEnd
    {
        Start = 0,
        End
    }
}
