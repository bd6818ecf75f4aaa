/*
 * Carries an integer Id and a SerialNumber string; when unset these are zero and null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestDeviceDataModelDeleteMessageBag
    {
        public int Id { get; set; }

        public string SerialNumber { get; set; }
    }
}
