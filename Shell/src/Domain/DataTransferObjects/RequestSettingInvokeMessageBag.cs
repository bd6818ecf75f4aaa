/*
 * Carries an integer Id and a Guid SettingId, with a constant MessageKey that holds the class name
 * as a string.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSettingInvokeMessageBag
    {
        public const string MessageKey = "RequestSettingInvokeMessageBag";
        public int Id { get; set; }

        public Guid SettingId { get; set; }
    }
}
