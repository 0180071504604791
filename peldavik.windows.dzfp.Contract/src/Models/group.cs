/*
 * Receives one item line of the invoice list response through Newtonsoft.Json, with each property
 * bound to the identical lowercase key. All values, numeric ones included, stay strings and are
 * not parsed or checked here.
 */
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// group 查询发票列表 响应参数
    /// </summary>

    public class group
    {
        [JsonProperty("fphxz")]
        public string fphxz { get; set; }
        [JsonProperty("spmc")]
        public string spmc { get; set; }
        [JsonProperty("spsm")]
        public string spsm { get; set; }
        [JsonProperty("ggxh")]
        public string ggxh { get; set; }
        [JsonProperty("dw")]
        public string dw { get; set; }
        [JsonProperty("spsl")]
        public string spsl { get; set; }
        [JsonProperty("dj")]
        public string dj { get; set; }
        /// <summary>
        /// je, sl and se arrive as text such as "100.00", so any arithmetic on them needs a
        /// conversion first.
        /// </summary>
        [JsonProperty("je")]
        public string je { get; set; }
        [JsonProperty("sl")]
        public string sl { get; set; }
        [JsonProperty("se")]
        public string se { get; set; }
        [JsonProperty("hsbz")]
        public string hsbz { get; set; }
        [JsonProperty("scbm")]
        public string scbm { get; set; }
    }
}
