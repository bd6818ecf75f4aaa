using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Evolve75e_Part.Helpers
{
    /// <summary>
    /// Actions given to AddWork run one after another on the queue's own thread once Start has
    /// been called.
    /// </summary>
    public interface IWorkQueue
    {
        void Start();
        void Stop();
        void AddWork(Action action);
    }

    /// <summary>
    /// A single background thread that runs the queued actions in order. An action that throws is
    /// logged and the queue goes on with the next one.
    /// </summary>
    public class WorkQueue : IWorkQueue
    {
        private readonly ILogger logger;
        private BlockingCollection<Action> actions = new BlockingCollection<Action>();
        private Thread thread;

        public WorkQueue(ILogger logger)
        {
            this.logger = logger;
        }

        public void Start()
        {
            if (this.thread != null)
            {
                return;
            }

            var queue = this.actions;
            this.thread = new Thread(() =>
            {
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        this.logger.Write("Evolve75e: WorkQueue action exception: " + e);
                    }
                }
            });
            this.thread.IsBackground = true;
            this.thread.Name = "Evolve75e work queue";
            this.thread.Start();
        }

        /// <summary>
        /// Work already queued is still done; work added afterwards is dropped.
        /// </summary>
        public void Stop()
        {
            this.actions.CompleteAdding();
            this.thread = null;
        }

        public void AddWork(Action action)
        {
            if (!this.actions.IsAddingCompleted)
            {
                this.actions.Add(action);
            }
        }
    }
}
