/*
 * A thread-safe queue that log producers fill and the LogReporter worker thread empties.
 */
using System.Collections.Concurrent;

namespace peldavik.windows.dzfp.Common.Logs
{
    /// <summary>
    /// 待发送的远程日志（已序列化的 Json）
    /// </summary>
    public static class LogCache
    {
        public static readonly BlockingCollection<string> Store = new BlockingCollection<string>();
    }
}
