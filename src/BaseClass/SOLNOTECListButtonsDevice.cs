namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device shown as a list of buttons; coverType names how the host draws the list.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }
}
