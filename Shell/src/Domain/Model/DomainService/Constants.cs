/*
 * Holds a single GUID value as a public static field for the domain services.
 */
using System;

namespace Shell.Domain.Model.DomainService
{
    public static class Constants
    {
        #region Public Fields

        public static Guid AdvancedPcCallGuid = new Guid("{1DF5CD55-AAC7-4293-A230-59F3BD9D4ACD}");

        #endregion
    }
}
