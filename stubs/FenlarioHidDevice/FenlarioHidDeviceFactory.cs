// Stand-in for the maker's HID access library (the HID device factory and the devices it opens).
// Initialize takes the parameter definitions that a plug-in embeds (DeviceParameters.xml):
//   <DeviceParameters>
//     <Parameter Id="4" Name="NAM_HEADSET_NAME" Type="String" />
//     ...
//   </DeviceParameters>
// with Type one of String, Integer, Boolean, ByteArray or Command. CreateInstance opens the
// simulated device plugged in at the device path (SimulatedDevices.Plug). Its values are the
// strings in SimulatedDevice.Values: a Boolean as "True"/"False", an Integer in decimal, a
// ByteArray in hex ("0A0B0C"). A change of a value (SimulatedDevice.SetValue, or a write) raises
// ParameterValueChanged with the value of the parameter's type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DeviceApi;

namespace FenlarioHidDevice
{
    /// <summary>
    /// Serves parameter reads, writes and commands from the devices registered in SimulatedDevices.
    /// Initialize must run first: it keys each Parameter element by its Id, so a duplicate Id makes
    /// ToDictionary throw. It ignores its last argument and only stores the settings file path.
    /// CreateInstance returns null for a path with no plugged device. Otherwise it wraps that
    /// device, and disposing the factory disposes the wrapper too. Each typed call checks the
    /// wrapper is live and still plugged at its path, and that the declared Type matches exactly.
    /// It then reads or writes the string in Values, with the address arguments ignored.
    /// ParameterValueChanged passes on each announced change converted to the declared type.
    /// </summary>
    public class FenlarioHidDeviceFactory : IDisposable
    {
        private readonly List<SimulatedHidDevice> openedDevices = new List<SimulatedHidDevice>();

        private Dictionary<int, SimulatedParameter> parameters;

        private string settingsFile;

        private bool disposed;

        public void Initialize(XDocument parameterDefinitions, string settingsFile, bool flag)
        {
            this.parameters = parameterDefinitions
                .Descendants("Parameter")
                .Select(p => new SimulatedParameter((int)p.Attribute("Id"), (string)p.Attribute("Name"), (string)p.Attribute("Type")))
                .ToDictionary(p => p.Id);
            this.settingsFile = settingsFile;
        }

        /// <summary>
        /// Opens the device at devicePath; null when no device is plugged in there.
        /// </summary>
        public IDevice CreateInstance(string devicePath)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("FenlarioHidDeviceFactory");
            }

            if (this.parameters == null)
            {
                throw new InvalidOperationException("The factory is not initialized");
            }

            SimulatedDevice simulatedDevice = SimulatedDevices.Find(devicePath);
            if (simulatedDevice == null)
            {
                return null;
            }

            var device = new SimulatedHidDevice(simulatedDevice, this.parameters);
            lock (this.openedDevices)
            {
                this.openedDevices.Add(device);
            }

