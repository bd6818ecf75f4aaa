// Stand-in for the 75e headset's own side (Evolve75e_Part) of the GN protocol and of its HID feature
// reports: the values it keeps in memory. Attach it to a simulated device (SimulatedDevices.Plug)
// and the GN protocol requests that reach that device are answered here; the feature reports are
// kept in the device's States under FeatureReportsKey, where UsbHidDevice reads and writes them.
using System;
using System.Collections.Generic;
using System.Linq;
using FenlarioHidDevice;
using GnProtocol;

namespace UsbHidDevice
{
    public class Evolve75eSimulation
    {
        public const string FeatureReportsKey = "FeatureReports";

        /// <summary>
        /// The settings command: data [number] of a C packet reads a value, answered with
        /// [number, value...]; data [number, value...] of a Put packet stores it, answered with the
        /// same data. A value never written reads as empty.
        /// </summary>
        public const byte GnpSettingsCommand = 0x2A;

        private readonly byte gnpAddress;

        /// <param name="gnpAddress">The address the headset answers at: 1 on its own USB
        /// connection, 4 behind a dongle.</param>
        public Evolve75eSimulation(byte gnpAddress)
        {
            this.gnpAddress = gnpAddress;
            this.Values = new Dictionary<byte, byte[]>();
            this.FeatureReports = new Dictionary<byte, byte[]>();
        }

        /// <summary>
        /// GN protocol setting values by setting number.
        /// </summary>
        public Dictionary<byte, byte[]> Values { get; private set; }

        /// <summary>
        /// HID feature report data by report id.
        /// </summary>
        public Dictionary<byte, byte[]> FeatureReports { get; private set; }

        public SimulatedDevice Attach(SimulatedDevice device)
        {
            device.GnpHandler = this.HandleGnpPacket;
            device.States[FeatureReportsKey] = this.FeatureReports;
            return device;
        }

        /// <summary>
        /// A request for another address or command, or without a setting number, throws as a
        /// request the device does not answer.
        /// </summary>
        public GnpPacket HandleGnpPacket(GnpPacket request)
        {
            if (request.DestinationAddress != this.gnpAddress || request.Command != GnpSettingsCommand || request.Data == null || request.Data.Length == 0)
            {
                throw new InvalidOperationException(string.Format("No answer to GN protocol command 0x{0:X2} at address {1}", request.Command, request.DestinationAddress));
            }

            byte number = request.Data[0];
            byte[] data;
            lock (this.Values)
            {
                if (request.Type == GnpPacket.PacketType.Put)
                {
                    this.Values[number] = request.Data.Skip(1).ToArray();
                    data = request.Data;
                }
                else
                {
                    byte[] value;
                    data = new[] { number }.Concat(this.Values.TryGetValue(number, out value) ? value : new byte[0]).ToArray();
                }
            }

            return new GnpPacket { Command = request.Command, Type = request.Type, DestinationAddress = request.DestinationAddress, Data = data };
        }
    }
}
