/*
 * Carries an integer Id, a Guid SettingId and an IBaseSetting Value, plus a constant MessageKey
 * string equal to the class name; when unset, SettingId is Guid.Empty and Value is null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types.DeviceSettings;

    [ExcludeFromCodeCoverage]
    public class RequestSettingChangeMessageBag
    {
        public const string MessageKey = "RequestSettingChangeMessageBag";
        public int Id { get; set; }

        public Guid SettingId { get; set; }

        public IBaseSetting Value { get; set; }
    }
}
