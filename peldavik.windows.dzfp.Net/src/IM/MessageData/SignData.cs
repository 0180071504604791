/*
 * Request and reply payloads for signing data with the tax device over the realtime channel.
 */
namespace peldavik.windows.dzfp.Net.IM.MessageData
{
    public class SignRequestData
    {
        public string dataToBeSigned { get; set; }

        public string signAlgId { get; set; }

        public string dwFlag { get; set; }
    }

    /// <summary>
    /// Reply to a SignRequestData, sent in a TaxDeviceOpSignResponseMsg.
    /// </summary>
    public class SignResponseData
    {
        /// <summary>
        /// 0 成功，500 失败
        /// </summary>
        public int ErrCode { get; set; }

        public string ErrMsg { get; set; }

        public string signedResult { get; set; }
    }
}
