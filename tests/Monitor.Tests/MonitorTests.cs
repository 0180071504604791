using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Monitor.monitor;
using Xunit;

namespace peldavik.windows.dzfp.Monitor.Tests
{
    /// <summary>
    /// 数据修复的触发（RepairMonitor 的计时），设备拔出的通知
    /// </summary>
    [Collection("monitor")]
    public class MonitorTests
    {
        /// <summary>
        /// 首次检查后按设置的秒数计时，设置不能用时为 60 秒
        /// </summary>
        [Theory]
        [InlineData("5", 5000)]
        [InlineData("abc", 60000)]
        public void RepairTickRaisesRepairAndTakesConfiguredInterval(string setting, double interval)
        {
            // The value is in seconds, so "5" gives 5000 ms. "abc" cannot be used and falls back
            // to 60 s, which is 60000 ms.
            AppConfigHelper.GetInstance().ConfigFile["DataRepairInterval"] = setting;
            var monitor = new RepairMonitor();
            var raised = new List<string>();
            monitor.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            Assert.True(monitor.Start());
            try
            {
                // Call Check directly instead of waiting for the timer. It must raise "Repair"
                // exactly once.
                monitor.Check(null, null);

                Assert.Equal(new[] { "Repair" }, raised);
                // The interval is read from the private field "_timer" by reflection, so renaming
                // that field breaks this test.
                var timer = (System.Timers.Timer)typeof(RepairMonitor).GetField("_timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(monitor);
                Assert.Equal(interval, timer.Interval);
            }
            finally
            {
                monitor.Stop();
                // The config is shared, so drop the key and let later tests see the default.
                AppConfigHelper.GetInstance().ConfigFile.Remove("DataRepairInterval");
            }
        }

        [Fact]
        public void DeviceRemovalReachesTheHandler()
        {
            const int WM_DEVICECHANGE = 0x0219, DBT_DEVICEARRIVAL = 0x8000, DBT_DEVICEREMOVECOMPLETE = 0x8004;
            var detector = new UsbDetector();
            var events = new List<UsbChangedEventArgs>();
            detector.StateChanged += events.Add;
            // DEV_BROADCAST_HDR：长度、设备类型（5 设备接口，2 卷）、保留
            IntPtr header = Marshal.AllocHGlobal(12);
            try
            {
                bool handled = false;
                Marshal.WriteInt32(header, 0, 12);
                // Device type 5 on removal should map to Device_Interface.
                Marshal.WriteInt32(header, 4, 5);
                Marshal.WriteInt32(header, 8, 0);
                detector.HwndHandler(IntPtr.Zero, WM_DEVICECHANGE, new IntPtr(DBT_DEVICEREMOVECOMPLETE), header, ref handled);
                // Device type 2 on arrival should map to Device_Volume.
                Marshal.WriteInt32(header, 4, 2);
                detector.HwndHandler(IntPtr.Zero, WM_DEVICECHANGE, new IntPtr(DBT_DEVICEARRIVAL), header, ref handled);
                // A message other than WM_DEVICECHANGE must raise no event, which is why exactly
                // two are expected.
                detector.HwndHandler(IntPtr.Zero, 0x0010, new IntPtr(DBT_DEVICEREMOVECOMPLETE), header, ref handled);
            }
            finally
            {
                Marshal.FreeHGlobal(header);
            }

            Assert.Equal(2, events.Count);
            Assert.Equal(DeviceBehavior.Device_Removed, events[0].Behavior);
            Assert.Equal(SkpDeviceType.Device_Interface, events[0].DeviceType);
            Assert.Equal(DeviceBehavior.Device_Arrive, events[1].Behavior);
            Assert.Equal(SkpDeviceType.Device_Volume, events[1].DeviceType);
        }
    }
}
