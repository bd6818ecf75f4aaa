/*
 * Carries an integer Id and a HideDevice flag, which are zero and false by default.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class UpdateHideDeviceStateMessageBag
    {
        public int Id { get; set; }

        public bool HideDevice { get; set; }
    }
}
