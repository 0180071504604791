using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;

namespace peldavik.windows.dzfp.Net.MQ
{
    /// <summary>
    /// 消息队列接收服务：监听 MQ 地址指定的队列，
    /// 每条消息转为 {"context": Context JSON, "data": 业务数据} 交给接收方法
    /// </summary>
    public class RabbitMqService : IService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Action<Dictionary<string, object>> received;
        private IConnection connection;
        private IModel channel;

        public List<string> ErrorMsg { get; set; } = new List<string>();

        /// <param name="received">消息接收主处理方法，如 ReceiveMsgFactory.Consumer_Received</param>
        public RabbitMqService(Action<Dictionary<string, object>> received)
        {
            this.received = received;
        }

        public bool Start()
        {
            try
            {
                var address = MqAddress.Parse(AppConfigHelper.GetInstance().MqUri);
                connection = address.Factory.CreateConnection("invoice-client");
                channel = connection.CreateModel();
                channel.QueueDeclare(address.Queue, true, false, false, null);
                // 一次只取一条，处理完再确认
                channel.BasicQos(0, 1, false);
                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += Consumer_Received;
                channel.BasicConsume(address.Queue, false, consumer);
                logger.Info("开始监听消息队列 " + address.Queue);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("连接消息队列失败：" + ex.Message);
                ErrorMsg.Add("连接消息队列失败：" + ex.Message);
                Stop();
                return false;
            }
        }

        private void Consumer_Received(object sender, BasicDeliverEventArgs e)
        {
            try
            {
                var message = JObject.Parse(Encoding.UTF8.GetString(e.Body.ToArray()));
                received(new Dictionary<string, object>
                {
                    { "context", Text(message.GetValue("context", StringComparison.OrdinalIgnoreCase)) },
                    { "data", Text(message.GetValue("data", StringComparison.OrdinalIgnoreCase)) }
                });
            }
            catch (Exception ex)
            {
                logger.Error("处理队列消息失败：" + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            finally
            {
                channel.BasicAck(e.DeliveryTag, false);
            }
        }

        /// <summary>
        /// 字符串原样，对象转为 JSON 文本
        /// </summary>
        private static string Text(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        public bool Stop()
        {
            try
            {
                channel?.Close();
                connection?.Close();
            }
            catch (Exception ex)
            {
                logger.Error("关闭消息队列失败：" + ex.Message);
            }
            channel = null;
            connection = null;
            return true;
        }

        public bool StopWhenWindowClosed()
        {
            return Stop();
        }
    }
}
