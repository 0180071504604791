/*
 * Runs a background worker that resends stored invoice return messages. Each pass loads the
 * records that Db returns for the status "失败" and posts each record's MqMessage as a JSON body to
 * a fixed path on the configured base URL. When the send returns 0, the record's Status becomes
 * "成功" and the record is saved. Do starts one thread that loops forever with a 10-second pause
 * between passes, and an exception in a pass is logged without ending the loop. Stop aborts that
 * thread.
 */
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.Rest;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// 回返消息线程
    /// </summary>
    public class SendReturnMsgByHttp
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Do; calling Do again starts another thread, and Stop aborts only the most recent
        /// one.
        /// </summary>
        private Thread m_thread;

        /// <summary>
        /// 线程启动做什么
        /// </summary>
        public void Do()
        {
            logger.Info("Thread.SendReturnMsgByHttp start... ");
            m_thread = new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    try
                    {
                        _Do();
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Thread.SendReturnMsgByHttp:" + ex.Message + " StackTrace:" + ex.StackTrace + " InnerException:" + ex.InnerException);
                    }
                    // 10 * 1000 ms is a 10-second pause, taken after failed passes as well.
                    Thread.Sleep(10 * 1000);
                }
            }));
            m_thread.Start();
        }

        private void _Do()
        {
            IEnumerable<InvoiceReturn> returnMsgs = Db.GetInstance().GetAllInvoiceReturnMsg("失败");
            if (returnMsgs != null && returnMsgs.Count() > 0)
            {
                foreach (var item in returnMsgs.ToList())
                {
                    logger.Info("start returnMsg fpqqlsh: " + item.Fpqqlsh);
                    RestRequest request = new RestRequest("clientmessage/privateapi/clientapp/v2/message", Method.POST);
                    request.AddHeader("sign", SignUtils.Sign(null));

                    // The message is turned into bytes with the system default encoding and
                    // decoded as GBK; on a system whose default is GBK the text is unchanged.
                    byte[] b1 = System.Text.Encoding.Default.GetBytes(item.MqMessage);
                    string mq = System.Text.Encoding.GetEncoding("GBK").GetString(b1);

                    request.AddParameter("application/json", mq, ParameterType.RequestBody);

                    string msg;
                    // 3 and the base URL are passed to NetHelper.RepeatExecute. Only a return of 0
                    // updates the record; any other result leaves its status as is, so it is
                    // picked up again on the next pass.
                    int ret = NetHelper.RepeatExecute(request, out msg, 3, AppConfigHelper.GetInstance().GetBaseUrl());
                    if (ret == 0)
                    {
                        item.Status = "成功";
                        Db.GetInstance().UpdateInvoiceReturnMsg(item);
                        logger.Info("end returnMsg fpqqlsh: " + item.Fpqqlsh);
                    }
                }
            }
        }
        /// <summary>
        /// 停止线程程序的相关操作
        /// </summary>
        public void Stop()
        {
            if (m_thread != null)
            {
                try
                {
                    // The abort ends the loop even though the loop catches Exception, because a
                    // ThreadAbortException is raised again at the end of each catch block. Where
                    // Abort is not supported it throws, and that is logged below.
                    m_thread.Abort();
                }
                catch (Exception ex)
                {
                    logger.Info("Stop SendReturnMsgByHttp exception:" + ex.Message + "," + ex.StackTrace);
                }
            }
        }
    }
}
