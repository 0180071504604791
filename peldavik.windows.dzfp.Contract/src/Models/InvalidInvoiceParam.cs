using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// InvalidInvoiceParam 作废发票 请求参数
    /// </summary> 

    public class InvalidInvoiceParam
    {
        /// <summary>
        /// 发票号码
        /// </summary>
        [JsonProperty("fpHm")]
        private string _fpHm;

        /// <summary>
        /// 发票代码
        /// </summary>
        [JsonProperty("fpDm")]
        private string _fpDm;

        /// <summary>
        /// 发票号码
        /// </summary>
        public string FpHm 
        {
            // The JSON names fpHm and fpDm are attached to the private fields, not to these
            // properties. Moving the attributes changes which member carries them.
            get { return _fpHm; } 
            set { _fpHm = value; }
        }

        /// <summary>
        /// 发票代码
        /// </summary>
        public string FpDm 
        {
            get { return _fpDm; } 
            set { _fpDm = value; }
        }
    }
}
