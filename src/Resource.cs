/*
 * Holds a resource's type, cost, Workability table and an optional TotalLoadResource link;
 * IsSkills covers Skill and EqualizedSkill, and AddDate hands date arithmetic to Workability.
 */
using System;
namespace ZalriTra.Caldavio
{
  internal class Resource
  {
    internal ResourceType ResType { get; set; }
    internal decimal Cost { get; set; }
    internal Workability Workability { get; set; }
    internal Resource TotalLoadResource { get; set; }

        internal bool IsSkills => ResType == ResourceType.Skill || ResType == ResourceType.EqualizedSkill;

    /// <summary>
    /// Leaves Workability null until set, and AddDate dereferences it.
    /// </summary>
    internal Resource(ResourceType resType, decimal cost)
    {
      ResType = resType;
      Cost = cost;
    }

    internal Resource(ResourceType resType, decimal cost, Workability workability) : this(resType, cost)
    {
      Workability = workability;
    }

        public DateTime? AddDate(DateTime start, TimeSpan duration)
        {
            return Workability.AddDate(start, duration);
        }
  }
}
