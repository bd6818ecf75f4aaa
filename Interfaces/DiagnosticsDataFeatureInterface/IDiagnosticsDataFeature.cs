using System.Collections.Generic;

namespace DiagnosticsDataFeatureInterface
{
    public interface IDiagnosticsDataFeature
    {
        /// <summary>
        /// Lines for the diagnostic report; may be null when the device cannot be read.
        /// </summary>
        List<string> DiagnosticsData { get; }
    }
}
