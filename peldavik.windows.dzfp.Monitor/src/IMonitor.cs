/*
 * Contract for background monitors that are started and stopped and report results through
 * property change notifications.
 */
using System.ComponentModel;

namespace peldavik.windows.dzfp.Monitor
{
    /// <summary>
    /// 后台监控：启动、停止，并以属性变更通知检查结果
    /// </summary>
    public interface IMonitor : INotifyPropertyChanged
    {
        bool Start();
        void Stop();
    }
}
