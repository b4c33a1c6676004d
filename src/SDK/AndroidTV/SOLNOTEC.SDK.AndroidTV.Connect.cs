using System;

namespace SOLNOTEC.SDK.AndroidTV {
	public partial class Extension {
		/// <summary>
		/// connecting is done on a thread: make or restore the certificate, then link the TV at the
		/// saved host and the configured port
		/// </summary>
		/// <param name="a"></param>
		void threadStartConnect(object? a) {
			// the instance doConnect stored, so a failure clears it and the next apply connects again
			string address = prevAddress;
			try {
				if (disposing) return;
				if (doCertificate() && tv.Link(savedHost, (int)nd.getLong(sName("EAA8933072BC75A")))) return;
			}
			catch (Exception ex) {
				onException("threadStartConnect", ex);
			}
			forgetAddress(address);
		}

		/// <summary>
		/// the pairing code was not accepted: report it on the code item, which skips the rest of the apply
		/// </summary>
		void invalidToken() {
			string error = sName("EAA8933072BC59C");
			foreach (string item in nd.errorItems(error)) eDict[item] = error;
		}
	}
}
