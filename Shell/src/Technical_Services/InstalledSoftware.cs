/*
 * Builds a sorted list of installed programs without repeats. It reads the DisplayName and
 * DisplayVersion values under the Uninstall key from three places: the machine hive in both its
 * 64-bit and 32-bit registry views, and the current user's hive. GetList collects each source
 * through ReadUninstallEntries, then merges them.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Shell.Technical_Services
{
    public static class InstalledSoftware
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// One line per installed program, "name version", from the uninstall entries of the
        /// machine (both registry views) and of the user, sorted and without repeats.
        /// </summary>
        public static IEnumerable<string> GetList()
        {
            var programs = new List<string>();
            // The two views of the machine hive can list the same program, which gives the same
            // line twice; Distinct below drops such repeats.
            programs.AddRange(ReadUninstallEntries(RegistryHive.LocalMachine, RegistryView.Registry64));
            programs.AddRange(ReadUninstallEntries(RegistryHive.LocalMachine, RegistryView.Registry32));
            programs.AddRange(ReadUninstallEntries(RegistryHive.CurrentUser, RegistryView.Default));
            // Distinct compares whole lines exactly, so the same name with another version stays
            // as a separate line, and OrderBy sorts with the current culture's string comparison.
            return programs.Distinct().OrderBy(program => program).ToList();
        }

        private static IEnumerable<string> ReadUninstallEntries(RegistryHive hive, RegistryView view)
        {
            var programs = new List<string>();
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var uninstallKey = baseKey.OpenSubKey(UninstallKey))
            {
                // A hive without an Uninstall key adds nothing from that source instead of
                // failing.
                if (uninstallKey == null)
                {
                    return programs;
                }

                foreach (var name in uninstallKey.GetSubKeyNames())
                {
                    using (var programKey = uninstallKey.OpenSubKey(name))
                    {
                        // Subkeys that give no key, or have no DisplayName, are skipped, so only
                        // entries with a visible name are listed.
                        var displayName = programKey?.GetValue("DisplayName") as string;
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            // A missing DisplayVersion formats as empty, so "Foo" with no version
                            // gives "Foo " and Trim turns it into "Foo".
                            programs.Add(string.Format("{0} {1}", displayName, programKey.GetValue("DisplayVersion")).Trim());
                        }
                    }
                }
            }

            return programs;
        }
    }
}
