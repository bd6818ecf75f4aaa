/*
 * Checks the WorkQueue behaviour the other tests rely on. Work added before Start waits; Start
 * runs it in order on one worker thread other than the caller's. Stop returns only once queued
 * work is done, including work added while stopping, even when an item throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Shell.Domain.Synchronization;
using Xunit;

namespace Tests.Shell
{
    public class WorkQueueTests
    {
        [Fact]
        public void RunsNothingBeforeStartThenEverythingInOrderOnOneThread()
        {
            var queue = new WorkQueue();
            var done = new List<int>();
            var threads = new HashSet<int>();
            for (int i = 0; i < 5; i++)
            {
                int n = i;
                queue.AddWork(() =>
                {
                    lock (done)
                    {
                        done.Add(n);
                        threads.Add(Thread.CurrentThread.ManagedThreadId);
                    }
                });
            }

            // Gives a queue that ran work before Start time to show it; the list must still be
            // empty.
            Thread.Sleep(200);
            lock (done)
            {
                Assert.Empty(done);
            }

            queue.Start();
            queue.Stop();

            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, done);
            Assert.Single(threads);
            // The single worker is not the test thread, so the work did not run inline on the
            // caller.
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
        }

        [Fact]
        public void StopFinishesQueuedWorkAndTheWorkItAddsAndAFailingActionStopsNothing()
        {
            var queue = new WorkQueue();
            var done = new List<string>();
            queue.Start();

            // As at exit: the softphone stop work is only queued before the queue is stopped.
            queue.AddWork(() => Thread.Sleep(300));
            // The exception must not end the worker: the next item still runs, and nothing from
            // this one reaches done.
            queue.AddWork(() => { throw new InvalidOperationException("queued work failed"); });
            queue.AddWork(() =>
            {
                done.Add("stop parts");
                // Work queued from inside a running item during Stop still runs before Stop
                // returns.
                queue.AddWork(() => done.Add("added while stopping"));
            });
            queue.Stop();

            Assert.Equal(new[] { "stop parts", "added while stopping" }, done);
        }
    }
}
