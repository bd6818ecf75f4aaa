/*
 * Carries a list of BleDongleDataModel items, which the constructor starts empty.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Model.DomainService;

    [ExcludeFromCodeCoverage]
    public class UpdateBleDongleInfoMessageBag
    {
        public UpdateBleDongleInfoMessageBag()
        {
            BleDongles = new List<BleDongleDataModel>();
        }

        /// <summary>
        /// A public field rather than a property, so any holder can replace the list or set it to
        /// null.
        /// </summary>
        public IList<BleDongleDataModel> BleDongles;
    }
}
