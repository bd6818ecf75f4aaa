using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Domain.Synchronization
{
    /// <summary>
    /// The single domain thread: one worker runs the actions one at a time in the order they were
    /// added. Work added before Start waits for it. Stop lets the work already queued, and any work
    /// that work adds, finish before the worker ends.
    /// </summary>
    public class WorkQueue : IWorkQueue
    {
        private readonly object lockObject = new object();
        private readonly Queue<Action> actions = new Queue<Action>();
        private Thread worker;
        private bool stopping;

        public void Start()
        {
            lock (lockObject)
            {
                if (worker != null)
                {
                    return;
                }

                stopping = false;
                worker = new Thread(Run) { IsBackground = true, Name = "WorkQueue" };
                worker.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (lockObject)
            {
                thread = worker;
                stopping = true;
                Monitor.PulseAll(lockObject);
            }

            // Work that stops the queue cannot wait for itself.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        public void AddWork(Action action)
        {
            lock (lockObject)
            {
                actions.Enqueue(action);
                Monitor.PulseAll(lockObject);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action action;
                lock (lockObject)
                {
                    while (actions.Count == 0 && !stopping)
                    {
                        Monitor.Wait(lockObject);
                    }

                    if (actions.Count == 0)
                    {
                        worker = null;
                        return;
                    }

                    action = actions.Dequeue();
                }

                // A failing action must not end the worker and with it every later action.
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Logger.Write(string.Format("WorkQueue: Unhandled exception in queued work: {0}", exception));
                }
            }
        }
    }
}
