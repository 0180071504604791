/*
 * Reply to a zcm upload, with code, data and msg all as strings.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
	public class SendZcmToServerResponse
	{
        public string code { get; set; }
        public string data { get; set; }
        public string msg { get; set; }
	}
}
