using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// A physical connector and the node it belongs to.
    /// </summary>
    public class SOLNOTECMediaDeviceConnector
    {
        public string Name { get; set; }
        public string Node { get; set; }
        public string Group { get; set; }
        public string SlotLabel { get; set; }
        public SOLNOTECMediaDeviceConnectorType Type { get; set; }
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
    }
}
