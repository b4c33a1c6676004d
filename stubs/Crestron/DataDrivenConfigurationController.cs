// Stand-in for the Crestron host: the host's configuration store for one driver. It keeps the items
// the driver declares with its apply callback, and the values the driver saves, which it hands back
// when the driver starts again. Not the host's code.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply }

        public delegate ConfigurationItemErrors ApplyCallback(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue> values);

        private readonly Dictionary<string, object> saved = new Dictionary<string, object>();
        private ApplyCallback apply;

        public IReadOnlyList<ConfigurationItem> Items { get; private set; } = new List<ConfigurationItem>();

        // True once the driver has reported a step applied without errors.
        public bool IsConfigured { get; private set; }

        public event Action DefinitionChanged;

        public void SetDefinition(IReadOnlyList<ConfigurationItem> items, ApplyCallback callback)
        {
            Items = items;
            apply = callback;
        }

        // The host's one call: apply a step's item values; the driver's errors come back, or null.
        public ConfigurationItemErrors ApplyStep(string stepId, IDictionary<string, DriverEntityValue> values, ApplyConfigurationAction action = ApplyConfigurationAction.Apply)
        {
            if (apply == null) throw new InvalidOperationException("no configuration definition");
            return apply(action, stepId, values);
        }

        public void RaiseDefinitionChanged()
        {
            DefinitionChanged?.Invoke();
        }

        public void MarkConfigured()
        {
            IsConfigured = true;
        }

        public IReadOnlyDictionary<string, object> SavedValues()
        {
            lock (saved) return new Dictionary<string, object>(saved);
        }

        public void Save(string id, object value)
        {
            lock (saved) saved[id] = value;
        }
    }

    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public DriverEntityValue DefaultValue { get; set; }
        public bool IsRequired { get; set; }
        public bool IsReadOnly { get; set; }
    }
}
