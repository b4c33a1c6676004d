using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.EntityModel.AV {
	/// <summary>
	/// A video server device as the host sees it: its state is handed to the host through the owner
	/// whenever it changes.
	/// </summary>
	public class CPLLCSDKDeviceVideoServer : IDisposable {
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		readonly ICPLLCOwner owner;
		readonly SOLNOTECVideoServerDevice device;
		readonly object lockObject = new object();
		bool isLicensed = true;
		bool isLinked;
		Dictionary<string, object> published;

		public CPLLCSDKDeviceVideoServer(ICPLLCOwner owner, SOLNOTECVideoServerDevice device) {
			this.owner = owner;
			this.device = device;
		}

		/// <summary>
		/// attach the device to the host and hand it the first state
		/// </summary>
		public void Link() {
			onConsole?.Invoke("CPLLCSDKDeviceVideoServer.Link | " + device.Name);
			lock (lockObject) {
				isLinked = true;
				published = null;
			}
			Update();
		}

		/// <summary>
		/// hand the device's current state to the host when it changed; unlicensed counts as unavailable
		/// </summary>
		public void Update() {
			try {
				Dictionary<string, object> state;
				lock (lockObject) {
					if (!isLinked) return;
					state = new Dictionary<string, object> {
						["available"] = isLicensed && device.isAvailable,
						["power"] = device.Capabilities.devicePower.state.ToString(),
						["title"] = device.Capabilities.mediaPlayback.contentInfo?.Title ?? string.Empty,
						["manufacturer"] = device.Manufacturer,
						["model"] = device.Model,
					};
					if (published != null && published.Count == state.Count && !state.Except(published).Any()) return;
					published = state;
					// published under the lock, so the host sees the states in order
					owner.publishState(device.Name, state);
				}
				onConsole?.Invoke("CPLLCSDKDeviceVideoServer.Update | " + string.Join(", ", state.Select(s => s.Key + "=" + s.Value)));
			}
			catch (Exception ex) {
				onException?.Invoke("CPLLCSDKDeviceVideoServer.Update", ex);
			}
		}

		public void licenseStateChanged(bool state) {
			lock (lockObject) isLicensed = state;
		}

		/// <summary>
		/// detach from the host; later updates are dropped
		/// </summary>
		public void Dispose() {
			lock (lockObject) isLinked = false;
		}
	}
}
