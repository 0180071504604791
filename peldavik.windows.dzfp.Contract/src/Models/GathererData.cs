using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// Collection counterpart of item; xmdj and xmsl are strings here, so the same JSON holds their
    /// text as given.
    /// </summary>
    public class Gatheritem
    {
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
        public string xmdj { get; set; }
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
        public string xmsl { get; set; }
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
        /// Kept only in memory; never serialized.
        /// </summary>
        [JsonIgnore]
        public double fpmxxh { get; set; }
        /// <summary>
        /// zzstsgl
        /// </summary>
        [JsonProperty("zzstsgl")]
        public string zzstsgl { get; set; }
        [JsonProperty("detailMotor")]
        public DetailMotor detailMotor { set; get; }
    }

    /// <summary>
    /// Collection counterpart of EinvoiceData, with the same date and fpHm padding rules; items are
    /// Gatheritem.
    /// </summary>
    public class GatherEinvoiceData
    {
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
            get => _kprqdateTime; set
            {
                if (value == DateTime.MinValue)
                {
                    _kprq = null;
                }
                else
                {
                    // yyyyMMdd, for example "20210305"; MinValue gives null instead.
                    _kprq = value.ToString("yyyyMMdd");
                }
                _kprqdateTime = value;
            }
        }
        /// <summary>
        /// Only this string is filled from JSON; kprq stays MinValue after deserialization.
        /// </summary>
        [JsonProperty("kprq")]
        public string _kprq;

        [JsonIgnore]
        public DateTime _kprqdateTime;
        /// <summary>
        /// zfrq
        /// </summary>
        [JsonIgnore]
        public DateTime zfrq
        {
            get => _zfdateTime; set
            {
                if (value == DateTime.MinValue)
                {
                    _zfrq = null;
                }
                else
                {
                    _zfrq = value.ToString("yyyyMMdd");
                }
                _zfdateTime = value;
            }
        }
        /// <summary>
        /// Loading sets only this string, not the zfrq DateTime.
        /// </summary>
        [JsonProperty("zfrq")]
        public string _zfrq;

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
        public List<Gatheritem> items { set; get; }
    }
}
