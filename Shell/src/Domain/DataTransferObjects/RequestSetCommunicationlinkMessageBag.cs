/*
 * Carries an integer Id and a Communicationlink flag; when unset they default to zero and false.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSetCommunicationlinkMessageBag
    {
        public int Id { get; set; }

        public bool Communicationlink { get; set; }
    }
}
