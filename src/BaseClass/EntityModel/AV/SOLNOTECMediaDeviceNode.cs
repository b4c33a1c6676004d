using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// A media node: a source or a sink inside the device.
    /// </summary>
    public class SOLNOTECMediaDeviceNode
    {
        public string Entity { get; set; }
        public string Name { get; set; }
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
        public string SubContainerId { get; set; }
    }
}
