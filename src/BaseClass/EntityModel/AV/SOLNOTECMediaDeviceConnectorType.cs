namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// The physical type of a media connector.
    /// </summary>
    public enum SOLNOTECMediaDeviceConnectorType
    {
        Hdmi
    }
}
