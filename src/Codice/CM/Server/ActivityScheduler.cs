/*
 * Runs registered periodic jobs on one background thread, using a single process-wide instance
 * that Get creates lazily. RegisterActivity and UnregisterActivity change a shared list under the
 * list's own lock. ThreadProc loops: it waits while paused, runs the due jobs from a snapshot of
 * the list, then sleeps for at most one second on mFinishedLock. Pause, Restart and Finish set a
 * flag under mFinishedLock and pulse it, so the sleeping thread reacts without waiting out its
 * timeout. Start must be called to launch the thread. Finish waits up to 15 seconds for the
 * thread, then interrupts it, then empties the list.
 */
using System;
using System.Collections;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
  public class ActivityScheduler
  {
    /// <summary>
    /// Creates the instance on first use, and the constructor registers the stats job. The thread
    /// does not run until Start is called.
    /// </summary>
    public static ActivityScheduler Get()
    {
      if (mInstance == null)
        mInstance = new ActivityScheduler();

      return mInstance;
    }

    /// <summary>
    /// Does nothing if Get was never called, so shutdown never creates an instance just to stop it.
    /// </summary>
    public static void Finish()
    {
      if (mInstance == null)
        return;

      Get().DoFinish();
    }

    internal void Start()
    {
      // Under unit testing no thread is started, so registered jobs never run.
      if (ServerConf.UnitTesting)
        return;

      mThread = new Thread(ThreadProc);
      mThread.Name = ACTIVITY_SCHEDULER_THREAD_NAME;
      mThread.IsBackground = true;
      mThread.Start();
    }

    public void Pause()
    {
      // The flag is only read at the top of a loop pass, so a pass already running finishes its
      // jobs first. The pulse cuts the current sleep short.
      lock (mFinishedLock)
      {
        mbIsPaused = true;
        Monitor.Pulse(mFinishedLock);
      }
    }

    public void Restart()
    {
      lock (mFinishedLock)
      {
        mbIsPaused = false;
        Monitor.Pulse(mFinishedLock);
      }
    }

    public void RegisterActivity(
      IScheduledActivity activity,
      int frequency,
      string name)
    {
      // Duplicates are allowed, and each registration keeps its own schedule. The first run comes
      // one full frequency after registration because LastExecution starts at now.
      lock (mActivityList)
      {
        ScheduledActivity scheduled = new ScheduledActivity();

        scheduled.Activity = activity;
        scheduled.ExecuteFrequency = frequency;
        scheduled.Name = name;

        mActivityList.Add(scheduled);
      }
    }

    public void RegisterActivityStartExecuteNow(
      IScheduledActivity activity,
      int frequency,
      string name)
    {
      lock (mActivityList)
      {
        ScheduledActivity scheduledActivity = new ScheduledActivity();

        scheduledActivity.Activity = activity;
        scheduledActivity.ExecuteFrequency = frequency;
        scheduledActivity.Name = name;
        scheduledActivity.ForceExecutionInNext2Minutes();

        mActivityList.Add(scheduledActivity);
      }
    }

    public void UnregisterActivity(IScheduledActivity activity)
    {
      lock (mActivityList)
      {
        // Walks backwards so RemoveAt does not shift entries not yet visited. Every registration
        // of the same activity reference is removed.
        for (int i = mActivityList.Count - 1; i >= 0; i--)
        {
          ScheduledActivity scheduled = mActivityList[i] as ScheduledActivity;
          if (scheduled != null && scheduled.Activity == activity)
            mActivityList.RemoveAt(i);
        }
      }
    }

    class ScheduledActivity
    {
      /// <summary>
      /// Backdates LastExecution so the elapsed time reaches ExecuteFrequency exactly two minutes
      /// later. With 600000 ms it becomes now minus 8 minutes, so the job is due in 2. With 60000
      /// ms it becomes now plus 1 minute, and the job is still due in 2.
      /// </summary>
      internal void ForceExecutionInNext2Minutes()
      {
        LastExecution = DateTime.Now.AddMilliseconds(
          -ExecuteFrequency).AddMinutes(2);
      }

      /// <summary>
      /// Compared in milliseconds against ExecuteFrequency and reset after each run that returns,
      /// so the interval runs from the end of one run to the next check.
      /// </summary>
      public DateTime LastExecution = DateTime.Now;
      public IScheduledActivity Activity;
      public int ExecuteFrequency;
      public string Name;
    }

    private ActivityScheduler()
    {
      RegisterActivity(
        new ServerStatsActivity(),
        10 * 60 * 1000,
        "Server Stats");
    }

    void ThreadProc()
    {
      LoggerSetup.InitLogForActivitySchedulerThread();

      try
      {
        while (!IsFinished())
        {
          lock (mFinishedLock)
          {
            // A while loop, so the thread only leaves once Restart has cleared the flag, whatever
            // pulse woke it.
            while (mbIsPaused)
            {
              mLog.Debug("ActivityScheduler paused");
              Monitor.Wait(mFinishedLock);
              mLog.Debug("ActivityScheduler restarted");
            }
          }

          ExecuteTasks();

          lock (mFinishedLock)
          {
            // Checked after the pass, so a Finish that arrived while jobs ran skips the sleep.
            if (mbIsFinished)
              return;

            // The configured time is capped at one second, so a due job starts at most about a
            // second late. A configured 5000 becomes 1000, while 250 stays 250.
            int msSleepTime = 1000;
            if (THREAD_SLEEP_TIME < 1000)
              msSleepTime = THREAD_SLEEP_TIME;

            Monitor.Wait(mFinishedLock, msSleepTime);
          }
        }

        mLog.Debug("ActivityScheduler ThreadProc finished");
      }
      catch (ThreadInterruptedException)
      {
        mLog.Debug("Activity Scheduler thread interrupted");
      }
      catch (ThreadAbortException)
      {
        mLog.Debug("Activity Scheduler thread aborted");
      }
      finally
      {
        // Marks the scheduler finished however the thread ends, so a later FinishThread returns at
        // once.
        lock (mFinishedLock)
        {
          mbIsFinished = true;
        }
      }
    }

    void ExecuteTasks()
    {
      ArrayList activities;
      lock (mActivityList)
      {
        // Iterates a copy so jobs run without holding the list lock, and registering or
        // unregistering meanwhile cannot disturb the enumeration.
        activities = mActivityList.Clone() as ArrayList;
      }

      foreach (ScheduledActivity scheduled in activities)
      {
        if (IsFinished())
          return;

        try
        {
          if ((DateTime.Now - scheduled.LastExecution
            ).TotalMilliseconds >= scheduled.ExecuteFrequency)
          {
            int tickActivity = Environment.TickCount;
            scheduled.Activity.Execute();
            mLog.DebugFormat("Run [{0}] {1} ms. (Runs every {2})",
              scheduled.Name,
              Environment.TickCount - tickActivity,
              GetFrequency(scheduled.ExecuteFrequency));

            // Only reached when Execute returns. A throwing job keeps its old LastExecution and is
            // retried on the next pass, about a second later.
            scheduled.LastExecution = DateTime.Now;
          }
        }
        catch (Exception e)
        {
          mLog.ErrorFormat(
            "ActivityScheduler thread catching an " +
            "exception executing activity [{0}]. {1}",
            scheduled.Name,
            e.Message);

          mLog.Debug(e.StackTrace);
        }
      }
    }

    static string GetFrequency(int ms)
    {
      // Under a minute shows seconds, so 30000 gives 30 sec. Otherwise it shows minutes, so 90000
      // gives 1.5 min.
      if (ms < 60000L)
        return string.Format("{0} sec", ms / 1000d);

      return string.Format("{0:0.##} min", ms / 60000d);
    }

    void DoFinish()
    {
      int tick = Environment.TickCount;

      FinishThread();
      CleanActivityList();

      mLog.DebugFormat(
        "Activity Scheduler finished in {0} ms",
        Environment.TickCount-tick);
    }

    void CleanActivityList()
    {
      lock (mActivityList)
      {
        mActivityList.Clear();
      }
    }

    void FinishThread()
    {
      lock (mFinishedLock)
      {
        // Already finished, by an earlier call or because ThreadProc ended, so there is nothing to
        // wait for.
        if (mbIsFinished)
          return;

        mbIsFinished = true;
        Monitor.Pulse(mFinishedLock);
      }

      if (mThread == null)
        return;

      mLog.Debug(
        "Activity Scheduler waiting to finish orderly shutdown");

      // The thread gets 15 seconds to end on its own. After that, Interrupt raises
      // ThreadInterruptedException once the thread waits or blocks, and the final Join has no
      // limit.
      if (!mThread.Join(WAIT_TO_ORDERLY_SHUTDOWN))
      {
        try
        {
          mThread.Interrupt();
        }
        catch (NotImplementedException)
        {
          mLog.Debug(
            "ActivityScheduler DoFinish(). Interrupt is not implemented," +
            " let's abort it");
          mThread.Abort();
        }

        mLog.Debug(
          "Activity Scheduler waiting for thread to finish");
        mThread.Join();
      }
      else
      {
        mLog.Debug(
          "Activity Scheduler orderly shutdown finished");
      }
    }

    bool IsFinished()
    {
      lock (mFinishedLock)
      {
        return mbIsFinished;
      }
    }

    Thread mThread;
    object mFinishedLock = new object();
    bool mbIsFinished;
    bool mbIsPaused;

    static ActivityScheduler mInstance = null;

    readonly int THREAD_SLEEP_TIME = ActivityFrequencies.GetThreadSleepTime();

    ArrayList mActivityList = new ArrayList();

    const string ACTIVITY_SCHEDULER_THREAD_NAME = "ActivitySchedulerThread";
    const int WAIT_TO_ORDERLY_SHUTDOWN = 15000;

    static readonly ILog mLog = LogManager.GetLogger("ActivityScheduler");
  }
}
