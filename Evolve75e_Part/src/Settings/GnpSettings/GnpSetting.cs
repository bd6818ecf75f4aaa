using System;
using System.Linq;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Settings.SettingsProtection;
using GnProtocol;

namespace Evolve75e_Part.Settings.GnpSettings
{
    /// <summary>
    /// A setting kept in the headset and reached through the GN protocol. Each setting has its
    /// own number under the settings command: a C packet with data [number] reads it and the
    /// response carries [number, value...]; a Put packet with data [number, value...] writes it.
    /// The setting number is also the parameter id that settings protection uses.
    /// </summary>
    public abstract class GnpSetting : DeviceSetting
    {
        internal const byte GNP_SETTINGS_COMMAND = 0x2A;

        private readonly IGnProtocol gnProtocol;
        private readonly byte gnpAddress;
        private readonly byte settingNumber;

        protected GnpSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper, byte settingNumber, Guid id, string name, string helpText, IBaseSettingValue initialValue)
            : base(protectionHelper, settingNumber, id, name, helpText, initialValue)
        {
            this.gnProtocol = gnProtocol;
            this.gnpAddress = gnpAddress;
            this.settingNumber = settingNumber;
        }

        protected override byte[] ReadRawValue()
        {
            GnpPacket response = this.gnProtocol.SendGnProtocolPacketAndWaitForResponse(this.CreatePacket(GnpPacket.PacketType.C, new byte[0]));
            return response.Data.Skip(1).ToArray();
        }

        protected override void WriteRawValue(byte[] value)
        {
            this.gnProtocol.SendGnProtocolPacketAndWaitForResponse(this.CreatePacket(GnpPacket.PacketType.Put, value));
        }

        private GnpPacket CreatePacket(GnpPacket.PacketType type, byte[] value)
        {
            return new GnpPacket
            {
                Command = GNP_SETTINGS_COMMAND,
                Type = type,
                DestinationAddress = this.gnpAddress,
                Data = new[] { this.settingNumber }.Concat(value).ToArray()
            };
        }
    }
}
