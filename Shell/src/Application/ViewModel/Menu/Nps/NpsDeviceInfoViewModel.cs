/*
 * Holds one device's details for its NPS rating entry and builds the rating link from them.
 * Setting BaseUrl is the only trigger that rebuilds QueryUrl, and the rebuild reads whatever
 * device properties are set at that moment, so callers must set those first and BaseUrl last.
 * RateProduct logs a tracking entry, asks colleagues through the mediator to open QueryUrl, and
 * reports the device's Esn as rated. The instance registers with the mediator on construction and
 * unregisters only in its finalizer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu.Nps
{
    [ExcludeFromCodeCoverage]
    public class NpsDeviceInfoViewModel : ViewModelBase
    {
        private readonly IMediatorFacade mediatorFacade;

        #region private members

        private bool isRated;
        private string productName;
        private string toolTipText;
        private string esn;
        private string productId;
        private string vendorId;
        private string majorType;
        private string identifier;
        private string skuId;
        private string firmwareVersion;
        private string directVersion;
        private string baseUrl;
        private string queryUrl;

        #endregion

        public NpsDeviceInfoViewModel(IMediatorFacade mediatorFacade)
        {
            this.mediatorFacade = mediatorFacade;
            mediatorFacade.Register(this);

        }

        ~NpsDeviceInfoViewModel()
        {
            mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// This setter and the similar ones below skip notification when the value is unchanged, so
        /// assigning the same data again does not refresh the view.
        /// </summary>
        public bool IsRated
        {
            get { return isRated; }
            set
            {
                if (isRated != value)
                {
                    isRated = value;
                    RaisePropertyChanged("IsRated");
                }
            }

        }

        public string ProductName
        {
            get { return productName; }
            set
            {
                if (productName != value)
                {
                    productName = value;
                    RaisePropertyChanged("ProductName");
                }
            }
        }

        public string ToolTipText
        {
            get { return toolTipText; }
            set
            {
                if (toolTipText != value)
                {
                    toolTipText = value;
                    RaisePropertyChanged("ToolTipText");
                }
            }
        }

        public string Esn
        {
            get { return esn; }
            set
            {
                if (esn != value)
                {
                    esn = value;
                    RaisePropertyChanged("Esn");
                }
            }
        }

        public string ProductId
        {
            get { return productId; }
            set
            {
                if (productId != value)
                {
                    productId = value;
                    RaisePropertyChanged("ProductId");
                }
            }
        }

        public string VendorId
        {
            get { return vendorId; }
            set
            {
                if (vendorId != value)
                {
                    vendorId = value;
                    RaisePropertyChanged("VendorId");
                }
            }
        }

        public string MajorType
        {
            get { return majorType; }
            set
            {
                if (majorType != value)
                {
                    majorType = value;
                    RaisePropertyChanged("MajorType");
                }
            }
        }
        public string Identifier
        {
            get { return identifier; }
            set
            {
                if (identifier != value)
                {
                    identifier = value;
                    RaisePropertyChanged("Identifier");
                }
            }
        }

        public string SkuId
        {
            get { return skuId; }
            set
            {
                if (skuId != value)
                {
                    skuId = value;
                    RaisePropertyChanged("SkuId");
                }
            }
        }

        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set
            {
                if (firmwareVersion != value)
                {
                    firmwareVersion = value;
                    RaisePropertyChanged("FirmwareVersion");
                }
            }
        }

        public string DirectVersion
        {
            get { return directVersion; }
            set
            {
                if (directVersion != value)
                {
                    directVersion = value;
                    RaisePropertyChanged("DirectVersion");
                }
            }
        }


        /// <summary>
        /// No PropertyChanged is raised for BaseUrl itself; the view sees the change only through
        /// QueryUrl.
        /// </summary>
        public string BaseUrl
        {
            get { return baseUrl; }
            set
            {
                baseUrl = value;
                UpdateQueryUrl();
            }
        }

        /// <summary>
        /// Replaced wholesale by UpdateQueryUrl, and unlike the other setters it notifies even when
        /// the value is unchanged.
        /// </summary>
        public string QueryUrl
        {
            get { return queryUrl; }
            set
            {
                queryUrl = value;
                RaisePropertyChanged("QueryUrl");
            }
        }

        #region Commands

        private RelayCommand rateProductCmd;

        public ICommand RateProductCmd
        {
            get { return rateProductCmd ?? (rateProductCmd = new RelayCommand(RateProduct)); }
        }

        /// <summary>
        /// If the link was never built because BaseUrl or DirectVersion was empty at the time, Url
        /// goes out as whatever QueryUrl last held, null at first.
        /// </summary>
        private void RateProduct()
        {
            Logger.Write(
                string.Format("[Track:UI Interaction.NPS rate {0}_{1}]", ProductName, FirmwareVersion),
                "RI");

            mediatorFacade.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag { Url = QueryUrl });
            mediatorFacade.NotifyColleagues("DeviceNpsRatedMessageBag", new DeviceNpsRatedMessageBag { SerialNumber = Esn });
        }

        private void UpdateQueryUrl()
        {
            // Without both a base address and the application version no link is produced, and the
            // previous QueryUrl stays.
            if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrEmpty(DirectVersion))
                return;

            // Create the Builder object with the full query url to be able to easily extend it
            // It's possible that the baseUrl starts with http or https, so make sure to lower that string before modifying the query url.
            var u = new UriBuilder(BaseUrl.ToLower());

            // Remove the default port number from the query url.
            u.Port = -1;

            // Parse the Query part of the url into a collection of name/value pairs
            var queries = HttpUtility.ParseQueryString(u.Query);

            // Indexer assignment replaces any value already present under the same key in the base
            // address's query, so each parameter appears once.
            queries["appname"] = "ralmevex";
            queries["appver"] = DirectVersion;

            // Vendor and product ids go in only as a pair, lowered: VendorId "ABC" with ProductId
            // "12F" adds vid=abc and pid=12f, but ProductId alone adds neither.
            if(!String.IsNullOrEmpty(ProductId) && !String.IsNullOrEmpty(VendorId))
            {
                queries["vid"] = VendorId.ToLower();
                queries["pid"] = ProductId.ToLower();
            }

            // Same pairing rule as above for major type and identifier.
            if(!String.IsNullOrEmpty(MajorType) && !String.IsNullOrEmpty(Identifier))
            {
                queries["majortype"] = MajorType.ToLower();
                queries["identifier"] = Identifier.ToLower();
            }

            if(!String.IsNullOrEmpty(Esn) && !Esn.Contains("AutoGenerated"))
                queries["esn"] = Esn.ToLower();

            // SKU, firmware and product name keep their original case, unlike the values above.
            if (!String.IsNullOrEmpty(SkuId))
                queries["SKU"] = SkuId;

            if (!String.IsNullOrEmpty(FirmwareVersion))
                queries["firmware"] = FirmwareVersion;

            if (!String.IsNullOrEmpty(ProductName))
                queries["prodName"] = ProductName;

            queries["skipProdReg"] = "FALSE";

            // The parsed collection's ToString URL-encodes names and values, so a product name
            // with spaces is escaped in the final link.
            u.Query = queries.ToString();

            // Assigning through the property raises PropertyChanged for QueryUrl.
            QueryUrl = u.ToString();
        }

        #endregion
    }
}
