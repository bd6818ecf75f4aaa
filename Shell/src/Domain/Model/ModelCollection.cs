/*
 * Builds the shell's domain objects in dependency order and hands them the shared work queue,
 * mediator, configuration and error reporter. Once every object exists, it initializes and starts
 * them. The parameterless constructor supplies the real settings access, device cache,
 * environment, part discovery and USB and child scanners, and the other constructor lets callers
 * pass their own. Each service can only receive objects created above it, so a new service must be
 * placed after everything it takes.
 */
using System;
using System.IO;
using BluetoothLowEnergyDongleFeatureInterface;
using ChildDeviceScannerInterface;
using UsbDeviceScannerInterface;
using Shell.Domain.Model.CheckForUpdateService;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Model.Environment;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.FeatureService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.NpsService;
using Shell.Domain.Model.OfflineDeviceScanner;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Synchronization;
using Shell.Technical_Services.Messaging;

namespace Shell.Domain.Model {
	/// <summary>
	/// The composition root: builds the configuration, the services and the plug-in discovery,
	/// starts them, and holds them strongly (the mediator holds its colleagues weakly).
	/// </summary>
	public class ModelCollection : IModelCollection {
		/// <summary>
		/// C# evaluates these arguments before the chained constructor runs.
		/// CreateGeneralSettingsAccess therefore sets DataDirectory and creates the Database folder
		/// before Configuration is built.
		/// </summary>
		public ModelCollection()
			: this(CreateGeneralSettingsAccess(), new CachedDeviceAccess(), new global::Shell.Domain.Model.Environment.Environment(), new global::Shell.Domain.Model.MEFParts.MEFParts(), new global::UsbDeviceScanner.UsbDeviceScanner(), new global::ChildDeviceScanner.ChildDeviceScanner()) {
		}

		public ModelCollection(IGeneralSettingsAccess generalSettingsAccess, ICachedDeviceAccess cachedDeviceAccess, IEnvironment environment, IMEFParts mefParts, IUsbDeviceScanner usbDeviceScanner, IChildDeviceScanner childDeviceScanner) {
			// The work queue and the mediator come first because most later services take one or
			// both of them.
			this.WorkQueue = new WorkQueue();
			this.MediatorFacade = new MediatorFacade();
			this.Configuration = new global::Shell.Domain.Model.Configuration.Configuration(new ConfigurationManagerAccess(), generalSettingsAccess, cachedDeviceAccess);
			// ErrorReportingService registers with the mediator in its own constructor, so it
			// answers error requests from this point on. It is then passed to most of the services
			// built below.
			this.ErrorReportingService = new global::Shell.Domain.Model.ErrorReportingService.ErrorReportingService(this.MediatorFacade, this.Configuration);
			this.Environment = environment;
			this.MEFParts = mefParts;
			this.UsbDeviceScanner = usbDeviceScanner;
			this.ChildDeviceScanner = childDeviceScanner;
			this.OfflineDeviceScanner = new global::Shell.Domain.Model.OfflineDeviceScanner.OfflineDeviceScanner(this.Configuration);
			// The local keeps the concrete FeatureService type so that its Features map can be
			// filled below. DevicePluginService receives it before any feature has been
			// registered.
			var featureService = new global::Shell.Domain.Model.FeatureService.FeatureService();
			this.FeatureService = featureService;
			this.DevicePluginService = new global::Shell.Domain.Model.DevicePluginService.DevicePluginService(mefParts, this.WorkQueue, usbDeviceScanner, this.OfflineDeviceScanner, childDeviceScanner, this.Configuration, this.FeatureService, this.ErrorReportingService);
			this.DevicePluginMergeService = new global::Shell.Domain.Model.DevicePluginMergeService.DevicePluginMergeService(this.WorkQueue, this.DevicePluginService, this.ErrorReportingService, this.Configuration);
			this.BleDongleFeature = new BleDongleFeature(mefParts, this.Configuration, this.DevicePluginService, this.DevicePluginMergeService, this.WorkQueue, this.MediatorFacade, this.ErrorReportingService);
			// Registers the BLE dongle feature under its interface type, so a lookup by
			// typeof(IBluetoothLowEnergyDongleFeature) returns this instance.
			featureService.Features[typeof(IBluetoothLowEnergyDongleFeature)] = this.BleDongleFeature;
			this.SoftphoneIntegrationService = new global::Shell.Domain.Model.SoftphoneIntegrationService.SoftphoneIntegrationService(mefParts, this.WorkQueue, this.MediatorFacade, usbDeviceScanner, this.ErrorReportingService, this.DevicePluginService, this.Configuration);
			this.CheckForUpdateService = new global::Shell.Domain.Model.CheckForUpdateService.CheckForUpdateService(this.WorkQueue, this.Configuration, this.MediatorFacade);
			// DomainService is built after the merge, softphone, plug-in and update services
			// because it takes all of them.
			this.DomainService = new global::Shell.Domain.Model.DomainService.DomainService(this.WorkQueue, this.MediatorFacade, this.DevicePluginMergeService, this.SoftphoneIntegrationService, this.DevicePluginService, this.CheckForUpdateService, this.Configuration, environment, this.ErrorReportingService);
			this.NpsService = new global::Shell.Domain.Model.NpsService.NpsService(this.WorkQueue, this.MediatorFacade, this.ErrorReportingService, this.Configuration, this.DevicePluginMergeService);

			// Initialization and start calls come only after construction, so each service's
			// collaborators already exist when it begins work. The merge service is initialized
			// before the plug-in service it was given.
			this.DevicePluginMergeService.Initialize();
			this.DevicePluginService.Initialize();
			this.SoftphoneIntegrationService.Start();
			usbDeviceScanner.Start();
			this.OfflineDeviceScanner.Start();
			this.CheckForUpdateService.Start();
			// The work queue is started last, after every service that was handed it has been
			// initialized or started.
			this.WorkQueue.Start();
		}

