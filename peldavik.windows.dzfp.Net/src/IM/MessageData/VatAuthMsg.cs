namespace peldavik.windows.dzfp.Net.IM.MessageData
{
    /// <summary>
    /// 认证握手请求（client-hello、client-auth、token-notify）
    /// </summary>
    public class VatAuthRequestMsg : MessageObj<VatAuthReqData>
    {
    }

    public class VatAuthReqData
    {
        /// <summary>
        /// client-auth 时为服务端的报文
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// 认证握手与 token 应答
    /// </summary>
    public class VatAuthResponseMsg : MessageObj<VatAuthResponse>
    {
    }

    public class VatAuthResponse
    {
        public string Data { get; set; }

        public string ErrorMsg { get; set; }

        /// <summary>
        /// 请求类型 + "-response"
        /// </summary>
        public string Type { get; set; }
    }
}
