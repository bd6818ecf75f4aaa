/*
 * Lets a feature take on and drop device plugins, which are passed as object.
 */
namespace Shell.Domain.Model.FeatureService {
	public interface IFeature {
		void AddDevicePlugin(object plugin);
		void RemoveDevicePlugin(object plugin);
	}
}
