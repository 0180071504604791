using peldavik.windows.dzfp.Net.IM.MessageData;

namespace peldavik.windows.dzfp.Net.IM.Message
{
    /// <summary>
    /// 税控设备签名请求（vat-sign）
    /// </summary>
    public class TaxDeviceOpSignRequestMsg : MessageObj<SignRequestData>
    {
    }

    /// <summary>
    /// 签名应答（vat-sign-response）
    /// </summary>
    public class TaxDeviceOpSignResponseMsg : MessageObj<SignResponseData>
    {
    }
}
