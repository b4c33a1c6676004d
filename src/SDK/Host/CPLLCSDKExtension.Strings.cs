// Stand-in for the extension's string table, which is not part of this source: sName hands back the
// id it is given. Nothing is decoded here.
namespace SOLNOTEC.SDK.Host {
	public abstract partial class CPLLCSDKExtension {
		/// <summary>
		/// the string with this id: the id itself
		/// </summary>
		protected static string sName(string id) {
			return id;
		}
	}
}
