/*
 * Holds a shared static base address for API requests.
 */
namespace BVDeviceMonitor.Droid
{
	public class HttpHelper
	{
		public static string strApiUrl = "http://server.example:15001/";
		public HttpHelper()
		{

		}

	}
}
