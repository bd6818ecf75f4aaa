/*
 * Declares a softphone integration service that can be started and stopped, hands out cloned data
 * models, raises a change event, and takes the Guid of a softphone that is in focus.
 */
using System.Collections.Generic;

namespace Shell.Domain.Model.SoftphoneIntegrationService {
	public delegate void SoftphoneIntegrationChangedHandler();

	public interface ISoftphoneIntegrationService {
		IEnumerable<SoftphoneIntegrationDataModel> GetClonedIntegrationDataModels();

		event SoftphoneIntegrationChangedHandler SoftphoneIntegrationChanged;

		void Start();
		void Stop();

		void SoftphoneInFocus(System.Guid id);
	}
}
