/*
 * Wraps an optional delegate that picks a setup activity for a preceding activity, a succeeding
 * activity and a resource; GetSetup returns null when no delegate was given.
 */
using System;

namespace ZalriTra.Caldavio
{
  public class CaldavioSetupManager
  {
        private Func<Activity, Activity, Resource, Activity> InnerManager { get; }

        internal CaldavioSetupManager(Func<Activity, Activity, Resource, Activity> innerManager)
    {
      InnerManager = innerManager;
    }

        internal Activity GetSetup(Activity precedor, Activity successor, Resource resource)
        {
            if (InnerManager is null)
        {
            return null;
        }
      return InnerManager(precedor, successor, resource);
    }
  }
}
