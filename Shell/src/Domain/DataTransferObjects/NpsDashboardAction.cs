/*
 * Three possible outcomes, No, Yes or RemindMeLater, of an NPS dashboard action.
 */
namespace Shell.Domain.DataTransferObjects
{
    public enum NpsDashboardAction { No, Yes, RemindMeLater }
}
