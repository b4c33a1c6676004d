namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// The source nodes currently feeding an output node.
    /// </summary>
    public class SOLNOTECMediaDeviceActiveRoute
    {
        public string Video { get; set; }
        public string Audio { get; set; }
    }
}
