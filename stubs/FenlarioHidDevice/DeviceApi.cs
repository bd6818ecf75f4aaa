// Stand-in for the device API of the maker's HID access library (DeviceApi): a headset seen as
// numbered parameters that are read, written and announced when they change, and the library's
// text helpers. The devices behind it are the simulated devices of SimulatedDevices.
using System;
using System.Collections.Generic;

namespace DeviceApi
{
    /// <summary>
    /// Handler of IDevice.ParameterValueChanged. value is a boxed bool or int, a string or a
    /// byte[], as the parameter's type says.
    /// </summary>
    public delegate void ParameterValueChangedHandler(IParameter sender, int parameterId, string parameterName, object value);

    /// <summary>
    /// One parameter of a device, as the parameter definitions describe it.
    /// </summary>
    public interface IParameter
    {
    }

    /// <summary>
    /// An opened HID headset. Reads and writes throw on failure: an unknown parameter, a parameter
    /// of another type, a value the device does not hold, or a device that is gone.
    /// </summary>
    public interface IDevice : IDisposable
    {
        event ParameterValueChangedHandler ParameterValueChanged;

        Version FirmwareVersion { get; }

        string SerialNumber { get; }

        string GetStringParameter(int parameterId, int address = -1);

        byte[] GetByteArrayParameter(int parameterId, int address = -1);

        bool GetBooleanParameter(int parameterId, int address = -1);

        int GetIntegerParameter(int parameterId, int address = -1);

        void SetParameter(int parameterId, string value, int address = -1);

        void SetParameter(int parameterId, byte[] value, int address = -1);

        void SetParameter(int parameterId, bool value, int address = -1);

        void SetParameter(int parameterId, int value, int address = -1);

        void SendCommand(int commandId);
    }

    public static class Utilities
    {
        // The stand-in's own numbering of the DECT regions.
        private static readonly Dictionary<int, string> dectRegionNames = new Dictionary<int, string>
        {
            { 0, "EU" },
            { 1, "US" },
            { 2, "Australia" },
            { 3, "Japan" },
            { 4, "Latin America" },
            { 5, "Taiwan" },
            { 6, "Korea" },
        };

        public static string GetDectRegionName(int regionCode)
        {
            string name;
            return dectRegionNames.TryGetValue(regionCode, out name) ? name : "Unknown";
        }

        /// <summary>
        /// The raw version parameter holds the value in its first byte and the service pack in its
        /// second: { 4, 1 } gives "4 SP1", { 4, 0 } or { 4 } gives "4", null or empty gives "".
        /// </summary>
        public static string GetValueAndServicePackString(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
            {
                return string.Empty;
            }

            return raw.Length > 1 && raw[1] != 0 ? string.Format("{0} SP{1}", raw[0], raw[1]) : raw[0].ToString();
        }
    }
}
