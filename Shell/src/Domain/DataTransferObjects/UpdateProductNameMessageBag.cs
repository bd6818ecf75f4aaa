/*
 * Carries a Productname string and a Version, both null unless the sender assigns them.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class UpdateProductNameMessageBag
    {
        public string Productname { get; set; }

        public Version Version { get; set; }
    }
}
