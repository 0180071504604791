using System;
using System.Linq;
using RabbitMQ.Client;

namespace peldavik.windows.dzfp.Net.MQ
{
    /// <summary>
    /// 平台下发的 MQ 地址：amqp://用户:密码@主机:端口/虚拟主机?queue=指令队列&amp;returnQueue=回传队列
    /// </summary>
    internal class MqAddress
    {
        public ConnectionFactory Factory { get; private set; }

        /// <summary>
        /// 接收指令的队列
        /// </summary>
        public string Queue { get; private set; }

        /// <summary>
        /// 回传结果的队列
        /// </summary>
        public string ReturnQueue { get; private set; }

        public static MqAddress Parse(string mqUri)
        {
            if (string.IsNullOrEmpty(mqUri))
            {
                throw new ArgumentException("MQ 地址为空");
            }
            var uri = new Uri(mqUri);
            var query = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            query.TryGetValue("queue", out var queue);
            query.TryGetValue("returnQueue", out var returnQueue);
            return new MqAddress
            {
                Factory = new ConnectionFactory
                {
                    Uri = new Uri(uri.GetLeftPart(UriPartial.Path)),
                    RequestedConnectionTimeout = TimeSpan.FromSeconds(5),
                    AutomaticRecoveryEnabled = true
                },
                Queue = queue,
                ReturnQueue = returnQueue
            };
        }
    }
}
