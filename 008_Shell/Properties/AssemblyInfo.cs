using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Shell;

[assembly: AssemblyTitle("RalmeVex")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyProduct("RalmeVex")]
[assembly: ComVisible(false)]

// The WindowChrome buttons find their default styles in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyBuildId("LocalBuild")]
