/*
 * Carries one ISoftphoneSetting, which is null until a sender assigns an implementation of that
 * interface.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types.SoftphoneSettings;

    [ExcludeFromCodeCoverage]
    public class UpdateSoftphoneSettingsMessageBag
    {
        public ISoftphoneSetting SoftphoneSetting { get; set; }
    }
}
