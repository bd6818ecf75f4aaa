/*
 * Checks the messaging mediator. Colleagues register through a MediatorFacade, and their private
 * methods marked with MediatorMessageSink receive messages sent under the attribute's key. Sends
 * from any facade or from Mediator.Instance reach the same registrations. The tests pin three
 * behaviours: a key reaches each sink once even after double registration, a sink's exception
 * reaches the sender, and registration does not keep a colleague alive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;
using Xunit;

namespace Tests.Shell
{
    public class MediatorTests
    {
        /// <summary>
        /// Registers in its constructor and unregisters in its finalizer, as the program's
        /// colleagues do; its sink is private.
        /// </summary>
        private class Colleague
        {
            /// <summary>
            /// The sinks append here and the test reads it right after the sends, which works only
            /// because delivery finishes before NotifyColleagues returns.
            /// </summary>
            public readonly List<string> Received = new List<string>();
            /// <summary>
            /// Each colleague has its own facade, yet sends through other facades reach it, so the
            /// facades share one registry. The field is protected so the derived class can register
            /// again.
            /// </summary>
            protected readonly IMediatorFacade mediatorFacade = new MediatorFacade();

            public Colleague()
            {
                mediatorFacade.Register(this);
            }

            ~Colleague()
            {
                mediatorFacade.Unregister(this);
            }

            [MediatorMessageSink("RequestErrorsMessageBag")]
            private void RequestErrors(RequestErrorsMessageBag bag)
            {
                Received.Add("RequestErrorsMessageBag");
            }
        }

        /// <summary>
        /// Registers a second time in its own constructor, as DeviceCentricDashboardTileViewModel
        /// does after its base class.
        /// </summary>
        private class DerivedColleague : Colleague
        {
            public DerivedColleague()
            {
                mediatorFacade.Register(this);
            }

            [MediatorMessageSink("RequestErrorsResetMessageBag")]
            private void RequestErrorsReset(RequestErrorsResetMessageBag bag)
            {
                Received.Add("RequestErrorsResetMessageBag");
            }
        }

        /// <summary>
        /// Static because the counting colleague is collected before the last assertion. It is
        /// incremented with Interlocked because the sink runs on a separate thread.
        /// </summary>
        private static int collectedColleagueCalls;

        private class CountingColleague
        {
            private readonly IMediatorFacade mediatorFacade = new MediatorFacade();

            public CountingColleague()
            {
                mediatorFacade.Register(this);
            }

            ~CountingColleague()
            {
                mediatorFacade.Unregister(this);
            }

            [MediatorMessageSink("RequestOpenLogFileMessageBag")]
            private void RequestOpenLogFile(RequestOpenLogFileMessageBag bag)
            {
                Interlocked.Increment(ref collectedColleagueCalls);
            }
        }

        [Fact]
        public void SinksReceiveTheirOwnKeyOnceOnTheCallersThreadWhicheverFacadeSends()
        {
            var colleague = new DerivedColleague();
            var sender = new MediatorFacade();

            // The first send goes through a different facade and the second goes through
            // Mediator.Instance directly.
            sender.NotifyColleagues("RequestErrorsMessageBag", new RequestErrorsMessageBag());
            Mediator.Instance.NotifyColleagues("RequestErrorsResetMessageBag", new RequestErrorsResetMessageBag());
            // The bag type matches a sink but the key does not, and nothing is received, so
            // delivery goes by key.
            sender.NotifyColleagues("NobodyReceivesThisKey", new RequestErrorsMessageBag());

            // Registered twice (base and derived constructor), each private sink runs once.
            Assert.Equal(new[] { "RequestErrorsMessageBag", "RequestErrorsResetMessageBag" }, colleague.Received);
            // Keeps the colleague reachable until this point; registration alone does not, as the
            // last test shows.
            GC.KeepAlive(colleague);
        }

        [Fact]
        public void AnExceptionInASinkReachesTheSender()
        {
            var colleague = new ThrowingColleague();

            // Assert.Throws requires the exact type, so the sink's exception arrives unwrapped.
            var exception = Assert.Throws<InvalidOperationException>(() => new MediatorFacade().NotifyColleagues("RequestProductNameMessageBag", new RequestProductNameMessageBag()));
            Assert.Equal("sink failed", exception.Message);
            GC.KeepAlive(colleague);
        }

        private class ThrowingColleague
        {
            public ThrowingColleague()
            {
                new MediatorFacade().Register(this);
            }

            [MediatorMessageSink("RequestProductNameMessageBag")]
            private void RequestProductName(RequestProductNameMessageBag bag)
            {
                throw new InvalidOperationException("sink failed");
            }
        }

        /// <summary>
        /// Runs on a thread of its own, so no stack slot of the test's thread keeps the colleague
        /// or what the delivery allocated.
        /// </summary>
        private static void OnOwnThread(ThreadStart action)
        {
            var thread = new Thread(action);
            thread.Start();
            // Join makes the action finish before the caller checks the count.
            thread.Join();
        }

        [Fact]
        public void ColleaguesAreHeldWeaklyAndACollectedOneReceivesNothing()
        {
            // The colleague lives in an array slot so the test can drop the only strong reference
            // after the thread ends.
            var holder = new object[1];
            WeakReference reference = null;
            OnOwnThread(() =>
            {
                holder[0] = new CountingColleague();
                reference = new WeakReference(holder[0]);
                new MediatorFacade().NotifyColleagues("RequestOpenLogFileMessageBag", new RequestOpenLogFileMessageBag());
            });
            Assert.Equal(1, collectedColleagueCalls);

            holder[0] = null;
            // Collects up to three times and stops once the weak reference dies. Waiting for
            // finalizers lets the colleague's finalizer unregister it.
            for (int i = 0; i < 3 && reference.IsAlive; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // The colleague was collected while still registered, until its finalizer ran, so the
            // mediator holds no strong reference to it.
            Assert.False(reference.IsAlive);
            // A fresh send leaves the count at 1, so the collected colleague received nothing.
            OnOwnThread(() => new MediatorFacade().NotifyColleagues("RequestOpenLogFileMessageBag", new RequestOpenLogFileMessageBag()));
            Assert.Equal(1, collectedColleagueCalls);
        }
    }
}
