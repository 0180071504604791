/*
 * Request and reply shapes for obtaining a zcm. ZcmRequest carries the caller's details,
 * zcmResponse wraps the returned zcm inside a data object, and zcmobj holds one zcm per nsrsbh and
 * skph with its jzsj.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
	public class ZcmRequest
	{
        public string name { get; set; }
        public string secret { get; set; }
        public string search { get; set; }
        public string nsrmc { get; set; }
        public string nsrsbh  { get; set; }
        public string skph { get; set; }
        public string mac { get; set; }
        public string skpsl { get; set; }
        /// <summary>
        /// These four properties are get-only with fixed values. Serialization always writes 0, 6,
        /// 001 and 000 for them, and deserialization cannot change them.
        /// </summary>
        public string je { get{return "0";} }
        public string rjlx { get{return "6";} }
        public string rjgn { get{return "001";} }
        public string fplx { get{return "000";} }
        public string bgsq { get; set; }
        public string zcmds { get; set; }
        public string xfsq { get; set; }
        public string inputqssj { get; set; }
        public string oldskph { get; set; }
        public string oldmac{ get; set; }
        public string bz { get; set; }
        /// <summary>
        /// An unset yxts serializes as 0.
        /// </summary>
        public int yxts { get; set; }
	}
    public class zcmobj{
        public string nsrsbh { get; set; }
        public string skph { get; set; }
        public string zcm { get; set; }
        public string jzsj { get; set; }
    }



    public class zcmResponse
    {
        public data data { get; set;}
        public string message { get; set; }
        public string statusCode { get; set; }
    }
    public class data
    {
        public string zcm { get; set; }
    }
}
