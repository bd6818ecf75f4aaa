/*
 * Shows open and save file dialogs, each of which returns a string.
 */
namespace Shell.Foundation.Win32Service {
	public interface IWin32Service{
		string OpenFileDialog(string fileName, string ext, string filter);
		string SaveFileDialog(string fileName, string ext, string filter);
	}
}
