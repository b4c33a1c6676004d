namespace SOLNOTEC.SDK.Host {
	/// <summary>
	/// What an extension declares about itself to its base.
	/// isTcp, defHost and defPort shape the connection prompts; the rest are carried for the host.
	/// </summary>
	public class CPLLCSDKDeviceSettings {
		public bool isExtension;
		public string licenseKey;
		public bool isDevice;
		public bool hasActions;
		public bool hasEvents;
		public bool hasEnableDisable;
		public bool useSaveState;
		public bool promptPolling;
		public bool isTcp;
		public string defHost;
		public int defPort;
	}
}
