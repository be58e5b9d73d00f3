/*
 * Holds an ordering link between two activities, with its type, duration, optional maximum gap and
 * requirements. The constructor sets only the two activities, so the other properties keep their
 * defaults until assigned, and Requirements stays null.
 */
using System;
using System.Collections.Generic;

namespace ZalriTra.Caldavio
{
    class Constraint
    {
        internal Constraint(Activity predecesor, Activity successor)
        {
            PrecedingActivity = predecesor;
            SucceedingActivity = successor;
        }

        internal Activity PrecedingActivity { get; set; }
        internal Activity SucceedingActivity { get; set; }
        internal ConstraintType ConstraintType { get; set; }
        internal TimeSpan Duration { get; set; }
        /// <summary>
        /// Specifies the max duration allowed between the precedingActivity and succeedingActivity.
        /// </summary>
        internal TimeSpan? MaxDuration { get; set; }

        internal ICollection<Requirement> Requirements { get; set; }
        
        public override string ToString()
        {
            // Yields text such as "A-B" from the two activities' own strings.
            return PrecedingActivity.ToString() + "-" + SucceedingActivity.ToString();
        }
    }
}
