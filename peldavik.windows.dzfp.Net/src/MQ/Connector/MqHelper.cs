using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.DB;

namespace peldavik.windows.dzfp.Net.MQ.Connector
{
    /// <summary>
    /// 结果回传：发布到 MQ 地址指定的回传队列，发送失败的消息存入 Invoice_ReturnMsg，
    /// 由 SendReturnMsgByHttp 经 HTTP 补发
    /// </summary>
    public class MqHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly MqHelper instance = new MqHelper();
        private readonly object lockObj = new object();
        private IConnection connection;
        private IModel channel;
        private string returnQueue;
        private string mqUri;

        public static MqHelper GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// A failed publish never throws from here; the message is stored for HTTP resend. Null
        /// headers or no fpqqlsh store a null Fpqqlsh.
        /// </summary>
        public void SendReturnMessage<T>(MqMessage<T> msg, Dictionary<string, object> headers)
        {
            var json = JsonConvert.SerializeObject(msg);
            object fpqqlsh = null;
            headers?.TryGetValue("fpqqlsh", out fpqqlsh);
            try
            {
                Publish(json, headers);
                logger.Info("回传消息成功 fpqqlsh:" + fpqqlsh);
            }
            catch (Exception ex)
            {
                logger.Error("回传消息失败 fpqqlsh:" + fpqqlsh + "，" + ex.Message);
                Db.GetInstance().InsertReturnMsg(new InvoiceReturn
                {
                    Fpqqlsh = fpqqlsh?.ToString(),
                    MqMessage = json,
                    Status = "失败",
                    Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
        }

        /// <summary>
        /// 回传打印结果
        /// </summary>
        public void SendReturnPrint(MqMessage<PrintResult> msg)
        {
            SendReturnMessage(msg, new Dictionary<string, object> { { "fpqqlsh", msg.Data?.fpqqlsh } });
        }

        private void Publish(string json, Dictionary<string, object> headers)
        {
            // One connection and channel are shared, so publishing is serialized.
            lock (lockObj)
            {
                try
                {
                    // 重新登录后 MQ 地址可能变化，按新地址重连
                    if (mqUri != AppConfigHelper.GetInstance().MqUri)
                    {
                        Close();
                    }
                    if (channel == null || !channel.IsOpen)
                    {
                        mqUri = AppConfigHelper.GetInstance().MqUri;
                        var address = MqAddress.Parse(mqUri);
                        connection = address.Factory.CreateConnection("invoice-client-return");
                        channel = connection.CreateModel();
                        // Publisher confirms let WaitForConfirmsOrDie below learn whether the
                        // broker accepted the message.
                        channel.ConfirmSelect();
                        // Durable, not exclusive and not auto-deleted, so with persistent messages
                        // the queue and its contents survive a broker restart.
                        channel.QueueDeclare(address.ReturnQueue, true, false, false, null);
                        returnQueue = address.ReturnQueue;
                    }
                    var props = channel.CreateBasicProperties();
                    props.Persistent = true;
                    props.ContentType = "application/json";
                    props.ContentEncoding = "UTF-8";
                    props.Headers = headers;
                    // The default exchange routes by queue name, straight to the return queue.
                    channel.BasicPublish("", returnQueue, props, Encoding.UTF8.GetBytes(json));
                    // Throws on a nack or after 10 s without a confirm.
                    channel.WaitForConfirmsOrDie(TimeSpan.FromSeconds(10));
                }
                catch (Exception)
                {
                    // Drops the connection so the next call reconnects, then rethrows for
                    // SendReturnMessage to store the message.
                    Close();
                    throw;
                }
            }
        }

        private void Close()
        {
            // Close errors are swallowed so they cannot hide the publish error; closing the
            // connection also closes its channel.
            try
            {
                connection?.Close();
            }
            catch (Exception)
            {
            }
            channel = null;
            connection = null;
        }
    }
}
