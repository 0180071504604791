/*
 * Raises a "Repair" property-change notification each time its timer fires. The first tick comes
 * after 64 seconds, after which the interval becomes the DataRepairInterval config value in
 * seconds. Start must run before Check, because Check reads _timer.
 */
using System.ComponentModel;
using System.Timers;
using peldavik.windows.dzfp.Common.Helpers;

namespace peldavik.windows.dzfp.Monitor.monitor
{
    public class RepairMonitor : IMonitor
    {
        private Timer _timer;

        public event PropertyChangedEventHandler PropertyChanged;
        private const uint firstInterval = 64000;  //首次检查时间间隔64秒

        public bool Start()
        {
            _timer = new Timer();
            _timer.Enabled = true;

            _timer.Interval = firstInterval;

            _timer.Start();
            //执行方法
            _timer.Elapsed += Check;
            return true;
        }

        public void Check(object source, ElapsedEventArgs e)
        {
            // The first tick is recognised because the interval still equals 64000. A configured
            // value of 64 seconds also yields 64000 ms, so this branch then re-runs on every tick
            // and just rereads the config.
            if (firstInterval == _timer.Interval)//首次使用64秒时间间隔
            {
                string strdataRepairInterval = null;
                uint dataRepairInterval = 60;
                AppConfigHelper.GetInstance().ConfigFile.TryGetValue("DataRepairInterval", out strdataRepairInterval);
                // Example: a missing value, "abc" or "0" falls back to 60 seconds, giving 60000
                // ms, while "120" gives 120000 ms.
                if (uint.TryParse(strdataRepairInterval, out dataRepairInterval) && dataRepairInterval>0)
                {
                    dataRepairInterval = dataRepairInterval;
                }
                else dataRepairInterval = 60;
                _timer.Interval = dataRepairInterval*1000;    //设置为配置的秒间隔
            }
            // This fires on every tick, including the first one.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Repair"));
        }
        public void Stop()
        {
            _timer?.Stop();
        }
    }
}
