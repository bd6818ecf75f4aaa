/*
 * Exported through MEF as a device family factory part, this code decides whether a device
 * identifier belongs to this handset family and, if it does, builds a PluginDevice for it.
 * CanCreateInstance gates CreateInstance, which then picks the PluginDevice constructor by the
 * identifier's runtime type.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace HANDSET450
{
	[Export(typeof(IDeviceFamilyFactoryPart))]
	public class FamilyFactory : IDeviceFamilyFactoryPart
	{
		/// <summary>
		/// Returns null when CanCreateInstance rejects the identifier. It also returns null when
		/// the identifier passes that check but is neither a UsbHidDeviceIdentifier nor an
		/// OfflineDeviceIdentifier.
		/// </summary>
		public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
		{
			IDevicePlugin instance = null;
			if (CanCreateInstance(deviceId))
			{
				UsbHidDeviceIdentifier usbId = deviceId as UsbHidDeviceIdentifier;
				if (usbId != null)
				{
					instance = new PluginDevice(usbId);
				}
				else
				{
					OfflineDeviceIdentifier offlineId = deviceId as OfflineDeviceIdentifier;
					if (offlineId != null)
					{
						instance = new PluginDevice(offlineId);
					}
				}		
			}
			return instance;
		}

		public bool CanCreateInstance(DeviceIdentifier deviceId)
		{
			UsbDeviceIdentifier usbId = deviceId as UsbDeviceIdentifier;
			if ( usbId != null &&
				 usbId.VendorId == 0x0B0E &&
				 (usbId.ProductId == 0x101A || usbId.ProductId == 0x101B) ) // update mode, or normal mode
			{
				return true;
			}

			// Offline identifiers are accepted only with product 0x101B, not the update-mode ID.
			// Both IDs must have values, so an identifier that lacks either one is rejected.
			OfflineDeviceIdentifier offlineId = deviceId as OfflineDeviceIdentifier;
			if (offlineId != null &&
				offlineId.VendorId.HasValue && offlineId.ProductId.HasValue &&
				offlineId.VendorId.Value == 0x0B0E &&
				offlineId.ProductId == 0x101B) // normal mode
			{
				return true;
			}

			return false;
		}

		public Version Version
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public Guid Id
		{
			get { return new Guid("1A3C09B2-DBB5-4777-BCBB-0A72CAC831A5"); }
		}
	}
}
