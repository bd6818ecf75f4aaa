/*
 * Carries one ShowProductRegistrationForm flag, which is false unless the sender sets it.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class UpdateShowProductRegistrationMessageBag
    {
        public bool ShowProductRegistrationForm { get; set; }
    }
}
