/*
 * A device setting holding one Value picked from the Values list, plus the shared IBaseSetting
 * fields.
 */
using System;
using System.Collections.Generic;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// One value chosen from Values.
    /// </summary>
    [Serializable]
    public class ListSetting : IBaseSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }

        public bool Enabled { get; set; }
        public bool CanInvoke { get; set; }

        public bool IsProtected { get; set; }

        public List<string> Values { get; set; }
        /// <summary>
        /// Nothing in this class checks that Value is one of Values.
        /// </summary>
        public string Value { get; set; }
    }
}
