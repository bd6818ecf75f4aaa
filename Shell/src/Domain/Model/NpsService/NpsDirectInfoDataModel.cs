using System;

namespace Shell.Domain.Model.NpsService
{
    /// <summary>
    /// The application row of the rating report.
    /// </summary>
    [Serializable]
    public class NpsDirectInfoDataModel
    {
        public bool IsRated { get; set; }
        public string DirectVersion { get; set; }
        public string ProductName { get; set; }
    }
}
