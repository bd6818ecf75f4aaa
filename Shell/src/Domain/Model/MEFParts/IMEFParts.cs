/*
 * Exposes softphone integration parts and device family factory parts as enumerable sequences.
 */
using DeviceFamilyFactoryPartInterface;
using SoftphoneIntegrationPartInterface;
using System.Collections.Generic;

namespace Shell.Domain.Model.MEFParts {
	public interface IMEFParts {
		IEnumerable<ISoftphoneIntegrationPart> SoftphoneIntegrationParts { get; }
		IEnumerable<IDeviceFamilyFactoryPart> DeviceFamilyFactoryParts { get; }
	}
}
