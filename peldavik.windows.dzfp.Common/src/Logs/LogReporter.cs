/*
 * Sends queued log JSON to a remote endpoint on one background thread. Producers add to LogCache
 * and call NotifyNewItem to wake the thread. Without a signal, the thread still wakes every 30
 * seconds, so an entry put back after a failed send is retried later. HOST and PATH must be set
 * before sending, since Send joins them on each attempt.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using NLog.Common;

namespace peldavik.windows.dzfp.Common.Logs
{
    /// <summary>
    /// 后台线程把 LogCache 中的日志逐条 POST 到 HOST/PATH；发送失败的日志留在缓存中，稍后重试
    /// </summary>
    public class LogReporter
    {
        public static LogReporter Instance { get; } = new LogReporter();

        public string HOST;
        public string PATH;

        private readonly AutoResetEvent newItem = new AutoResetEvent(false);
        private Thread worker;

        public void Start()
        {
            lock (newItem)
            {
                // Stops a second worker from starting when Start is called more than once.
                if (worker != null)
                {
                    return;
                }
                worker = new Thread(Run) { IsBackground = true, Name = "LogReporter" };
                worker.Start();
            }
        }

        public void NotifyNewItem()
        {
            newItem.Set();
        }

        private void Run()
        {
            while (true)
            {
                newItem.WaitOne(TimeSpan.FromSeconds(30));
                // After a failure, the entry goes to the back of the queue and the loop stops, so
                // an unreachable server costs one attempt per wake instead of a busy loop.
                while (LogCache.Store.TryTake(out string item))
                {
                    if (!Send(item))
                    {
                        LogCache.Store.Add(item);
                        break;
                    }
                }
            }
        }

        private bool Send(string json)
        {
            try
            {
                // A trailing '/' on HOST is trimmed, so HOST values with and without it give the
                // same address.
                var request = (HttpWebRequest)WebRequest.Create(HOST.TrimEnd('/') + "/" + PATH);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Timeout = 10000;
                var body = Encoding.UTF8.GetBytes(json);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // A non-success HTTP status makes GetResponse throw, which counts as a failed
                // send.
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // 不能再写 NLog 日志，否则失败的发送又会产生远程日志
                InternalLogger.Warn(ex, "远程日志发送失败");
                return false;
            }
        }
    }
}
