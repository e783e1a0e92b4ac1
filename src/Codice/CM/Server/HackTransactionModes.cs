/*
 * Holds a process-wide static switch. Once it is activated, ActivityFrequencies returns short
 * intervals: 2000 ms for thread sleep and cleanup and 4000 ms for loading users, instead of 30000,
 * 60000 and 300000 ms.
 */
namespace Codice.CM.Server
{
   public class HackTransactionMode
   {
      public static void Activate()
      {
         mbHackTransactionValues = true;
      }

      public static bool Active()
      {
         return mbHackTransactionValues;
      }

      /// <summary>
      /// No method resets this flag, so activation lasts for the rest of the process.
      /// </summary>
      static bool mbHackTransactionValues = false;
   }

   public class ActivityFrequencies
   {
      const int THREAD_SLEEP_TIME = 30000;
      const int CLEANUP_FREQUENCY = 60000;
      const int USER_INFO_FREQUENCY = 300000;
      const int SHORT_TESTING_TIME  = 2000;

      public static int GetThreadSleepTime()
      {
         if (HackTransactionMode.Active())
            return SHORT_TESTING_TIME;
         return THREAD_SLEEP_TIME;
      }

      public static int GetCleanupFrequency()
      {
         if (HackTransactionMode.Active())
            return SHORT_TESTING_TIME;
         return CLEANUP_FREQUENCY;
      }

      public static int GetLoadUsersFrequency()
      {
         if (HackTransactionMode.Active())
            return 2 * SHORT_TESTING_TIME;
         return USER_INFO_FREQUENCY;
      }
   }
}