		public IWorkQueue WorkQueue { get; private set; }
		public IMediatorFacade MediatorFacade { get; private set; }
		public IConfiguration Configuration { get; private set; }
		public IErrorReportingService ErrorReportingService { get; private set; }
		public IEnvironment Environment { get; private set; }
		public IMEFParts MEFParts { get; private set; }
		public IUsbDeviceScanner UsbDeviceScanner { get; private set; }
		public IChildDeviceScanner ChildDeviceScanner { get; private set; }
		public IOfflineDeviceScanner OfflineDeviceScanner { get; private set; }
		public IFeatureService FeatureService { get; private set; }
		public IDevicePluginService DevicePluginService { get; private set; }
		public IDevicePluginMergeService DevicePluginMergeService { get; private set; }
		public IFeature BleDongleFeature { get; private set; }
		public ISoftphoneIntegrationService SoftphoneIntegrationService { get; private set; }
		public ICheckForUpdateService CheckForUpdateService { get; private set; }
		public IDomainService DomainService { get; private set; }
		public INpsService NpsService { get; private set; }

		/// <summary>
		/// |DataDirectory| is the roaming application data folder. The diagnostic report reads the
		/// files of Fenlario\Direct there; the database files, which the database server keeps open,
		/// live in its Database folder. Both are set before the first context opens.
		/// </summary>
		private static IGeneralSettingsAccess CreateGeneralSettingsAccess() {
			string applicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			// Setting DataDirectory on the AppDomain makes |DataDirectory| in connection strings
			// resolve to this folder. It has to happen before GeneralSettingsAccess and
			// Configuration could open a context.
			AppDomain.CurrentDomain.SetData("DataDirectory", applicationData);
			// CreateDirectory creates every missing folder along the path and does nothing if they
			// already exist, so repeated starts do not fail here.
			Directory.CreateDirectory(Path.Combine(applicationData, @"Fenlario\Direct\Database"));
			return new GeneralSettingsAccess();
		}
	}
}
