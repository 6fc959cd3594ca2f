using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace STVisual.Threading
{
    /// <summary>
    /// Handle of one queued action. Invoke runs it on the calling thread if no worker has taken
    /// it yet; Complete waits for it and then calls the given check.
    /// </summary>
    public class ActionReference
    {
        private Action action;
        // 0 queued, 1 running, 2 finished
        private int state;

        internal ActionReference(Action action)
        {
            this.action = action;
        }

        public bool Finished => Volatile.Read(ref state) == 2;

        /// <summary>Claims and runs the action; false when it was already taken.</summary>
        internal bool TryRun()
        {
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return false;
            try
            {
                action();
            }
            finally
            {
                action = null;
                Volatile.Write(ref state, 2);
            }
            return true;
        }

        public void Invoke()
        {
            TryRun();
        }

        /// <summary>Waits until the action has run, then calls after (null for none).</summary>
        public void Complete(Action after)
        {
            TryRun();
            SpinWait spin = new SpinWait();
            while (!Finished) spin.SpinOnce();
            after?.Invoke();
        }
    }

    /// <summary>
    /// Queue of actions. Those of a ThreadWorkers pool are run by its worker threads; any queue
    /// can also be run by the thread that calls Flush. alive counts actions running right now.
    /// </summary>
    public class ThreadActionTasks
    {
        private readonly ThreadWorkers workers;
        private readonly Queue<ActionReference> queue = new Queue<ActionReference>();

        public readonly StrongBox<int> alive = new StrongBox<int>(0);
        // Actions of this queue running on the calling thread (a task that flushes its own queue).
        private readonly ThreadLocal<int> running_here = new ThreadLocal<int>(() => 0);

        public ThreadActionTasks() : this(null) { }
        public ThreadActionTasks(ThreadWorkers workers)
        {
            this.workers = workers;
        }

        public int Count
        {
            get { lock (queue) return queue.Count; }
        }
        public bool Empty => Count == 0;

        public ActionReference Add(Action task) => Add(task, false);
        /// <summary>run true starts the pool's idle workers (if any) so the action begins at once.</summary>
        public ActionReference Add(Action task, bool run)
        {
            ActionReference reference = new ActionReference(task);
            lock (queue) queue.Enqueue(reference);
            if (run && workers != null && workers.Alive) workers.Run();
            return reference;
        }

        /// <summary>Moves every queued action to the other queue.</summary>
        public void Transfer(ThreadActionTasks other)
        {
            lock (queue)
            {
                lock (other.queue)
                {
                    while (queue.Count > 0) other.queue.Enqueue(queue.Dequeue());
                }
            }
        }

        public void Clear()
        {
            lock (queue) queue.Clear();
        }

        /// <summary>Runs the next queued action on this thread; nothing when empty.</summary>
        public void PerformAction()
        {
            ActionReference reference;
            lock (queue)
            {
                if (queue.Count == 0) return;
                reference = queue.Dequeue();
            }
            Interlocked.Increment(ref alive.Value);
            running_here.Value++;
            try
            {
                reference.TryRun();
            }
            finally
            {
                running_here.Value--;
                Interlocked.Decrement(ref alive.Value);
            }
        }

        public void Flush() => Flush(true, 0, null);
        public void Flush(bool wait_until_finish) => Flush(wait_until_finish, 0, null);
        /// <summary>Runs queued actions on this thread for up to the given milliseconds.</summary>
        public void Flush(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Empty && watch.ElapsedMilliseconds < milliseconds) PerformAction();
        }
        /// <summary>
        /// Runs the queue empty on this thread (the workers help). With wait_until_finish it then
        /// waits until at most running_allowed actions still run (1 when called from inside one
        /// of them), calling while_waiting in the meantime. The actions of this queue that the
        /// calling thread is inside of are never waited for.
        /// </summary>
        public void Flush(bool wait_until_finish, int running_allowed, Action while_waiting)
        {
            if (workers != null && workers.Alive) workers.Run();
            running_allowed = Math.Max(running_allowed, running_here.Value);
            while (true)
            {
                while (!Empty) PerformAction();
                if (!wait_until_finish || Volatile.Read(ref alive.Value) <= running_allowed) break;
                while_waiting?.Invoke();
                Thread.Sleep(0);
            }
        }
    }
}
