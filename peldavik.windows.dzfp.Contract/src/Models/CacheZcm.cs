/*
 * Holds one cached zcm entry for an nsrsbh and skpbh pair, with its jzsj value.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
	public class CacheZcm
	{
		public string nsrsbh { get; set; }
		public string skpbh { get; set; }
		public string zcm { get; set; }
		public string jzsj { get; set; }
	}
}
