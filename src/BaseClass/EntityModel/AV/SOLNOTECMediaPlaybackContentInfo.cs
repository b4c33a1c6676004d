namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// What is playing.
    /// </summary>
    public class SOLNOTECMediaPlaybackContentInfo
    {
        public string Title { get; set; }
    }
}
