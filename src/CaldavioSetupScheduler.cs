/*
 * A scheduler that holds a replaceable setup manager and builds a SetupScheduledActivity for every
 * analyzed activity, passing null and the scheduler's TimeRange.
 */
using System;

namespace ZalriTra.Caldavio
{
  public class CaldavioSetupScheduler: CaldavioScheduler
  {
        protected CaldavioSetupManager SetupManager { get; private set; }

        public void SetSetupManager(CaldavioSetupManager setupManager)
        {
            SetupManager = setupManager;
    }

        public CaldavioSetupScheduler(DateTime start, DateTime end, TimeSpan timeUnit, bool stretchDelay, string licenseKey = null, string protectKey = null): base(start, end, timeUnit, stretchDelay, licenseKey, protectKey)
    {
    }

        /// <summary>
        /// Overrides the base factory, so no plain scheduled activity is created by this scheduler.
        /// </summary>
        internal override ScheduledActivity NewScheduledActivity(AnalyzedActivity analyzedActivity)
        {
            return new SetupScheduledActivity(analyzedActivity, null, TimeRange);
        }
  }
}
