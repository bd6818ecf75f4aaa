/*
 * Describes the operating system, the process bitness, the runtime version, the processor count
 * and the current cultures. It returns them as a fixed list of eight "Label: value" lines, read
 * afresh from Environment and CultureInfo on each call to GetList.
 */
using System.Collections.Generic;
using System.Globalization;
using Environment = System.Environment;

namespace Shell.Technical_Services
{
    public static class OsInformation
    {
        /// <summary>
        /// One line per fact about the operating system the application runs on.
        /// </summary>
        public static IEnumerable<string> GetList()
        {
            // Where no service pack is installed, ServicePack is an empty string, so that line
            // reads "Service Pack: " with nothing after it.
            return new List<string>
                {
                    string.Format("OS Version: {0}", Environment.OSVersion.VersionString),
                    string.Format("Service Pack: {0}", Environment.OSVersion.ServicePack),
                    string.Format("64-bit OS: {0}", Environment.Is64BitOperatingSystem),
                    string.Format("64-bit Process: {0}", Environment.Is64BitProcess),
                    string.Format("CLR Version: {0}", Environment.Version),
                    string.Format("Processor Count: {0}", Environment.ProcessorCount),
                    string.Format("Culture: {0}", CultureInfo.CurrentCulture.Name),
                    string.Format("UI Culture: {0}", CultureInfo.CurrentUICulture.Name)
                };
        }
    }
}
