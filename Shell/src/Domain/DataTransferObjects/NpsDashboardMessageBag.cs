/*
 * Carries one NpsDashboardAction value in a settable Action property.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class NpsDashboardMessageBag
    {
        public NpsDashboardAction Action { get; set; }
    }
}
