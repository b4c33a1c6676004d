/*
 * Holds whether a web URL is offered and that URL, as two settable properties that start as true
 * and empty.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
	[SOLNOTECApi("webConfigurable")]
	public class SOLNOTECWebConfigurable
	{
		private bool _hasUrl = true;
		private string _url = string.Empty;

		public SOLNOTECWebConfigurable() { }

		public bool hasUrl
		{
			get { return _hasUrl; }
			set { _hasUrl = value; }
		}

		public string url
		{
			get { return _url; }
			set { _url = value; }
		}
	}
}
