using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Net.MQ
{
    /// <summary>
    /// 回传平台的消息 { Data, Context }
    /// </summary>
    public class MqMessage<T>
    {
        public T Data { get; set; }

        public Context Context { get; set; }
    }
}
