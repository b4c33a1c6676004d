/*
 * Holds the media-ports capability as plain public state: two flags and four dictionaries that
 * other code fills and reads. The class has no logic of its own, and a host finds it by the
 * mediaDevice name in its SOLNOTECApi attribute.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// Media ports capability: nodes, connectors and routes, each keyed by node name.
    /// </summary>
    [SOLNOTECApi("mediaDevice")]
    public class SOLNOTECMediaDevice
    {
        public bool hasNodeSubContainers;
        public bool hasRoute;

        /// <summary>
        /// The dictionaries are readonly, so each reference stays fixed for the object's life while
        /// entries can still be added, replaced or cleared.
        /// </summary>
        public readonly Dictionary<string, SOLNOTECMediaDeviceNode> nodes = new Dictionary<string, SOLNOTECMediaDeviceNode>();
        public readonly Dictionary<string, SOLNOTECMediaDeviceConnector> connectors = new Dictionary<string, SOLNOTECMediaDeviceConnector>();
        public readonly Dictionary<string, SOLNOTECMediaDeviceAvailableRoute> availableRoutes = new Dictionary<string, SOLNOTECMediaDeviceAvailableRoute>();
        public readonly Dictionary<string, SOLNOTECMediaDeviceActiveRoute> activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>();
    }
}
