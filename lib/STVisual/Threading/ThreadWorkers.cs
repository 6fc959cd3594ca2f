using System;
using System.Globalization;
using System.Threading;

namespace STVisual.Threading
{
    /// <summary>
    /// Pool of worker threads (from the thread pool) over two queues, tasks and background_tasks.
    /// Run starts threads running WorkerTask; a worker leaves when it finds nothing to do, and the next Run or
    /// Add(..., true) starts it again.
    /// </summary>
    public class ThreadWorkers
    {
        public static bool auto_set_culture;

        private static Thread main_thread;

        public readonly ThreadActionTasks tasks;
        public readonly ThreadActionTasks background_tasks;
        /// <summary>How many workers may take background tasks at once; -1 for no limit.</summary>
        public int background_workers = -1;
        public bool power_saving;

        private volatile bool alive;
        private int threads_in_progress;

        public bool Alive => alive;
        /// <summary>Number of worker threads the pool uses.</summary>
        public int Threads_in_use { get; private set; }
        /// <summary>Worker threads running right now.</summary>
        public int Threads_in_progress
        {
            get => Volatile.Read(ref threads_in_progress);
            protected set
            {
                // A worker that leaves (under lock(this)) while actions wait, added after it last
                // looked when Run still counted it, hands them to a new worker.
                if (value < threads_in_progress && alive && !tasks.Empty)
                {
                    ThreadPool.UnsafeQueueUserWorkItem(_ => WorkerTask(), null);
                    return;
                }
                Volatile.Write(ref threads_in_progress, value);
            }
        }

        /// <summary>thread_count -1 takes one thread per processor, at least one.</summary>
        public ThreadWorkers(int thread_count)
        {
            main_thread ??= Thread.CurrentThread;
            Threads_in_use = thread_count > 0 ? thread_count : Math.Max(1, Environment.ProcessorCount);
            tasks = new ThreadActionTasks(this);
            background_tasks = new ThreadActionTasks(this);
            alive = true;
        }

        public static bool IsMainThread() => main_thread == null || Thread.CurrentThread == main_thread;

        /// <summary>The culture the game formats and parses numbers with on every thread.</summary>
        public static void SetDefaultCulture()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        }

        /// <summary>Starts workers until the given number (-1 all of Threads_in_use) run.</summary>
        public void Run(int threads = -1)
        {
            if (!alive) return;
            int target = threads < 0 ? Threads_in_use : Math.Min(threads, Threads_in_use);
            lock (this)
            {
                while (threads_in_progress < target)
                {
                    threads_in_progress++;
                    // Workers are thread-pool threads: a task that waits on the others tells
                    // itself apart by Thread.IsThreadPoolThread (WorldMaker, Data.WaitForOthers).
                    ThreadPool.UnsafeQueueUserWorkItem(_ => WorkerTask(), null);
                }
            }
        }

        /// <summary>Stops the pool: workers leave after their current action.</summary>
        public void Kill()
        {
            alive = false;
        }

        /// <summary>
        /// Body of a worker thread. It must lower Threads_in_progress (under lock(this)) when it
        /// leaves.
        /// </summary>
        protected virtual void WorkerTask()
        {
            if (auto_set_culture) SetDefaultCulture();
            try
            {
                while (alive)
                {
                    while (!tasks.Empty) tasks.PerformAction();
                    if (!background_tasks.Empty && (background_workers == -1 || background_tasks.alive.Value < background_workers))
                    {
                        background_tasks.PerformAction();
                        continue;
                    }
                    if (tasks.Empty) break;
                }
            }
            finally
            {
                lock (this) Threads_in_progress--;
            }
        }
    }

    public static class Platform
    {
        /// <summary>
        /// Keeps the machine from sleeping while the game runs. On Linux there is no portable
        /// call for this without a desktop session bus, and SDL already inhibits the screensaver
        /// while its window is open, so nothing more is done here.
        /// </summary>
        public static void PreventSleep()
        {
        }
    }
}
