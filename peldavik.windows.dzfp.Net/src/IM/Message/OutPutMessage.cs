/*
 * Message classes for the invoice output channel; each keeps its data as untyped JSON.
 */
using Newtonsoft.Json.Linq;

namespace peldavik.windows.dzfp.Net.IM.Message
{
    /// <summary>
    /// 开票输出通道下发的业务指令（invoice-output），context 为业务上下文，data 为业务数据
    /// </summary>
    public class OutPutRequestMessage : MessageObj<JToken>
    {
    }

    /// <summary>
    /// 收到指令的确认
    /// </summary>
    public class OutPutResponseMessage : MessageObj<JToken>
    {
    }

    /// <summary>
    /// 开票点已被其他助手连接的通知（client-hand-reponse）
    /// </summary>
    public class OutPutExceptionRequestMsg : MessageObj<JToken>
    {
    }

    /// <summary>
    /// Counterpart to OutPutExceptionRequestMsg; MessageJsonConverter has no entry for it, so
    /// reading never produces it.
    /// </summary>
    public class OutPutExceptionResponseMsg : MessageObj<JToken>
    {
    }
}
