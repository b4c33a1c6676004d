using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK.Host {
	/// <summary>
	/// The configuration definition of an extension: the items the host prompts for with their latest
	/// applied values, the values the extension saves, and which items carry which error.
	/// </summary>
	public class CPLLCSDKConfiguration {
		readonly List<ConfigurationItem> items = new List<ConfigurationItem>();
		readonly Dictionary<string, DriverEntityValue> values = new Dictionary<string, DriverEntityValue>();
		readonly Dictionary<string, object> saved = new Dictionary<string, object>();
		readonly Dictionary<string, string[]> errors = new Dictionary<string, string[]>();
		readonly object lockObject = new object();

		/// <summary>
		/// true once the host has handed back the saved values
		/// </summary>
		public bool isRestored { get; private set; }

		public IReadOnlyList<ConfigurationItem> Items { get { return items; } }

		public void addString(string id, string label, string description, string defaultValue, bool isRequired, bool isReadOnly) {
			add(id, label, description, new DriverEntityValue(defaultValue), isRequired, isReadOnly);
		}

		public void addLong(string id, string label, string description, long defaultValue, bool isRequired, bool isReadOnly) {
			add(id, label, description, new DriverEntityValue(defaultValue), isRequired, isReadOnly);
		}

		void add(string id, string label, string description, DriverEntityValue defaultValue, bool isRequired, bool isReadOnly) {
			items.Add(new ConfigurationItem { Id = id, Label = label, Description = description, DefaultValue = defaultValue, IsRequired = isRequired, IsReadOnly = isReadOnly });
			lock (lockObject) values[id] = defaultValue;
		}

		public void addSaved<T>(string id, T defaultValue) {
			lock (lockObject) if (!saved.ContainsKey(id)) saved[id] = defaultValue;
		}

		/// <summary>
		/// the error errorId is reported on these items
		/// </summary>
		public void errorsOn(string errorId, string[] itemIds) {
			errors[errorId] = itemIds;
		}

		public string[] errorItems(string errorId) {
			return errors.TryGetValue(errorId, out string[] itemIds) ? itemIds : new string[0];
		}

		/// <summary>
		/// merge a step's values into the latest ones; items the step leaves out keep theirs
		/// </summary>
		public void setValues(IDictionary<string, DriverEntityValue> stepValues) {
			if (stepValues == null) return;
			lock (lockObject) foreach (var value in stepValues) if (value.Value != null) values[value.Key] = value.Value;
		}

		public string getString(string id) {
			lock (lockObject) return values.TryGetValue(id, out DriverEntityValue value) ? value.ToString() : null;
		}

		/// <summary>
		/// a number item, or a text item holding a number; 0 when neither
		/// </summary>
		public long getLong(string id) {
			DriverEntityValue value;
			lock (lockObject) if (!values.TryGetValue(id, out value)) return 0;
			if (value.Number.HasValue) return value.Number.Value;
			return long.TryParse(value.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) ? number : 0;
		}

		public T getSaved<T>(string id, T defaultValue) {
			lock (lockObject) return saved.TryGetValue(id, out object value) && value is T ? (T)value : defaultValue;
		}

		public void storeSaved<T>(string id, T value, DataDrivenConfigurationController controller) {
			lock (lockObject) saved[id] = value;
			controller.Save(id, value);
		}

		/// <summary>
		/// take the values the host kept from an earlier run
		/// </summary>
		public void restore(IReadOnlyDictionary<string, object> hostSaved) {
			lock (lockObject) {
				foreach (var value in hostSaved) saved[value.Key] = value.Value;
				isRestored = true;
			}
		}
	}
}
