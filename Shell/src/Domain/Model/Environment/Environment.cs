using System.Diagnostics;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Domain.Model.Environment {
	/// <summary>
	/// Starts the programs, documents and pages that the domain asks for, and ends the process.
	/// The Call Manager and the firmware updater are installed beside the application.
	/// </summary>
	public class Environment : IEnvironment {
		public void ExitApplication() {
			System.Windows.Application.Current.Shutdown();
		}

		public void FastFail(string message) {
			System.Environment.FailFast(message);
		}

		public void OpenLogFile() {
			Process.Start(Logger.LogFilePath);
		}

		public void OpenCallManager(int productId) {
			Process.Start(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "CallManager.exe"), string.Format("-pid {0}", productId));
		}

		public void OpenFirmwareUpdater(string argument) {
			Process.Start(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "FenlarioFirmwareUpdater.exe"), argument ?? string.Empty);
		}

		public void OpenSoundControlPanel() {
			Process.Start("control", "mmsys.cpl");
		}

		public void OpenBrowser(string url) {
			Process.Start(url);
		}
	}
}
