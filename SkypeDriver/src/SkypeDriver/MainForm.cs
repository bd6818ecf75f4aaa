/*
 * Hosts the Skype connection and headset handling on a form whose window procedure first offers
 * each message to the Skype object. The constructor wires a HeadsetProvider and a Skype object to
 * the shared CallManager, and ConnectToSkype must follow it so the form's handle exists for the
 * connection. Skype status and audio device reports come back through the IHeadsetStatus callbacks
 * and are forwarded to SkypeIntegration as state and device updates. USB device changes restart a
 * one-second timer that asks Skype for its audio devices, and StopAndClose tears everything down
 * before the form really closes.
 */
namespace SkypeDriver
{
	using System.ComponentModel;
	using System.Windows.Forms;
	using UsbDeviceInfo;
	using FenlarioTelephonyApi;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
	using System;

    internal class MainForm : Form, IHeadsetStatus
    {
    	/// <summary>
    	/// The sync timer fires every 1000 ms and stops itself after 30 ticks, so one run polls
    	/// Skype's audio devices for about 30 seconds.
    	/// </summary>
    	private const int SYNC_AUDIO_DEVICE_TIMER_INTERVAL = 1000;
        private const int SYNC_AUDIO_DEVICE_TIMER_DURATION = 30;

		private Skype skype;
		private SkypeIntegration.SkypeIntegration skypeIntegration;
		private HeadsetProvider headsetProvider;
		private Timer syncAudioDeviceTimer;
		/// <summary>
		/// Ticks counted in the current run; it goes back to 0 when the run ends or is restarted
		/// while running.
		/// </summary>
		private int syncAudioDeviceTimerTicks;

		private IContainer components;
		private Label label1;
		private Label label2;
		private TextBox SkypeStatus;
		private TextBox HeadsetStatus;

		/// <summary>
		/// Write-only; forwarded to the headset provider so it knows whether Skype is the softphone
		/// in focus, and ignored while no provider exists.
		/// </summary>
		public bool IsInFocus
		{
			set
			{
				if (headsetProvider != null)
					headsetProvider.IsInFocus = value;
			}
		}

		public MainForm(SkypeIntegration.SkypeIntegration skypeIntegration)
		{
			this.skypeIntegration = skypeIntegration;
			Logger.Write(string.Format("SKYPE Assembly: {0}, version: {1}", System.Reflection.Assembly.GetExecutingAssembly().Location, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));
			
			InitializeComponent();
			
			headsetProvider = new HeadsetProvider(this, CallManager.Instance);
			// Focus is true only when this integration's Id equals the Guid currently in focus.
			headsetProvider.IsInFocus = skypeIntegration.Id.Equals(skypeIntegration.SoftphoneInFocus);
			skype = new Skype(this);
			CallManager.Instance.Initialize(skype);
			
			headsetProvider.Start();

			// Created stopped; only RestartSyncAudioDeviceTimer starts it, after a USB device
			// change while Skype is connected.
			syncAudioDeviceTimer = new Timer {Interval = SYNC_AUDIO_DEVICE_TIMER_INTERVAL};
			syncAudioDeviceTimer.Tick += (sender, args) =>
			                          	{
			                          		syncAudioDeviceTimerTicks++;
											skype.SendMessage("GET AUDIO_IN");
											skype.SendMessage("GET AUDIO_OUT");
											// After tick 30 the timer stops and the count resets,
											// so a later restart begins a full new 30-tick run.
											if (syncAudioDeviceTimerTicks >= SYNC_AUDIO_DEVICE_TIMER_DURATION)
			                          		{
			                          			syncAudioDeviceTimer.Stop();
			                          			syncAudioDeviceTimerTicks = 0;
			                          		}
			                          	};
		}

		public void ConnectToSkype()
		{
			Logger.Write("SKYPE Initial SKYPE Skype connect attempt started");
			// The form's Handle is given to skype, whose messages are then filtered in WndProc;
			// reading Handle creates the window on this thread if it does not exist yet.
			skype.Connect(Handle, CallManager.Instance);
			Logger.Write("SKYPE Initial Skype connect attempt completed");
		}

		public void StopAndClose()
		{
			// Polling stops before the provider and skype are torn down, so no tick sends to a
			// disposed Skype object; Close comes last.
			if(syncAudioDeviceTimer.Enabled)
				syncAudioDeviceTimer.Stop();
			headsetProvider.Stop();
			skype.Dispose();
			Close();
		}

		public void DeviceAdded(UsbHidDeviceInfo deviceinfo)
		{
			if (headsetProvider != null)
			{
				headsetProvider.DeviceAdded(deviceinfo);
				// Polling starts only while Skype is connected; otherwise the device lists are
				// requested when the Connected status arrives.
				if (skypeIntegration.CurrentIntegrationState.Connected)
				{
					RestartSyncAudioDeviceTimer();
				}
			}
		}

