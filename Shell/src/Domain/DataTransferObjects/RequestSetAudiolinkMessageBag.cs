/*
 * Carries an integer Id and an Audiolink flag, which are zero and false by default.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSetAudiolinkMessageBag
    {
        public int Id { get; set; }

        public bool Audiolink { get; set; }
    }
}
