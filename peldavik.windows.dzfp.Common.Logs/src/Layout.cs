using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using NLog.Targets;
using Newtonsoft.Json;
using System;
using System.Text;

namespace peldavik.windows.dzfp.Common.Logs
{
    /// <summary>
    /// Log target that serializes log events to Json and queues them for the remote log service.
    /// </summary>
    /// 
    [Target("PeldaVikLogs")]
    public class LogStorageTarget : TargetWithLayout
    {
        /// <summary>
        /// The reporter is a shared instance, so every target constructed uses the same host, path
        /// and background start.
        /// </summary>
        LogReporter reporter = LogReporter.Instance;
        /// <summary>
        /// Service url that will receive the log entries
        /// </summary>
        /// 
        [RequiredParameter]
        public string BaseURL { get; set; } = "https://logservice.example/log-service/log";

        /// <summary>
        /// Initializes a new instance of the LogStorageTarget class.
        /// </summary>

        public LogStorageTarget()
        {
            reporter.HOST = "https://logservice.example:443";
            reporter.PATH = "log-service/log";
            reporter.Start();
        }

        /// <summary>
        /// BaseURL set in the NLog configuration decides where the reporter sends entries.
        /// </summary>
        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            var url = new Uri(BaseURL);
            reporter.HOST = url.GetLeftPart(UriPartial.Authority);
            reporter.PATH = url.AbsolutePath.TrimStart('/');
        }

        /// <summary>
        /// Serializes the log event and queues it for sending.
        /// </summary>
        /// <param name="logEvent"></param>
        protected override void Write(LogEventInfo logEvent)
        {
            string logMessage = logEvent.FormattedMessage;
            var holder = LogContext.Instance.Holder;
            // Time is taken when the target writes, not from the event's own timestamp, in local
            // time with millisecond precision.
            holder.EventTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            holder.ExceptionMessage = logMessage;
            // StackTrace is only set when the logging rule captures stack traces.
            holder.ExceptionStackStr = logEvent.StackTrace?.ToString() ?? "[unknown]";
            holder.CallSiteClassName = "[ClassName] " + logEvent.CallerClassName;
            holder.CallSiteMethodName = "[Method] " + logEvent.CallerMemberName;
            holder.CallSiteLineNumber = "[LineNumber] " + logEvent.CallerLineNumber.ToString();
            holder.CallSiteFilePath = "[FilePath] " + logEvent.CallerFilePath;
            // The holder is shared, so it is serialized before the stack field is reset and before
            // the next event can overwrite it.
            string serializedResult = JsonConvert.SerializeObject(holder);
            holder.ExceptionStackStr = "[unknown]";
            SendTheMessageToRemoteHost(serializedResult);
        }
        private void SendTheMessageToRemoteHost(string message)
        {
            // The entry is cached first, then the reporter is notified, so it finds the item
            // queued.
            LogCache.Store.Add(message);
            reporter.NotifyNewItem();
        }
    }

    [LayoutRenderer("logversion")]
    public class LogVersionRenderer : LayoutRenderer
    {
        /// <summary>
        /// Static, so every rendered layout writes the same value; unset, the client version set at
        /// login is written.
        /// </summary>
        public static string Version;

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(Version ?? LogContext.Instance.Holder.ClientVersion);
        }
    }
}
