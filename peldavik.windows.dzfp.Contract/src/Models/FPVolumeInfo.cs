/*
 * Describes one serializable volume record whose JSON keys match the property names exactly: an
 * integer serial number, type and code strings, an Fphm string stored without padding, and an
 * integer Number count.
 */
using Newtonsoft.Json;
namespace peldavik.windows.dzfp.Contract.Models
{
    [System.Serializable]
    public class FPVolumeInfo
    {
        [JsonProperty("SerialNumber")]
        public int SerialNumber { get; set; }
        /// <summary>
        /// 发票类型
        /// </summary>
        [JsonProperty("Fplx")]
        public string Fplx { get; set; }
        /// <summary>
        /// 发票代码
        /// </summary>
        [JsonProperty("Fpdm")]
        public string Fpdm { get; set; }

        /// <summary>
        /// 起始发票号码
        /// </summary>
        [JsonProperty("Fphm")]
        public string Fphm { get; set; }
        /// <summary>
        /// 发票张数
        /// </summary>
        [JsonProperty("Number")]
        public int Number { get; set; }
    }
}
