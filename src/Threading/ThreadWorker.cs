using System;
using System.Threading;
using STVisual.Threading;
using Sweet_Transit.Helper;

namespace Sweet_Transit.Threading;

public static class ThreadWorker
{
	static ThreadWorkers workers; 
	public static STVisual.Threading.ThreadWorkers Workers => workers;


	public static bool Alive => workers.Alive;
    public static ThreadActionTasks Tasks => workers.tasks;
    public static ThreadActionTasks Background_tasks => workers.background_tasks;
    public static int Threads_in_use => workers.Threads_in_use;
	public static bool Power_saving
	{
		get => workers.power_saving;
		set => workers.power_saving = value;
	}

    public static bool Is_main_thread => ThreadWorkers.IsMainThread();


    /// <summary>
    /// A second call is ignored, so the first thread count wins.
    /// </summary>
    public static void Initialise(int thread_count = -1)
    {
        if (workers == null)
            workers = new ThreadWorkers(thread_count);
    }
    public static void Run(int threads = -1)
	{
		workers.Run(threads);
	}
    public static void Kill()
    {
        workers.Kill();
    }
}

/// <summary>
/// Worker loop that always drains main tasks before it touches background tasks.
/// </summary>
class ThreadWorkers : STVisual.Threading.ThreadWorkers
{
    public ThreadWorkers(int thread_count = -1) : base(thread_count)
    {
    }

    //Process the threads
    protected override void WorkerTask()
    {
        if (auto_set_culture)
            SetDefaultCulture();

        try
        {
            while (Alive)
            {
                //First run every main task
                while (!tasks.Empty)
                    tasks.PerformAction();

                //Secondly give some time to background tasks
                //A background task that has started runs to its end before a new main task is taken
                //But main tasks continue to take priority over background tasks
                while (!background_tasks.Empty)
                {
                    //Break if main tasks arrived OR if the running background tasks reach the background_workers limit
                    if (!tasks.Empty || (background_workers != -1 && background_workers <= background_tasks.alive.Value))
                        break;

                    //Run one background task
                    background_tasks.PerformAction();
                }

                //Go back to the main tasks if any arrived; otherwise sleep or leave the pool below
                if (!tasks.Empty)
                    continue;

                // With power saving on, an idle worker sleeps and keeps its place only while more
                // threads are in progress than in use; otherwise it leaves the pool.
                if (power_saving && Threads_in_use < Threads_in_progress)
                    Thread.Sleep(1);
                else
                {
                    lock (this)
                        Threads_in_progress--;
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // Errors that occur while shutting down are swallowed; otherwise the count is
            // corrected and the whole pool is killed.
            if (Alive)
            {
                lock (this)
                    Threads_in_progress--;
                ErrorHandler.HandleError(e, false);
                Kill();
            }
        }
    }
}
