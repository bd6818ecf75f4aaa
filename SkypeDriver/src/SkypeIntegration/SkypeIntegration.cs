/*
 * Exposes Skype to a host through MEF as a softphone integration part, reporting connection state
 * and device names through property change notifications. Start runs a MainForm on a dedicated
 * long-running task with its own message loop and waits up to 10 seconds for it; Stop marshals the
 * shutdown onto that thread and ends the loop. MainForm reports back through the internal Update
 * methods, while focus changes and USB device events from the host are forwarded to the form, the
 * device events through Invoke on its thread. Focus set before Start is kept and applied once the
 * form exists.
 */
namespace SkypeIntegration
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.ComponentModel.Composition;
	using System.Windows.Forms;
	using Microsoft.Practices.EnterpriseLibrary.Logging;
	using SoftphoneIntegrationPartInterface;
	using SkypeDriver;
	using SoftphoneAddRemoveExFeatureInterface;
	using System.Reflection;
	using System.Threading;
	using System.Threading.Tasks;
	using UsbDeviceInfo;

	/// <summary>
	/// Exported as ISoftphoneIntegrationPart, so MEF composition creates it through the
	/// parameterless constructor.
	/// </summary>
	[Export(typeof(ISoftphoneIntegrationPart))]
	public class SkypeIntegration : ISoftphoneIntegrationPart, INotifyPropertyChanged, ISoftphoneAddRemoveExFeatureInterface
	{
		public event PropertyChangedEventHandler PropertyChanged;
		public const string SOFTPHONE_NAME = "Skype";
		private const string INTEGRATION_MODULE_NAME = "Skype Integration Module";       
		private const int GNP_SP_SKYPE = 7;
		
		/// <summary>
		/// Owned by the integration thread; null before Start and after Stop.
		/// </summary>
		private MainForm mainForm;
		/// <summary>
		/// Last focus result, kept so Start can apply it to a form created later.
		/// </summary>
		private bool isInFocus;
		private Guid softphoneInFocus; 
		
        public SkypeIntegration()
		{
			softphoneInFocus = Guid.Empty;
			// Starts disconnected, with the same message MainForm builds from its matching
			// template, formatted with "Skype".
			CurrentIntegrationState = new IntegrationState(false, string.Format("Make sure {0} is running and you are logged in", SkypeIntegration.SOFTPHONE_NAME));
			IsSoftphoneInstalled = IsSkypeInstalled();
		}

		internal void UpdateState(IntegrationState state)
		{
			// Equal states are dropped, so repeated status reports neither log nor raise
			// PropertyChanged.
			if (CurrentIntegrationState.Equals(state))
				return;

			Logger.Write(string.Format("SKYPE connected state: {0}", state.Connected ? "Connected" : "Not connected"));
			if (!string.IsNullOrEmpty(state.Information))
				Logger.Write(string.Format("SKYPE information state: {0}", state.Information));

			CurrentIntegrationState = state;
 
			NotifyPropertyChanged("CurrentIntegrationState");
		}
		internal void UpdateCallControlDevice(string usbDevicePath, string deviceName)
		{
			Logger.Write(string.Format("SKYPE SkypeIntegration.UpdateCallControlDevice. New call control device: {0}", deviceName));
			// usbDevicePath is received but not stored; only the device name becomes
			// CallControlDevice.
			CallControlDevice = deviceName;
			NotifyPropertyChanged("CallControlDevice");
		}

		internal void UpdateAudioInputDevice(string deviceName)
		{
			Logger.Write(string.Format("SKYPE SkypeIntegration.UpdateAudioInputDevice. New audio input device: {0}", deviceName));
			AudioInputDevice = deviceName;
			NotifyPropertyChanged("AudioInputDevice");
		}

		public void DeviceAdded(List<string> usbDevicePaths)
		{
		}

		public void DeviceRemoved(List<string> usbDevicePaths)
		{
		}

		#region ISoftphoneIntegrationPart Members
		
		/// <summary>
		/// Occurs when exceptions thrown from the worker thread.
		/// </summary>
		public event ChangedHandler<Exception> ExceptionFromWorkerThread;
		
		public Version Version
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public bool IsLyncSoftphone
		{
			get { return false; }
		}

		public bool IsSdkSoftphone
		{
			get { return false; }
		}

		public int GnpPreferredSoftphoneId
		{
			get { return GNP_SP_SKYPE; }
		}

		public Guid Id
		{
			// A fixed Guid; each read builds an equal value, which SoftphoneInFocus and MainForm
			// compare against.
			get { return new Guid("323569D3-041C-4D73-BF6E-F8B01D2CF486"); }
		}

		public string Name
		{
			get { return INTEGRATION_MODULE_NAME; }
		}

		public string SoftphoneName
		{
			get { return SOFTPHONE_NAME; }		   
		}

		public bool IsSetPresenceSupported
		{
			get { return true; }
		}

		public bool IsStarted { get; private set; }

		public bool IsCallControlDeviceSupported
		{
			get { return true; }
		}

		public string CallControlDevice { get; set; }

		public bool IsAudioInputDeviceSupported
		{
			get { return true; }
		}

		public string AudioInputDevice { get; set; }
		public bool IsAudioOutputDeviceSupported
		{
			get { return true; }
		}

		public string AudioOutputDevice { get; set; }

		public Guid SoftphoneInFocus
		{
			get { return softphoneInFocus; }
			set
			{
				softphoneInFocus = value;
				isInFocus = Id.Equals(softphoneInFocus);
				if (isInFocus)
					Logger.Write("SKYPE is in focus");
				// Before Start, or after Stop, there is no form and the value waits in isInFocus.
				if(mainForm != null)
					mainForm.IsInFocus = isInFocus;
			}
		}

		public IntegrationState CurrentIntegrationState { get; private set; }

		public bool IsSoftphoneInstalled { get; private set; }

		static bool IsSkypeInstalled()
		{
			return Skype.IsSkypeInstalled();
		}

		bool isSetPresenceEnabled;
		public bool SetPresenceEnabled
		{
			set
			{
				isSetPresenceEnabled = value;
				// The flag is also pushed to the shared CallManager instance.
				CallManager.Instance.SetPresenceEnabled = isSetPresenceEnabled;
			}
			get
			{
				return isSetPresenceEnabled;
			}
		}

		/// <summary>
		/// Starts the Skype integration thread.
		/// </summary>
		public void Start()
		{
			if (IsStarted)
				return;

			Logger.Write("SKYPE Starting Skype Integration thread");
			// Signalled by the worker once the form is constructed, so Start can return before the
			// Skype connect attempt finishes.
			var mainFormStartedEvent = new AutoResetEvent(false);
			Task.Factory.StartNew(() =>
			                      	 	{
											// The form is created on this worker thread, so its
											// window and every later Invoke belong to the loop
											// started by Application.Run below.
											mainForm = new MainForm(this);
											Logger.Write("SKYPE integration thread ready. Skype connected");
				                      	 	mainFormStartedEvent.Set(); 
				                      	 	// Applies focus that was set before the form existed.
				                      	 	mainForm.IsInFocus = isInFocus;
											mainForm.ConnectToSkype();
											// Application.Run without a form runs a message loop
											// on this thread without showing a window; it returns
											// after Stop calls Application.ExitThread.
											Application.Run();
			                       }, TaskCreationOptions.LongRunning).
					// when the integration thread fails update state
				ContinueWith(o =>
				             	{
									UpdateState(new IntegrationState(false, string.Format("Make sure {0} is running and you are logged in", SoftphoneName)));
				             		IsStarted = false;
									
									if (o.Exception != null)
									{
										// o.Exception is an AggregateException, and its
										// InnerException is the first exception the worker threw.
										Logger.Write("SKYPE task exception: " + o.Exception.InnerException.Message);
										if (ExceptionFromWorkerThread != null)
										{
											ExceptionFromWorkerThread(this, o.Exception.InnerException);
										}
									}
				            	},TaskContinuationOptions.OnlyOnFaulted);
							
			// If the form is not ready after 10 seconds, or its thread failed, Start returns and
			// IsStarted stays false.
			if (!mainFormStartedEvent.WaitOne(10000))
				return;
			Logger.Write("SKYPE integration is now started");

			IsStarted = true;
		}

		/// <summary>
		/// Stops the Skype integration thread.
		/// </summary>
		public void Stop()
		{
			if(!IsStarted)
				return;

			Logger.Write("SKYPE Integration: Stopping integration thread");
			// Call MainForms shut down logic before killing message looper thread.
			mainForm.Invoke(new Action(() =>
			{
				Logger.Write("SKYPE Integration: Calling StopAndClose");
				mainForm.StopAndClose();
				mainForm = null;
				Logger.Write("SKYPE Integration: StopAndClose was called");
				// Ends the message loop on the form thread, letting Application.Run and the worker
				// task return.
				Application.ExitThread();																  
			}));

			Logger.Write("SKYPE Integration: The integration thread has stopped");
			IsStarted = false;
		}

		#endregion

		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#region ISoftphoneAddRemoveExFeatureInterface members

		public void DeviceAdded(UsbHidDeviceInfo deviceinfo)
		{
			try
			{
				// The lambda ignores its argument and uses the captured deviceinfo; Invoke runs it
				// on the form's thread, and nothing happens when no form exists.
				Action<UsbHidDeviceInfo> d = (device) => mainForm.DeviceAdded(deviceinfo);
				if (mainForm != null)
				{
					mainForm.Invoke(d, deviceinfo);
				}

			}
			catch (Exception e)
			{
				// Exceptions from Invoke or from the form, for example once its window is gone,
				// are only logged.
				Logger.Write("SKYPE DeviceAdded Exception " + e.Message);
			}

		}

		public void DeviceRemoved(UsbHidDeviceInfo deviceinfo)
		{
			try
			{

				// Same pattern as DeviceAdded: marshalled to the form thread, skipped when no form
				// exists, with failures only logged.
				Action<UsbHidDeviceInfo> d = (device) => mainForm.DeviceRemoved(deviceinfo);
				if (mainForm != null)
				{
					mainForm.Invoke(d, deviceinfo);
				}
			}
			catch (Exception e)
			{
				Logger.Write("SKYPE DeviceRemoved Exception " + e.Message);
			}
		}

		#endregion
	}
}
