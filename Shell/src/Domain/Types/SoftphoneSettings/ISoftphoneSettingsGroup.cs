/*
 * Groups softphone settings as a settable array.
 */
namespace Shell.Domain.Types.SoftphoneSettings {
	public interface ISoftphoneSettingsGroup {
		ISoftphoneSetting[] Settings { get; set; }
	}
}
