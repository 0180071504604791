/*
 * Checks that an error logged through NLog arrives at the log service as a JSON POST. The
 * program's NLog.config is loaded with its file target removed, and the single LogStorageTarget is
 * pointed at a local HttpListener on a free port. The test logs a formatted error, waits up to 20
 * seconds for the request, then checks the method, the path and the JSON fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Layouts;
using peldavik.windows.dzfp.Common.Logs;
using Xunit;

namespace CommonLogs.Tests
{
    /// <summary>
    /// 错误日志经程序的 NLog 配置写入 PeldaVikLogs 目标，由 LogReporter 以 Json POST 到日志服务
    /// </summary>
    public class RemoteLogTests
    {
        [Fact]
        public async Task Error_logged_through_NLog_reaches_the_log_service_as_json()
        {
            int port;
            // Binding to port 0 makes the OS pick a free port, which is read and then released so
            // the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                // 程序的配置，地址指向本机；本地文件日志不写
                var config = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "NLog.config"));
                config.RemoveTarget("file");
                config.AllTargets.OfType<LogStorageTarget>().Single().BaseURL = "http://127.0.0.1:" + port + "/log-service/log";
                // This version must appear both in the posted JSON and in the ${logversion}
                // layout.
                LogContext.Instance.Holder.ClientVersion = "3.2.1";
                LogManager.Configuration = config;

                // The receive is started before logging so the request is picked up whenever the
                // target sends it.
                var received = listener.GetContextAsync();
                // 带参数的消息以填好参数后的文本上报
                LogManager.GetLogger("RemoteLogTests").Error("上传失败：{0}", "网络超时");
                // If the 20-second delay finishes first, WhenAny returns it and the assertion
                // fails instead of hanging.
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(TimeSpan.FromSeconds(20))));

                var context = await received;
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                // Closing the response lets the sender's request complete.
                context.Response.Close();

                Assert.Equal("POST", context.Request.HttpMethod);
                Assert.Equal("/log-service/log", context.Request.Url.AbsolutePath);
                var json = JObject.Parse(body);
                Assert.Equal("上传失败：网络超时", (string)json["ExceptionMessage"]);
                Assert.Equal("3.2.1", (string)json["ClientVersion"]);
                Assert.False(string.IsNullOrEmpty((string)json["EventTime"]));
                Assert.Equal("3.2.1", Layout.FromString("${logversion}").Render(LogEventInfo.CreateNullEvent()));
            }
            finally
            {
                // Clearing the configuration detaches the targets before the listener stops.
                LogManager.Configuration = null;
                listener.Stop();
            }
        }
    }
}
