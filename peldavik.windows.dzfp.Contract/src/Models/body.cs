/*
 * A plain data shape for the body of a motor-vehicle invoice request, with one property per field.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 机动车开票申请报文的 body（jdcbusiness.body）
    /// </summary>
    public class body
    {
        public string sfzhm { get; set; }
        public string gfdwmc { get; set; }
        public string gfdwsbh { get; set; }
        /// <summary>
        /// jshj, bhsj, zzsse and zzssl are numbers while every other field is text, so codes such
        /// as sfzhm or spbm keep their leading zeros.
        /// </summary>
        public double jshj { get; set; }
        public string kpr { get; set; }
        public string dz { get; set; }
        public string dh { get; set; }
        public string khyh { get; set; }
        public string zh { get; set; }
        public string yfpdm { get; set; }
        public string yfphm { get; set; }
        public double bhsj { get; set; }
        public double zzsse { get; set; }
        public string cllx { get; set; }
        public string cpxh { get; set; }
        public double zzssl { get; set; }
        public string spbm { get; set; }
        public string cd { get; set; }
        public string clsbdh { get; set; }
        public string fdjhm { get; set; }
        public string jkzmsh { get; set; }
        public string sjdh { get; set; }
        public string xcrs { get; set; }
        public string dw { get; set; }
        public string hgzh { get; set; }
    }
}
