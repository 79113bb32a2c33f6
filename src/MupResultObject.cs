/*
 * Holds a registration outcome and builds its display text from the error code and detail.
 */
using Umbrella.Common.Data.Device;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
	public class MupResultObject : McommonResultObject
	{
		public BrMupRegistrationError Error { get; set; }
		public string Detail { get; set; }

		public string GetErrorString()
		{
			string error;
			switch (Error)
			{
				case BrMupRegistrationError.InternalError: error = " - Internal Error"; break;
				case BrMupRegistrationError.NoUserCode: error = " - No User Code entered. Please try again."; break;
				case BrMupRegistrationError.Timeout: error = " - Registration timed out. Please try again."; break;
				case BrMupRegistrationError.ServiceUnavailable: error = " - Service unavailable. Please try again later."; break;
				case BrMupRegistrationError.CertificateError: error = " - Set the Date and Time on your machine, and then try again."; break;
				case BrMupRegistrationError.ServerDnsError: error = " - Cannot resolve server address. Check your DNS settings and try again."; break;
				case BrMupRegistrationError.ServerConnectError: error = " - Cannot connect to Universal Print. Check your network settings."; break;
				case BrMupRegistrationError.UnknownError: error = " - Registration failed."; break;
				default: error = null; break;
			}
			// A code outside the listed cases leaves error null, which concatenates as empty.
			// Timeout with Detail "x" gives "Unregistered - Registration timed out. Please try
			// again. x", while an unlisted code gives "Unregistered x".
			return "Unregistered" + error + " " + Detail;
		}
	}
}
