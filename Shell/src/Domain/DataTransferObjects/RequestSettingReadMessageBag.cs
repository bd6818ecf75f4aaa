/*
 * Carries an integer Id and a ReportEndUserError flag, which are zero and false by default.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSettingReadMessageBag
    {
        public int Id { get; set; }

        public bool ReportEndUserError { get; set; }
    }
}
