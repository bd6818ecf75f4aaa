/*
 * NPS entry for the application itself rather than a device. It carries only a product name,
 * defaulting to "None", and the application version. Its BaseUrl setter builds QueryUrl inline,
 * adding the app name, the application version, a fixed SKU and skipProdReg=FALSE to the base
 * address's query. RateProduct logs a tracking entry, asks colleagues through the mediator to open
 * QueryUrl, then announces that the application was rated.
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
    public class NpsDirectInfoViewModel : ViewModelBase
    {
        private readonly IMediatorFacade mediatorFacade;

        #region private members

        private bool isRated;
        private string productName;
        private string directVersion;
        private string baseUrl;
        private string queryUrl;

        #endregion

        public NpsDirectInfoViewModel(IMediatorFacade mediatorFacade)
        {
            this.mediatorFacade = mediatorFacade;
            // Assigned to the field, so no notice fires; ProductName reads "None" until a caller
            // sets it.
            productName = "None";
            mediatorFacade.Register(this);
        }

        ~NpsDirectInfoViewModel()
        {
            mediatorFacade.Unregister(this);
        }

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
        /// DirectVersion must already be set when BaseUrl is assigned, since changing it later does
        /// not rebuild QueryUrl; setting BaseUrl raises no notification of its own.
        /// </summary>
        public string BaseUrl
        {
            get { return baseUrl; }
            set
            {
                baseUrl = value;
                    // With either value empty the setter stops after storing BaseUrl, leaving
                    // QueryUrl as it was, null if never built.
                    if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrEmpty(DirectVersion))
                        return;

                    // Create the Builder object with the full query url to be able to easily extend it
                    // It's possible that the baseUrl starts with http or https, so make sure to lower that string before modifying the query url.
                    var u = new UriBuilder(BaseUrl.ToLower());

                    // Remove the default port number from the query url.
                    u.Port = -1;

                    // Parse the Query part of the url into a collection of name/value pairs
                    var queries = HttpUtility.ParseQueryString(u.Query);

                    // Indexer assignment overwrites any same-named parameter already in the base
                    // address, so each key appears once.
                    queries["appname"] = "ralmevex";
                    queries["appver"] = DirectVersion;
                    queries["SKU"] = "14501-03";            //Hard coding SKU, since this is not done by applying settings
                    queries["skipProdReg"] = "FALSE";

                    // The collection's ToString URL-encodes names and values.
                    u.Query = queries.ToString();

                    QueryUrl = u.ToString();
            }
        }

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

        private void RateProduct()
        {
            // ProductName appears only in this log line, never in the link.
            Logger.Write(
                string.Format("[Track:UI Interaction.NPS rate {0}_{1}]", ProductName, DirectVersion),
                "RI");

            mediatorFacade.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag { Url = QueryUrl });
            // Unlike the device variant, the rated message carries no data.
            mediatorFacade.NotifyColleagues("DirectNpsRatedMessageBag", new DirectNpsRatedMessageBag());
        }

        #endregion
    }
}
