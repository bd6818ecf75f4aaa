namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// IsBleConnection defaults to false; both string properties stay null unless set.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class RequestConnectAddressMessageBag
    {
        public string BleDongleSearialNumber { get; set; }

        public string TargetBluetoothAddress { get; set; }

        public bool IsBleConnection { get; set; }
    }
}
