/*
 * Callback signature for an update check, told whether the user started it.
 */
namespace Shell.Domain.Model.CheckForUpdateService
{
    public delegate void CheckForApplicationUpdatesHandler(bool userInitiated);
}
