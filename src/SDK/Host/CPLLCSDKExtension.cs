using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Host {
	/// <summary>
	/// Base of an extension: holds what the host hands it, its device, its configuration definition
	/// and its debug tracing, and hands the device's state to the host.
	/// </summary>
	public abstract partial class CPLLCSDKExtension : ICPLLCOwner, IDisposable {
		/// <summary>
		/// console output, set only while debug tracing is on
		/// </summary>
		public Action<string> onConsole;

		readonly DriverImplementationResources resources;
		readonly CPLLCSDKDeviceSettings settings;
		readonly SOLNOTECDebugSwitch debugSwitch;
		readonly string name;
		bool allowChange;
		bool ignoreConnection;
		volatile bool isDisposed;

		/// <summary>
		/// the configuration definition, made by beginExtension
		/// </summary>
		protected CPLLCSDKConfiguration nd;

		/// <summary>
		/// the configuration errors of the current apply, by item id
		/// </summary>
		protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

		protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string name) {
			this.resources = resources;
			this.settings = settings;
			this.name = name;
			Device = device;

			// tracing follows the switch: the per-driver or "any" flag file in the debug folder
			debugSwitch = new SOLNOTECDebugSwitch(GetType().Assembly, name, false);
			debugSwitch.onException = onException;
			debugSwitch.onChanged = (on) => {
				if (isDisposed) return;
				onConsole = on ? toConsole : null;
				debuggingChanged(on);
			};
			debugSwitch.Start();
			onConsole = isTesting ? toConsole : null;
		}

		public SOLNOTECBaseDevice Device { get; }

		protected bool isTesting { get { return debugSwitch.isOn; } }

		protected DataDrivenConfigurationController ConfigurationController { get { return resources.ConfigurationController; } }

		protected void toConsole(string message) {
			if (isTesting) debugSwitch.Log(message);
		}

		/// <summary>
		/// exceptions are always shown on the console
		/// </summary>
		protected void onException(string where, Exception ex) {
			CrestronConsole.PrintLine(name + " exception in " + where + ": " + ex);
		}

		public void publishState(string entityId, IReadOnlyDictionary<string, object> state) {
			if (!isDisposed) resources.PublishEntityState(entityId, state);
		}

		/// <summary>
		/// start a new configuration definition
		/// </summary>
		/// <param name="allowChange">the user may change the connection prompts</param>
		/// <param name="ignoreConnection">the connection prompts are not required</param>
		protected void beginExtension(bool allowChange, bool ignoreConnection) {
			this.allowChange = allowChange;
			this.ignoreConnection = ignoreConnection;
			nd = new CPLLCSDKConfiguration();
		}

		/// <summary>
		/// the host and port prompts of a TCP device
		/// </summary>
		protected void standardPromptsExtension() {
			if (!settings.isTcp) return;
			nd.addString(sName("EAA8933072BC78B"), "Host", "Host name or address of the device", settings.defHost ?? string.Empty, !ignoreConnection, !allowChange);
			nd.addLong(sName("EAA8933072BC75A"), "Port", "TCP port of the device", settings.defPort, !ignoreConnection, !allowChange);
		}

		/// <summary>
		/// hand the definition and its apply callback to the host, and take back the saved values
		/// </summary>
		protected void endExtension(DataDrivenConfigurationController.ApplyCallback apply) {
			ConfigurationController.SetDefinition(nd.Items, apply);
			nd.restore(ConfigurationController.SavedValues());
		}

		/// <summary>
		/// record a step's values; errors start empty
		/// </summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			eDict.Clear();
			nd.setValues(values);
			return handleApplyConfigurationItemsReturn();
		}

		protected void RaiseDefinitionChangedEvent() {
			ConfigurationController.RaiseDefinitionChanged();
		}

		/// <summary>
		/// the configuration applied without errors
		/// </summary>
		protected void onEnd() {
			ConfigurationController.MarkConfigured();
		}

		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
			if (eDict.Count == 0) return null;
			var errors = new ConfigurationItemErrors();
			foreach (var error in eDict) errors[error.Key] = error.Value;
			return errors;
		}

		public virtual void Dispose() {
			isDisposed = true;
			onConsole = null;
			debugSwitch.Dispose();
		}

		/// <summary>
		/// notification that debug tracing has been turned on or off
		/// </summary>
		public virtual void debuggingChanged(bool on) {
		}

		/// <summary>
		/// the host's notification that the license state has changed
		/// </summary>
		public virtual void licenseStateChanged(bool state) {
		}

		/// <summary>
		/// the host's notification that one of the device's APIs was used
		/// </summary>
		public virtual void onUpdate() {
		}
	}
}
