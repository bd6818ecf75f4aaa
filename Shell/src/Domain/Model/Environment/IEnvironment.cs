/*
 * Declares environment actions: exiting, failing fast with a message, and opening the log, tools,
 * sound panel or browser.
 */
namespace Shell.Domain.Model.Environment {
	public interface IEnvironment {
		void ExitApplication();
		void FastFail(string message);
		void OpenLogFile();
		void OpenCallManager(int productId);
		void OpenFirmwareUpdater(string argument);
		void OpenSoundControlPanel();
		void OpenBrowser(string url);
	}
}
