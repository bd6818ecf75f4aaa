using System;

namespace Shell.Domain.Types
{
    /// <summary>
    /// The update state of the application or of one device. Id is the device's id; the
    /// application entry leaves it 0.
    /// </summary>
    [Serializable]
    public class ProductUpdateInfo
    {
        public int Id { get; set; }
        public string ProductName { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public bool HasReleaseNote { get; set; }
        public bool IsApplicationUpdate { get; set; }
    }
}
