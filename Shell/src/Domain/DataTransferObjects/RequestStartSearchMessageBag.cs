/*
 * Carries an integer Id and a BleDongleSerialNumber string, which are zero and null by default.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestStartSearchMessageBag
    {
        public int Id { get; set; }

        public string BleDongleSerialNumber { get; set; }
    }
}
