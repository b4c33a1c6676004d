using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Host;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.SDK.AndroidTV {
	/// <summary>
	/// SOLNOTEC.SDK.AndroidTV Extension
	/// </summary>
	public partial class Extension : CPLLCSDKExtension {
		CPLLCSDKDeviceVideoServer videoServer;
		AndroidTVPlayer player;
		SOLNOTECAndroidTV tv;
		int pairingCount;
		volatile bool disposing;
		string prevAddress = string.Empty;
		volatile string savedHost = string.Empty;
		readonly object lockObject = new object();

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="args"></param>
		/// <param name="resources"></param>
		public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
		: base(args, resources, defaultDevice(), defaultSettings(), sName("EAA8933072B9A71"))
		{
			// wrap it all in a try to make sure the extension comes online regardless
			try {
				onConsole?.Invoke(string.Format(sName("EAA8933072B9A73"), sName("EAA8933072B9A71"), isTesting));

				player = (AndroidTVPlayer)this.Device;
				tv = player.tv;

				// Console output from the TV object is on only while testing; debuggingChanged
				// switches it later.
				tv.setConsole(isTesting ? toConsole : null);
				tv.onException = onException;
				tv.onError = doError;
				tv.onInvalidAddress = doInvalidAddress;
				tv.onNotPaired = doNotPaired;
				tv.onAdd = doAdd;
				// These handlers are set before videoServer exists, which is why doAdd and
				// doUpdate use ?. on it.
				tv.onUpdate = doUpdate;

				videoServer = new CPLLCSDKDeviceVideoServer(this, player);
				videoServer.onConsole = toConsole;
				videoServer.onException = onException;
				setupExtension();
				videoServer.Link();
			}
			catch (Exception ex) {
				onException(sName("EAA8933072B9A76"), ex);
			}
		}

		/// <summary>
		/// overridden Dispose method.
		/// force commands not to arrive after dispose.
		/// </summary>
		public override void Dispose() {
			onConsole?.Invoke(sName("EAA8933072B9B2B"));
			// This is set before tv is disposed, so callbacks and queued threads that check it
			// stop acting.
			disposing = true;

			tv?.Dispose();
			videoServer?.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// notification that logging has been turned on or off
		/// </summary>
		/// <param name="on"></param>
		public override void debuggingChanged(bool on) {
			onConsole?.Invoke(string.Format(sName("EAA8933072CA42B"), sName("EAA8933072B9A71"), on));
			tv?.setConsole(on ? toConsole : null);
		}

		/// <summary>
		/// create and set up the device
		/// </summary>
		/// <returns></returns>
		static AndroidTVPlayer defaultDevice() {
			AndroidTVPlayer d = new SOLNOTECAndroidTV().player;
			d.Name = sName("EAA8933072B9A71");
			d.URL = sName("EAA8933072B9B72");
			return d;
		}

		/// <summary>
		/// create defult settings
		/// </summary>
		/// <returns></returns>
		static CPLLCSDKDeviceSettings defaultSettings() {
			return new() {
				isExtension = true,
				licenseKey = sName("EAA8933072BC37C"),
				isDevice = false,
				hasActions = false,
				hasEvents = false,
				hasEnableDisable = false,
				useSaveState = false,
				promptPolling = false,
				isTcp = true,
				defHost = string.Empty,
				defPort = SOLNOTECAndroidTV.cPort,
			};
		}

		/// <summary>
		/// notification that the license state has changed
		/// pass it on to parent class
		/// </summary>
		/// <param name="state"></param>
		public override void licenseStateChanged(bool state) {
			onConsole?.Invoke(string.Format(sName("EAA8933072BC3B0"), sName("EAA8933072B9A71"), state));

			// A lost licence disables the TV object as well as the video server.
			tv.enabled = state;
			videoServer.licenseStateChanged(state);
			videoServer.Update();
		}

		/// <summary>
		/// set up all the configuration stuff
		/// </summary>
		void setupExtension() {
			onConsole?.Invoke(sName("EAA8933072BC4CE"));

			// begin building the extension.  parent parameters are whether to allow changing connection info, and whether to ignore connection info
			beginExtension(true, true);

			// add all the standard prompts that must be added to every extension
			standardPromptsExtension();

			nd.addString(sName("EAA8933072BC5BA"), sName("EAA8933072BC572"), sName("EAA8933072BC534"), string.Empty, false, false);

			nd.addSaved<string>(sName("EAA8933072BC5F8"), string.Empty);
			nd.addSaved<string>(sName("EAA8933072BC5E8"), string.Empty);
			nd.addSaved<string>(sName("EAA8933072BC5D1"), string.Empty);

			nd.errorsOn(sName("EAA8933072BC59C"), new string[] { sName("EAA8933072BC5BA") });

			endExtension(ApplyConfigurationItems);
		}

		/// <summary>
		/// write the new configuration, then do stuff with it
		/// </summary>
		/// <param name="action"></param>
		/// <param name="stepId"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			try {
				onConsole?.Invoke(string.Format(sName("EAA8933072BC643"), sName("EAA8933072B9A71"), action, stepId));

				// This step stores nothing and reports no errors.
				if (stepId == sName("EAA8933072BC5F1")) {
					// the user has changed something, but doesn't want to commit it
					return null;
				}
				else {
					// write the new configuration
					base.ApplyConfigurationItems(action, stepId, values);

					// Each step runs only while no configuration errors are recorded, since an
					// earlier step may add one.
					if (eDict.Count == 0) doConnect();
					if (eDict.Count == 0) doPair();

					// do other stuff
					if (eDict.Count == 0) {
						RaiseDefinitionChangedEvent();
						videoServer.Update();
						onEnd();
						onConsole?.Invoke(sName("EAA8933072BC629"));
					}
				}
			}
			catch (Exception ex) {
				onException(sName("EAA8933072BC66D"), ex);
			}

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// do the connection logic based on the latest configuration
		/// </summary>
		void doConnect() {
			onConsole?.Invoke(sName("EAA8933072BC707"));

			string host = (nd.getString(sName("EAA8933072BC78B")) ?? string.Empty).Trim();
			int port = (int)nd.getLong(sName("EAA8933072BC75A"));
			// For example, host "box" and port 6466 give "box:6466".
			string currAddress = $"{host}:{port}";

			if (host == string.Empty) return;
			// The address is recorded before the thread is queued, so applying the same host and
			// port again does not reconnect.
			if (currAddress == prevAddress) return;

			prevAddress = currAddress;
			savedHost = host;

			// Connecting runs on the thread pool, and savedHost is volatile so the pairing thread
			// reads the latest host.
			ThreadPool.QueueUserWorkItem(new(threadStartConnect));
		}

		void forgetAddress(string c) {
			onConsole?.Invoke(sName("EAA8933072BC8B5") + c);
			// This clears the remembered address only if it still equals c, so the next apply
			// connects again, while a newer address stored in the meantime is kept.
			Interlocked.CompareExchange(ref prevAddress, string.Empty, c);
		}

		/// <summary>
		/// attempt to create a certificate
		/// </summary>
		/// <returns></returns>
		bool doCertificate() {
			onConsole?.Invoke(string.Format(sName("EAA8933072BC913"), sName("EAA8933072B9A71"), tv.hasCertificate, nd.isRestored));

			if (tv.hasCertificate) return true;

			// No certificate is made until saved values are restored, so a stored pair is never
			// overwritten by a fresh one.
			if (!nd.isRestored) return false;

			string cert = nd.getSaved<string>(sName("EAA8933072BC5F8"), string.Empty) ?? string.Empty;
			string key = nd.getSaved<string>(sName("EAA8933072BC5E8"), string.Empty) ?? string.Empty;

			if (cert != string.Empty && key != string.Empty && tv.setCertificate(cert, key)) return true;

			onConsole?.Invoke(sName("EAA8933072BC8ED"));
			if (!SOLNOTECAndroidTV.makeCertificate(out cert, out key, onConsole, onException)) return false;
			if (!tv.setCertificate(cert, key)) return false;

			nd.storeSaved<string>(sName("EAA8933072BC5F8"), cert, ConfigurationController);
			nd.storeSaved<string>(sName("EAA8933072BC5E8"), key, ConfigurationController);
			// A new certificate invalidates any earlier pairing, so the stored code is cleared and
			// doPair will not skip the next entry.
			nd.storeSaved<string>(sName("EAA8933072BC5D1"), string.Empty, ConfigurationController);
			return true;
		}

		/// <summary>
		/// do the pairing logic based on the latest configuration
		/// </summary>
		void doPair() {
			onConsole?.Invoke(sName("EAA8933072BC972"));
			string token = (nd.getString(sName("EAA8933072BC5BA")) ?? string.Empty).Trim().ToUpperInvariant();
			// The code is upper-cased before it is compared with the stored code, and a code that
			// has already paired is not sent again.
			if (token == string.Empty || token == (nd.getSaved<string>(sName("EAA8933072BC5D1"), string.Empty) ?? string.Empty)) return;

			// if not currently pairing, try to pair
			if (!tv.isPairing) {
				onConsole?.Invoke(sName("EAA8933072BC98A"));
				doDevicePair();
				// A code entered while no pairing session is running cannot be checked, so pairing
				// is started and the code is treated as invalid.
				invalidToken();
				return;
			}
			
			// if currently pairing, try to validate the token
			bool? ok = tv.finishPairing(token);
			onConsole?.Invoke(string.Format(sName("EAA8933072BC973"), sName("EAA8933072B9A71"), ok));
			// A null or false result both count as failure.
			if (ok == true) {
				nd.storeSaved<string>(sName("EAA8933072BC5D1"), token, ConfigurationController);
			}
			else {
				// failed then start the pairing process again
				invalidToken();
				// Pairing is restarted only if the box's session has ended.
				if (!tv.isPairing) doDevicePair();
			}
		}

		/// <summary>
		/// user needs to pair
		/// </summary>
		void doNotPaired() {
			onConsole?.Invoke(sName("EAA8933072BC9F9"));

			// Callbacks that arrive after Dispose must not write to the saved configuration.
			if (disposing) return;

			nd.storeSaved<string>(sName("EAA8933072BC5D1"), string.Empty, ConfigurationController);

			doDevicePair();
		}

		/// <summary>
		/// start the process to pair the device
		/// </summary>
		void doDevicePair() {
			onConsole?.Invoke(sName("EAA8933072BCA8D") + savedHost);
			if (disposing || savedHost == string.Empty || tv.isPairing) return;

			// Only one pairing thread may be queued at a time; the count goes from 0 to 1 here and
			// back to 0 in the finally of threadStartPair, so calls made during a running attempt
			// are dropped.
			if (Interlocked.CompareExchange(ref pairingCount, 1, 0) != 0) return;

			ThreadPool.QueueUserWorkItem(new(threadStartPair));
		}

		/// <summary>
		/// somebody somewhere used one of the module's APIs
		/// </summary>
		public override void onUpdate() {
			onConsole?.Invoke(sName("EAA8933072BCAF1"));
			videoServer.Update();
		}

		// the next section are all the callback handlers for the TV object
		void doError(string m) {
			onConsole?.Invoke(sName("EAA8933072BCBAB") + m);
		}

		void doInvalidAddress() {
			onConsole?.Invoke(sName("EAA8933072BCBD9"));
		}

		void doAdd(SOLNOTECBaseDevice m) {
			videoServer?.Update();
		}

		void doUpdate(SOLNOTECBaseDevice m) {
			videoServer?.Update();
		}

		/// <summary>
		/// pairing is attempted on a thread to not clog up the system
		/// </summary>
		/// <param name="a"></param>
		void threadStartPair(object? a) {
			try {
				// The thread may start after Dispose, so disposing is checked again here.
				if (!disposing) tv.startPairing(savedHost, sName("EAA8933072BCC04"), SOLNOTECAndroidTV.cPairPort);
			}
			catch (Exception ex) {
				onException(sName("EAA8933072BCC60"), ex);
			}
			finally {
				Interlocked.Exchange(ref pairingCount, 0);
			}
		}
	}
}
