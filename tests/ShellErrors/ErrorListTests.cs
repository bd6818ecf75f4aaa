using System;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Shell.Application.ViewModel;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;
using Tests.DevicePlugins;
using Tests.Support;
using Xunit;

namespace Tests.ShellErrors
{
    /// <summary>
    /// Errors that the program's services report reach the main window's error list, which a
    /// reset clears; the menu's "Open log file" reaches the environment.
    /// </summary>
    public class ErrorListTests : DevicePluginFixture
    {
        [Fact]
        public void A_reported_error_reaches_the_main_window_and_a_reset_clears_it()
        {
            using (var recorder = new BagRecorder())
            {
                var model = ProgramModel.Model;
                RegisterPackScheme();
                this.Plug(0x101B, "ER00000001", HandsetValues());
                var deviceId = recorder.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>("CreateOrUpdateDeviceDataModelMessageBag", b => b.DeviceDataModel.SerialNumber == "ER00000001").DeviceDataModel.Id;

                // The HANDSET 450 has no PC audio link, so DomainService reports a critical error.
                ProgramModel.Send("RequestSetAudiolinkMessageBag", new RequestSetAudiolinkMessageBag { Id = deviceId });
                recorder.WaitFor<ReportErrorsMessageBag>("ReportErrorsMessageBag", b => b.Errors.Any(e => e.Title == "RequestSetAudiolink"));

                // A main window opened afterwards asks for the errors kept so far.
                var facade = new MediatorFacade();
                var viewModel = Construct(() => new MainViewViewModel(null, facade));
                try
                {
                    WaitUntil(() => viewModel.ShowErrors && viewModel.Errors.ToList().Any(e => e.Title == "RequestSetAudiolink" && e.Critical && e.Exception is NotSupportedException), "the error in the list");

                    viewModel.ResetErrorCmd.Execute(null);
                    WaitUntil(() => !viewModel.ShowErrors && viewModel.Errors.Count == 0, "the list cleared");
                }
                finally
                {
                    facade.Unregister(viewModel);
                    Messenger.Default.Unregister(viewModel);
                }
            }
        }

        [Fact]
        public void Open_log_file_reaches_the_environment()
        {
            var model = ProgramModel.Model;
            int before = ProgramModel.Environment.Calls.Count(c => c == "OpenLogFile");

            ProgramModel.Send("RequestOpenLogFileMessageBag", new RequestOpenLogFileMessageBag());

            Assert.Equal(before + 1, ProgramModel.Environment.Calls.Count(c => c == "OpenLogFile"));
        }

        /// <summary>
        /// The view model posts through an AsyncOperation started on the context current at its
        /// construction and never completed; xunit's test context would wait for it, so it is
        /// built on a plain context (posts go to the thread pool).
        /// </summary>
        private static T Construct<T>(Func<T> create)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                return create();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal static void WaitUntil(Func<bool> condition, string what)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(20))
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            }
        }
    }
}