		public void DeviceRemoved(UsbHidDeviceInfo deviceinfo)
		{
			if (headsetProvider != null)
			{
				headsetProvider.DeviceRemoved(deviceinfo);
				if (skypeIntegration.CurrentIntegrationState.Connected)
				{
					RestartSyncAudioDeviceTimer();
				}
			}
		}

		public void SkypeStatusChanged(bool ok, string message)
		{
			// Messages are matched by exact text, and the first case matches the unformatted
			// template, reported as "Make sure Skype is running and you are logged in". Any other
			// message changes nothing, and ok is not read.
			switch (message)
			{
				case "Make sure {0} is running and you are logged in":
					skypeIntegration.UpdateState(new SoftphoneIntegrationPartInterface.IntegrationState(false, string.Format(message, "Skype")));
					break;
				case "Connected":
					skypeIntegration.UpdateState(new SoftphoneIntegrationPartInterface.IntegrationState(true, string.Empty));
					// On connect the audio devices are requested once right away, without starting
					// the timer.
					skype.SendMessage("GET AUDIO_IN");
					skype.SendMessage("GET AUDIO_OUT");
					break;
				case "Skype refused connection":
				case "Waiting for Skype authorization":
					skypeIntegration.UpdateState(new SoftphoneIntegrationPartInterface.IntegrationState(false, message));
					break;
			}
		}

		public void SkypeAudioDeviceChanged(string name)
		{
			headsetProvider.SetSoftphoneAudioDeviceName(name);
		}

		public void SkypeCallControlDeviceChanged(string name)
		{
			headsetProvider.SetSoftphoneCallControlDeviceName(name);
		}

		public void AudioDeviceChanged(string name)
		{
			// A null device name is stored as an empty string.
			skypeIntegration.UpdateAudioInputDevice(name ?? "");
		}

		public void CallControlDeviceChanged(string usbDevicePath, string device)
		{
			// Only when both are null are they replaced; a single null, e.g. (null, "Headset"), is
			// passed on unchanged.
			if (usbDevicePath == null && device == null)
			{
				// Override null with empty
				skypeIntegration.UpdateCallControlDevice("", "");
			}
			else
			{
				skypeIntegration.UpdateCallControlDevice(usbDevicePath, device);
			}
		}
        
        public void HeadsetStatusChanged(bool ok, string message, string usbDevicePath = null, string deviceName = null)
        {
        }

        protected override void WndProc(ref Message m)
		{
			// Messages that skype.FilterMessage reports as handled bypass the default window
			// processing.
			if (skype != null && skype.FilterMessage(ref m))
				return;
			base.WndProc(ref m);
		}

		private void MainFormClosing(object sender, FormClosingEventArgs e)
		{
			// do NOT really close form - only hide it.
			// Stop will be called on close to really close application!
			// The timer is kept while the form only hides, as the driver goes on using it.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				Hide();
				e.Cancel = true;
			}
			else if (syncAudioDeviceTimer != null)
			{
				syncAudioDeviceTimer.Dispose();
				syncAudioDeviceTimer = null;
			}
		}

		private void RestartSyncAudioDeviceTimer()
		{
			Logger.Write("SKYPE Start timer: Synchronize AUDIO_IN and AUDIO_OUT");
			// A running timer only has its count reset, extending the current run to 30 more ticks
			// instead of starting a second one.
			if (syncAudioDeviceTimer.Enabled)
			{
				syncAudioDeviceTimerTicks = 0;
			}
            else
            {
				syncAudioDeviceTimer.Start();
            }
		}   

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the fixed-size status window with two read-only text boxes, and hooks FormClosing
		/// to MainFormClosing, which supplies the close-to-hide behavior.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.label2 = new Label();
			this.SkypeStatus = new TextBox();
			this.HeadsetStatus = new TextBox();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 44);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(71, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Skype status:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 76);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(75, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Device status:";
			// 
			// SkypeStatus
			// 
			this.SkypeStatus.Location = new System.Drawing.Point(89, 41);
			this.SkypeStatus.Name = "SkypeStatus";
			this.SkypeStatus.ReadOnly = true;
			this.SkypeStatus.Size = new System.Drawing.Size(244, 20);
			this.SkypeStatus.TabIndex = 0;
			this.SkypeStatus.TabStop = false;
			this.SkypeStatus.Text = "Not connected to Skype";
			// 
			// HeadsetStatus
			// 
			this.HeadsetStatus.Location = new System.Drawing.Point(89, 73);
			this.HeadsetStatus.Name = "HeadsetStatus";
			this.HeadsetStatus.ReadOnly = true;
			this.HeadsetStatus.Size = new System.Drawing.Size(244, 20);
			this.HeadsetStatus.TabIndex = 0;
			this.HeadsetStatus.TabStop = false;
			this.HeadsetStatus.Text = "Not connected...";
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(352, 141);
			this.Controls.Add(this.HeadsetStatus);
			this.Controls.Add(this.SkypeStatus);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.Text = "Fenlario Skype Driver";
			this.FormClosing += new FormClosingEventHandler(this.MainFormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
    }
}
