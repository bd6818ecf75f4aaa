using System.Reflection;
using System.Runtime.InteropServices;
using Shell;

[assembly: AssemblyTitle("RalmeVex")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyProduct("RalmeVex")]
[assembly: ComVisible(false)]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyBuildId("LocalBuild")]
