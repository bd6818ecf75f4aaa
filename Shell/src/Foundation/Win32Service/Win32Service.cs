using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Shell.Foundation.Win32Service {
	/// <summary>
	/// The common file dialogs of Windows; each returns the chosen path, or null on cancel.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class Win32Service : IWin32Service {
		public string OpenFileDialog(string fileName, string ext, string filter) {
			return Show(new OpenFileDialog(), fileName, ext, filter);
		}

		public string SaveFileDialog(string fileName, string ext, string filter) {
			return Show(new SaveFileDialog(), fileName, ext, filter);
		}

		private static string Show(FileDialog dialog, string fileName, string ext, string filter) {
			dialog.FileName = fileName;
			dialog.DefaultExt = ext == null ? null : ext.TrimStart('*');
			dialog.Filter = filter;
			return dialog.ShowDialog() == true ? dialog.FileName : null;
		}
	}
}
