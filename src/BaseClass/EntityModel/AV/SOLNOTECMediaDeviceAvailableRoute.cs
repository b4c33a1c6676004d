using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// The source nodes that may feed an output node.
    /// </summary>
    public class SOLNOTECMediaDeviceAvailableRoute
    {
        public List<string> VideoSources { get; set; }
        public List<string> AudioSources { get; set; }
        public bool PermanentlyActive { get; set; }
    }
}
