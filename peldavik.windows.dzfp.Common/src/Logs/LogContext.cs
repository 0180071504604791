/*
 * A single LogHolder serves the whole process through LogContext.Instance, so whatever a writer
 * sets in it goes out with the next serialized entry.
 */
namespace peldavik.windows.dzfp.Common.Logs
{
    /// <summary>
    /// 进程内的日志上下文，随每条远程日志一起序列化
    /// </summary>
    public class LogContext
    {
        public static LogContext Instance { get; } = new LogContext();

        public LogHolder Holder { get; } = new LogHolder();
    }

    /// <summary>
    /// 远程日志的内容：登录时设置的客户端信息，以及日志目标每次写入的事件信息
    /// </summary>
    public class LogHolder
    {
        public string ClientVersion { get; set; }
        public string UserId { get; set; }
        public string FapiaoURL { get; set; }
        public string TaxDevice { get; set; }
        public string CorpId { get; set; }
        public string CorpDescription { get; set; }
        public string EventTime { get; set; }
        public string ExceptionMessage { get; set; }
        public string ExceptionStackStr { get; set; }
        public string CallSiteClassName { get; set; }
        public string CallSiteMethodName { get; set; }
        /// <summary>
        /// Stored as text like every other field, so a line number such as 42 is serialized as the
        /// string "42".
        /// </summary>
        public string CallSiteLineNumber { get; set; }
        public string CallSiteFilePath { get; set; }
    }
}
