/*
 * Carries an integer Id and a FileName string; when unset these are zero and null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSaveSettingsConfigurationMessageBag
    {
        public int Id { get; set; }

        public string FileName { get; set; }
    }
}
