using System;
using System.Collections.Generic;
using System.Linq;

namespace Shell.Technical_Services
{
    public static class LoadedAssemblies
    {
        /// <summary>
        /// One line per assembly loaded in the application domain: its full name and location.
        /// </summary>
        public static IEnumerable<string> GetList()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => string.Format("{0}, {1}", assembly.FullName, assembly.IsDynamic ? "(dynamic)" : assembly.Location))
                .OrderBy(line => line)
                .ToList();
        }
    }
}
