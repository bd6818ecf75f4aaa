using System.Collections.Generic;

namespace Evolve75e_Part.Settings.SettingsProtection
{
    public interface ISettingsProtectionHelper
    {
        List<int> ProtectedParameterIds { get; set; }

        bool IsProtected(int parameterId);
    }

    /// <summary>
    /// A setting is protected when the configuration lists its parameter id; a protected setting
    /// is shown but cannot be changed. One helper is shared by all settings of a device.
    /// </summary>
    public class SettingsProtectionHelper : ISettingsProtectionHelper
    {
        private List<int> protectedParameterIds = new List<int>();

        public List<int> ProtectedParameterIds
        {
            get { return protectedParameterIds; }
            // A null list protects nothing.
            set { protectedParameterIds = value ?? new List<int>(); }
        }

        public bool IsProtected(int parameterId)
        {
            return protectedParameterIds.Contains(parameterId);
        }
    }
}