            return device;
        }

        public void Dispose()
        {
            this.disposed = true;
            lock (this.openedDevices)
            {
                foreach (var device in this.openedDevices)
                {
                    device.Dispose();
                }

                this.openedDevices.Clear();
            }
        }
    }

    internal class SimulatedParameter : IParameter
    {
        public SimulatedParameter(int id, string name, string type)
        {
            this.Id = id;
            this.Name = name;
            this.Type = type;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }

        public string Type { get; private set; }
    }

    internal class SimulatedHidDevice : IDevice
    {
        private readonly SimulatedDevice simulatedDevice;

        private readonly Dictionary<int, SimulatedParameter> parameters;

        private bool disposed;

        public SimulatedHidDevice(SimulatedDevice simulatedDevice, Dictionary<int, SimulatedParameter> parameters)
        {
            this.simulatedDevice = simulatedDevice;
            this.parameters = parameters;
            this.simulatedDevice.ValueChanged += this.OnValueChanged;
        }

        public event ParameterValueChangedHandler ParameterValueChanged;

        public Version FirmwareVersion
        {
            get
            {
                this.CheckConnected();
                return string.IsNullOrEmpty(this.simulatedDevice.FirmwareVersion) ? null : new Version(this.simulatedDevice.FirmwareVersion);
            }
        }

        public string SerialNumber
        {
            get
            {
                this.CheckConnected();
                return this.simulatedDevice.SerialNumber;
            }
        }

        public string GetStringParameter(int parameterId, int address = -1)
        {
            return this.Read(parameterId, "String");
        }

        public byte[] GetByteArrayParameter(int parameterId, int address = -1)
        {
            return ParseBytes(this.Read(parameterId, "ByteArray"));
        }

        public bool GetBooleanParameter(int parameterId, int address = -1)
        {
            return bool.Parse(this.Read(parameterId, "Boolean"));
        }

        public int GetIntegerParameter(int parameterId, int address = -1)
        {
            return int.Parse(this.Read(parameterId, "Integer"), CultureInfo.InvariantCulture);
        }

        public void SetParameter(int parameterId, string value, int address = -1)
        {
            this.Write(parameterId, "String", value);
        }

        public void SetParameter(int parameterId, byte[] value, int address = -1)
        {
            this.Write(parameterId, "ByteArray", string.Concat(value.Select(b => b.ToString("X2"))));
        }

        public void SetParameter(int parameterId, bool value, int address = -1)
        {
            this.Write(parameterId, "Boolean", value.ToString());
        }

        public void SetParameter(int parameterId, int value, int address = -1)
        {
            this.Write(parameterId, "Integer", value.ToString(CultureInfo.InvariantCulture));
        }

        public void SendCommand(int commandId)
        {
            this.Definition(commandId, "Command");
            lock (this.simulatedDevice.ReceivedCommands)
            {
                this.simulatedDevice.ReceivedCommands.Add(commandId);
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            this.simulatedDevice.ValueChanged -= this.OnValueChanged;
        }

        private static byte[] ParseBytes(string hex)
        {
            hex = hex.Replace("-", string.Empty).Replace(" ", string.Empty);
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return bytes;
        }

        private void CheckConnected()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("IDevice");
            }

            if (SimulatedDevices.Find(this.simulatedDevice.DevicePath) != this.simulatedDevice)
            {
                throw new IOException("The device is not connected: " + this.simulatedDevice.DevicePath);
            }
        }

        private SimulatedParameter Definition(int parameterId, string type)
        {
            this.CheckConnected();

            SimulatedParameter parameter;
            if (!this.parameters.TryGetValue(parameterId, out parameter))
            {
                throw new ArgumentException(string.Format("Unknown parameter {0}", parameterId));
            }

            if (parameter.Type != type)
            {
                throw new InvalidOperationException(string.Format("Parameter {0} ({1}) is of type {2}, not {3}", parameterId, parameter.Name, parameter.Type, type));
            }

            return parameter;
        }

        private string Read(int parameterId, string type)
        {
            this.Definition(parameterId, type);
            lock (this.simulatedDevice.Values)
            {
                string value;
                if (!this.simulatedDevice.Values.TryGetValue(parameterId, out value))
                {
                    throw new IOException(string.Format("The device did not answer parameter {0}", parameterId));
                }

                return value;
            }
        }

        private void Write(int parameterId, string type, string value)
        {
            this.Definition(parameterId, type);
            this.simulatedDevice.SetValue(parameterId, value);
        }

        private void OnValueChanged(int parameterId, string value)
        {
            SimulatedParameter parameter;
            var handler = this.ParameterValueChanged;
            if (handler == null || !this.parameters.TryGetValue(parameterId, out parameter))
            {
                return;
            }

            object typedValue;
            switch (parameter.Type)
            {
                case "Boolean":
                    typedValue = bool.Parse(value);
                    break;
                case "Integer":
                    typedValue = int.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "ByteArray":
                    typedValue = ParseBytes(value);
                    break;
                default:
                    typedValue = value;
                    break;
            }

            handler(parameter, parameterId, parameter.Name, typedValue);
        }
    }
}
