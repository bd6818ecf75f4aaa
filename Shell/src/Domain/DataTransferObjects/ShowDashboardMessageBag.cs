/*
 * Carries one ShowDashboard flag, which is false unless the sender sets it.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class ShowDashboardMessageBag
    {
        public bool ShowDashboard { get; set; }
    }
}
