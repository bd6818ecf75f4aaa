/*
 * Carries a single integer Id, which is zero unless the sender assigns it.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSettingWriteMessageBag
    {
        public int Id { get; set; }
    }
}
