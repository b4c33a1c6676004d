// Stand-in for the Crestron host: the host's resources for a driver, with its configuration
// controller and the entity states the driver publishes. Not the host's code.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
        private readonly Dictionary<string, IReadOnlyDictionary<string, object>> entities = new Dictionary<string, IReadOnlyDictionary<string, object>>();

        public DriverImplementationResources(DataDrivenConfigurationController configurationController)
        {
            ConfigurationController = configurationController;
        }

        public DataDrivenConfigurationController ConfigurationController { get; }

        // Raised with the entity id and its new state each time the driver publishes one.
        public event Action<string, IReadOnlyDictionary<string, object>> EntityStateChanged;

        // The last state published for an entity, or null.
        public IReadOnlyDictionary<string, object> EntityState(string id)
        {
            lock (entities) return entities.TryGetValue(id, out var state) ? state : null;
        }

        public void PublishEntityState(string id, IReadOnlyDictionary<string, object> state)
        {
            lock (entities) entities[id] = state;
            EntityStateChanged?.Invoke(id, state);
        }
    }
}
