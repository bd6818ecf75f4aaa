/*
 * Carries a list of ProductUpdateInfo items and a ShowUpdateNotification flag, which is false by
 * default.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types;

    [ExcludeFromCodeCoverage]
    public class UpdateProductUpdateInfosMessageBag
    {
        public UpdateProductUpdateInfosMessageBag()
        {
            ProductInfos = new List<ProductUpdateInfo>();
        }

        /// <summary>
        /// With a private setter, the empty list from the constructor is the only instance, so
        /// callers add to it.
        /// </summary>
        public List<ProductUpdateInfo> ProductInfos { get; private set; }

        public bool ShowUpdateNotification { get; set; }
    }
}
