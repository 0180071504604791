/*
 * Upload of a zcm for one nsrsbh, adding nsrmc to the fields CacheZcm holds; the key here is skph,
 * while CacheZcm uses skpbh.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
	public class SendZcmToServerRequest
	{
		public string nsrsbh { get; set; }
		public string zcm { get; set; }
		public string nsrmc { get; set; }
		public string skph { get; set; }
		public string jzsj { get; set; }
	}
}
