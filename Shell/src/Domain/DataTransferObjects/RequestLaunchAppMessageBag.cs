/*
 * Carries an integer Id and an App string; when unset they are zero and null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestLaunchAppMessageBag
    {
        public int Id { get; set; }

        public string App { get; set; }
    }
}
