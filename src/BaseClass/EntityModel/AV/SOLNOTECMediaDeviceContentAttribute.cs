namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// The kind of content a media node or connector carries.
    /// </summary>
    public enum SOLNOTECMediaDeviceContentAttribute
    {
        Video,
        Audio
    }
}
