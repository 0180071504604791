/*
 * Result record whose properties bind to upper-case JSON keys such as FP_DM and RETURNCODE.
 */
using System;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
	public class TaxMechResult
	{
		[JsonProperty("FPQQLSH")]
		public string Fpqqlsh { get; set; }
		[JsonProperty("JQBH")]
		public string Jqbh { get; set; }
		/// <summary>
		/// String and string are the same type, so the mixed spelling has no effect on binding.
		/// </summary>
		[JsonProperty("FP_DM")]
		public String FpDm { get; set; }
		[JsonProperty("FP_HM")]
		public String FpHm { get; set; }
		[JsonProperty("KPRQ")]
		public String Kprq { get; set; }
		[JsonProperty("FP_MW")]
		public String FpMw { get; set; }
		[JsonProperty("JYM")]
		public String Jym { get; set; }
		[JsonProperty("EWM")]
		public String Ewm { get; set; }
		[JsonProperty("BZ")]
		public String Bz { get; set; }
		/// <summary>
		/// Returncode and Returnmsg stay plain text; no numeric code is parsed here.
		/// </summary>
		[JsonProperty("RETURNCODE")]
		public String Returncode { get; set; }
		[JsonProperty("RETURNMSG")]
		public String Returnmsg { get; set; }
	}
}
