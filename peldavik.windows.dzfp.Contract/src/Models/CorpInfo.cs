/*
 * Maps JSON keys corpId, corpCode and corpName onto three string properties; Newtonsoft uses the
 * attribute names, not CordID.
 */
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class CorpInfo
    {
        [JsonProperty("corpId")]
        public string CordID { get; set; }
        [JsonProperty("corpCode")]
        public string CorpCode { get; set; }
        [JsonProperty("corpName")]
        public string CorpName { get; set; }
    }
}
