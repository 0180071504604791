/*
 * Defines the Newtonsoft.Json shape of an invoice record: EinvoiceData holds header fields and a
 * list of item lines, and each item may carry one DetailMotor. JSON key names come from the
 * JsonProperty attributes, and members marked JsonIgnore, such as zjhm, qdbz, fpmxxh, ESC_gfdm and
 * ESC_cjh, are neither written to nor read from JSON. Both fpHm setters left-pad with zeros to
 * eight characters, so padding happens both on assignment in code and during deserialisation. Each
 * date is held twice: a DateTime property writes a yyyyMMdd string into a public field, and only
 * that string field is serialised.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// Holds the detailMotor block of an item; many JSON keys differ from the ESC_-prefixed C#
    /// names, so renaming a property keeps the JSON unchanged while editing an attribute string
    /// changes it.
    /// </summary>
    public class DetailMotor
    {
        [JsonProperty("cd")]
        public string cd { get; set; }
        [JsonProperty("cjhm")]
        public string cjhm { get; set; }
        [JsonProperty("createtime")]
        public string createtime { get; set; }
        [JsonProperty("dunwei")]
        public string dunwei { get; set; }
        [JsonProperty("fdjhm")]
        public string fdjhm { get; set; }
        [JsonProperty("hgzh")]
        public string hgzh { get; set; }
        [JsonProperty("jkzmsh")]
        public string jkzmsh { get; set; }
        [JsonProperty("pkInvoice")]
        public string pkInvoice { get; set; }
        [JsonProperty("pkInvoiceDetail")]
        public string pkInvoiceDetail { get; set; }
        /// <summary>
        /// The blank line below does not detach this attribute; it still sets the JSON key of sjdh.
        /// </summary>
        [JsonProperty("sjdh")]

        public string sjdh { get; set; }
        [JsonProperty("xcrs")]
        public string xcrs { get; set; }
        //2.0发票数据
        [JsonIgnore]
        public string ESC_gfdm { get; set; }//购方代码
        /// <summary>
        /// Only the address and phone of this group travel in JSON, because ESC_gfdm just above is
        /// JsonIgnore.
        /// </summary>
        [JsonProperty("gfdz")]
        public string ESC_gfdz { get; set; }//购方地址
        [JsonProperty("gfdh")]
        public string ESC_gfdh { get; set; }//购方电话
        /// <summary>
        /// The key here is xfdw, not a name derived from ESC_xfmc, so JSON producers must use xfdw.
        /// </summary>
        [JsonProperty("xfdw")]
        public string ESC_xfmc { get; set; }//销方名称
        /// <summary>
        /// Likewise ESC_xfdm is read from and written to the key xfhm.
        /// </summary>
        [JsonProperty("xfhm")]
        public string ESC_xfdm { get; set; }//销方代码
        [JsonProperty("xfdz")]
        public string ESC_xfdz { get; set; }//销方地址
        [JsonProperty("xfdh")]
        public string ESC_xfdh { get; set; }//销方电话
        [JsonProperty("cpzh")]
        public string ESC_cpzh { get; set; }//产品指号
        [JsonProperty("djzh")]
        public string ESC_djzh { get; set; }//电机指号
        [JsonProperty("cllx")]
        public string ESC_cllx { get; set; }//车辆类型
        /// <summary>
        /// ESC_cjh is JsonIgnore, so it stays null after deserialisation and only holds values set
        /// in code.
        /// </summary>
        [JsonIgnore]
        public string ESC_cjh { get; set; }//厂家好
        [JsonProperty("cpxh")]
        public string ESC_cpxh { get; set; }//产品类型
        [JsonProperty("cgsmc")]
        public string ESC_cgsmc { get; set; }//厂方商名称
        [JsonProperty("jydz")]
        public string ESC_jydz { get; set; }//进口地址
        [JsonProperty("jyyhzh")]
        public string ESC_jyyhzh { get; set; }//购方银行账号
        [JsonProperty("jydh")]
        public string ESC_jydh { get; set; }//进口电话
        [JsonProperty("scmc")]
        public string ESC_scmc { get; set; }//生产名称
        [JsonProperty("scdz")]
        public string ESC_scdz { get; set; }//生产地址
        [JsonProperty("scyhzh")]
        public string ESC_scyhzh { get; set; }//生产地址行
        [JsonProperty("scdh")]
        public string ESC_scdh { get; set; }//生产电话
        /// <summary>
        /// ESC_jydwmc maps to the shorter key jydw.
        /// </summary>
        [JsonProperty("jydw")]
        public string ESC_jydwmc { get; set; }//进口与单位名称
        [JsonProperty("jysbh")]
        public string ESC_jysbh { get; set; }//进口设备号
        [JsonProperty("scsbh")]
        public string ESC_scsbh { get; set; }//生产设备号
    }

    /// <summary>
    /// One entry of the items list; se, sl, xmdj, xmje, xmsl and kce are doubles here, unlike
    /// Gatheritem where xmdj and xmsl are strings, so JSON numbers deserialise directly into binary
    /// floating point.
    /// </summary>
    public class item
    {
        /// <summary>
        /// Backs fpHm and holds only what the setter produced: assigning "123" stores "00000123", a
        /// value of eight or more characters such as "123456789" is kept unchanged, and null stays
        /// null because of the ?. operator.
        /// </summary>
        private string _fphm;
        /// <summary>
        /// dw
        /// </summary>
        [JsonProperty("dw")]
        public string dw { get; set; }
        /// <summary>
        /// fpDm
        /// </summary>
        [JsonProperty("fpDm")]
        public string fpDm { get; set; }
        /// <summary>
        /// fpHm
        /// </summary>
        [JsonProperty("fpHm")]
        public string fpHm { get { return _fphm; } set { _fphm = value?.PadLeft(8, '0'); } }
        /// <summary>
        /// fphxz
        /// </summary>
        [JsonProperty("fphxz")]
        public string fphxz { get; set; }
        /// <summary>
        /// ggxh
        /// </summary>
        [JsonProperty("ggxh")]
        public string ggxh { get; set; }
        /// <summary>
        /// se
        /// </summary>
        [JsonProperty("se")]
        public double se { get; set; }
        /// <summary>
        /// sl
        /// </summary>
        [JsonProperty("sl")]
        public double sl { get; set; }
        /// <summary>
        /// xmdj
        /// </summary>
        [JsonProperty("xmdj")]
        public double xmdj { get; set; }
        /// <summary>
        /// xmje
        /// </summary>
        [JsonProperty("xmje")]
        public double xmje { get; set; }
        /// <summary>
        /// xmmc
        /// </summary>
        [JsonProperty("xmmc")]
        public string xmmc { get; set; }
        /// <summary>
        /// xmsl
        /// </summary>
        [JsonProperty("xmsl")]
        public double xmsl { get; set; }
        /// <summary>
        /// kce
        /// </summary>
        [JsonProperty("kce")]
        public double kce { get; set; }
        /// <summary>
        /// spbm
        /// </summary>
        [JsonProperty("spbm")]
        public string spbm { get; set; }
        /// <summary>
        /// txfCph
        /// </summary>
        [JsonProperty("txfCph")]
        public string txfCph { get; set; }
        /// <summary>
        /// txfLx
        /// </summary>
        [JsonProperty("txfLx")]
        public string txfLx { get; set; }
        /// <summary>
        /// txfTxrqq
        /// </summary>
        [JsonProperty("txfTxrqq")]
        public string txfTxrqq { get; set; }
        /// <summary>
        /// txfTxrqz
        /// </summary>
        [JsonProperty("txfTxrqz")]
        public string txfTxrqz { get; set; }
        /// <summary>
        /// lslbz
        /// </summary>
        [JsonProperty("lslbz")]
        public string lslbz { get; set; }
        /// <summary>
        /// fpmxxh is JsonIgnore, so it is 0 after deserialisation and never written; only code can
        /// set it.
        /// </summary>
        [JsonIgnore]
        public double fpmxxh { get; set; }
        /// <summary>
        /// zzstsgl
        /// </summary>
        [JsonProperty("zzstsgl")]
        public string zzstsgl { get; set; }
        /// <summary>
        /// detailMotor is null when the JSON omits the key or gives null, so callers must check it
        /// before reading its members.
        /// </summary>
        [JsonProperty("detailMotor")]
        public DetailMotor detailMotor { get; set; }
    }

    /// <summary>
    /// Invoice header plus its items; items has no initialiser, so a new instance or JSON without
    /// an items key leaves it null. IsHasofd has no attribute, so Newtonsoft still exchanges it
    /// under its own name and it defaults to false.
    /// </summary>
    public class EinvoiceData
    {
        /// <summary>
        /// Backs fpHm with the same eight-character zero-padding as item.fpHm; yfpHm, by contrast,
        /// is stored exactly as given.
        /// </summary>
        private string _fphm;
        /// <summary>
        /// 追加码
        /// </summary>
        [JsonIgnore]
        public string zjhm { get; set; }
        /// <summary>
        /// 清单标志
        /// </summary>
        [JsonIgnore]
        public string qdbz { get; set; }
        /// <summary>
        /// bz
        /// </summary>
        [JsonProperty("bz")]
        public string bz { get; set; }
        /// <summary>
        /// fhr
        /// </summary>
        [JsonProperty("fhr")]
        public string fhr { get; set; }
        /// <summary>
        /// fpDm
        /// </summary>
        [JsonProperty("fpDm")]
        public string fpDm { get; set; }
        /// <summary>
        /// fpHm
        /// </summary>
        [JsonProperty("fpHm")]
        public string fpHm { get { return _fphm; } set { _fphm = value?.PadLeft(8, '0'); } }
        /// <summary>
        /// fpMw
        /// </summary>
        [JsonProperty("fpMw")]
        public string fpMw { get; set; }
        /// <summary>
        /// fplx
        /// </summary>
        [JsonProperty("fplx")]
        public string fplx { get; set; }
        /// <summary>
        /// zsfs
        /// </summary>
        [JsonProperty("zsfs")]
        public string zsfs { get; set; }
        /// <summary>
        /// gmfDzdh
        /// </summary>
        [JsonProperty("gmfDzdh")]
        public string gmfDzdh { get; set; }
        /// <summary>
        /// gmfMc
        /// </summary>
        [JsonProperty("gmfMc")]
        public string gmfMc { get; set; }
        /// <summary>
        /// gmfNsrsbh
        /// </summary>
        [JsonProperty("gmfNsrsbh")]
        public string gmfNsrsbh { get; set; }
        /// <summary>
        /// gmfYhzh
        /// </summary>
        [JsonProperty("gmfYhzh")]
        public string gmfYhzh { get; set; }
        /// <summary>
        /// hjje
        /// </summary>
        [JsonProperty("hjje")]
        public double hjje { get; set; }
        /// <summary>
        /// hjse
        /// </summary>
        [JsonProperty("hjse")]
        public double hjse { get; set; }
        /// <summary>
        /// jqbh
        /// </summary>
        [JsonProperty("jqbh")]
        public string jqbh { get; set; }
        /// <summary>
        /// jshj
        /// </summary>
        [JsonProperty("jshj")]
        public double jshj { get; set; }
        /// <summary>
        /// jym
        /// </summary>
        [JsonProperty("jym")]
        public string jym { get; set; }
        /// <summary>
        /// kplx
        /// </summary>
        [JsonProperty("kplx")]
        public string kplx { get; set; }
        /// <summary>
        /// zfbz
        /// </summary>
        [JsonProperty("zfbz")]
        public string zfbz { get; set; }

        /// <summary>
        /// kprq
        /// </summary>
        [JsonIgnore]
        public DateTime kprq
        {
            // The getter returns the cached DateTime and never parses _kprq, so after
            // deserialisation, which fills only _kprq, kprq reads DateTime.MinValue even when the
            // JSON held a date.
            get => _kprqdateTime; set
            {
                // DateTime.MinValue means no date here: it clears the string so the serialised
                // kprq is null rather than "00010101".
                if (value == DateTime.MinValue)
                {
                    _kprq = null;
                }
                else
                {
                    // Only the date part survives in the string; two values on the same day but at
                    // different times give the same text.
                    _kprq = value.ToString("yyyyMMdd");
                }
                // The DateTime is stored after the string so the getter returns exactly what was
                // assigned, time of day included.
                _kprqdateTime = value;
            }
        }
        /// <summary>
        /// This public field is the serialised form; writing it directly bypasses the kprq setter
        /// and leaves it out of step with _kprqdateTime.
        /// </summary>
        [JsonProperty("kprq")]
        public string _kprq;

        /// <summary>
        /// Being JsonIgnore, this is never restored from JSON and stays default(DateTime), which
        /// equals DateTime.MinValue.
        /// </summary>
        [JsonIgnore]
        public DateTime _kprqdateTime;
        /// <summary>
        /// zfrq
        /// </summary>
        [JsonIgnore]
        public DateTime zfrq
        {
            // Same pairing as kprq: the getter returns _zfdateTime, which deserialisation never
            // sets.
            get => _zfdateTime; set
            {
                // An unset zfrq keeps _zfrq null, so under default serializer settings the zfrq
                // key is written as null.
                if (value == DateTime.MinValue)
                {
                    _zfrq = null;
                }
                else
                {
                    // The yyyyMMdd format keeps the string sortable and fixed at eight digits for
                    // years 1000 to 9999.
                    _zfrq = value.ToString("yyyyMMdd");
                }
                // Assigned last so reads return the exact DateTime, matching the kprq setter.
                _zfdateTime = value;
            }
        }
        /// <summary>
        /// Read and written by Newtonsoft as zfrq; code may set it directly, which does not update
        /// zfrq.
        /// </summary>
        [JsonProperty("zfrq")]
        public string _zfrq;
        /// <summary>
        /// Never serialised, so it holds a value only when zfrq is assigned in code.
        /// </summary>
        [JsonIgnore]
        public DateTime _zfdateTime;
        /// <summary>
        /// skr
        /// </summary>
        [JsonProperty("skr")]
        public string skr { get; set; }
        /// <summary>
        /// kpr
        /// </summary>
        [JsonProperty("kpr")]
        public string kpr { get; set; }
        /// <summary>
        /// xsfDzdh
        /// </summary>
        [JsonProperty("xsfDzdh")]
        public string xsfDzdh { get; set; }
        /// <summary>
        /// xsfMc
        /// </summary>
        [JsonProperty("xsfMc")]
        public string xsfMc { get; set; }
        /// <summary>
        /// xsfNsrsbh
        /// </summary>
        [JsonProperty("xsfNsrsbh")]
        public string xsfNsrsbh { get; set; }
        /// <summary>
        /// xsfYhzh
        /// </summary>
        [JsonProperty("xsfYhzh")]
        public string xsfYhzh { get; set; }
        /// <summary>
        /// yfpDm
        /// </summary>
        [JsonProperty("yfpDm")]
        public string yfpDm { get; set; }
        /// <summary>
        /// yfpHm
        /// </summary>
        [JsonProperty("yfpHm")]
        public string yfpHm { get; set; }
        /// <summary>
        /// swjgdm
        /// </summary>
        [JsonProperty("swjgdm")]
        public string swjgdm { get; set; }
        /// <summary>
        /// swjgmc
        /// </summary>
        [JsonProperty("swjgmc")]
        public string swjgmc { get; set; }
        /// <summary>
        /// wspzh
        /// </summary>
        [JsonProperty("wspzh")]
        public string wspzh { get; set; }
        /// <summary>
        /// sgbz
        /// </summary>
        [JsonProperty("sgbz")]
        public string sgbz { get; set; }
        /// <summary>
        /// txfbz
        /// </summary>
        [JsonProperty("txfbz")]
        public string txfbz { get; set; }
        /// <summary>
        /// fpjz
        /// </summary>
        [JsonProperty("fpjz")]
        public string fpjz { get; set; }
        /// <summary>
        /// tspz
        /// </summary>
        [JsonProperty("tspz")]
        public string tspz { get; set; }
        /// <summary>
        /// Isofd
        /// </summary>
        public bool IsHasofd { get; set; } = false;
        /// <summary>
        /// items
        /// </summary>
        [JsonProperty("items")]
        public List<item> items { get; set; }
    }
}
