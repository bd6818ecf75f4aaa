using System;

namespace ApplySettingsAsyncFeatureInterface
{
    /// <summary>
    /// Applies settings in the background. Progress is announced with
    /// PropertyChanged("ProgressInPercentage") and PropertyChanged("ProgressMessage"); at 100 the
    /// operation is over, and Exception tells whether it failed.
    /// </summary>
    public interface IApplySettingsAsyncFeature
    {
        int ProgressInPercentage { get; }

        string ProgressMessage { get; }

        bool CanCancel { get; }

        Exception Exception { get; }

        void BeginApplySettings();

        void BeginCancel();
    }
}
