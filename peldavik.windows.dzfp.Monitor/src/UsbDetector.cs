/*
 * Reports device arrival and removal from a window's WM_DEVICECHANGE messages.
 * RegisterDeviceNotification asks Windows to notify the window about one device interface class.
 * HwndHandler, hooked into that window's message loop, reads the event type from wParam and the
 * device type from the broadcast header at lParam, then raises StateChanged. Only arrival and
 * removal-complete events with a non-zero lParam are reported. Volumes map to Device_Volume, and
 * every other device type maps to Device_Interface.
 */
using System;
using System.Runtime.InteropServices;

namespace peldavik.windows.dzfp.Monitor.monitor
{
    public enum DeviceBehavior
    {
        Device_Arrive,
        Device_Removed
    }

    public enum SkpDeviceType
    {
        /// <summary>
        /// 卷（U盘等存储设备）
        /// </summary>
        Device_Volume,
        /// <summary>
        /// 设备接口（税控盘、金税盘等）
        /// </summary>
        Device_Interface
    }

    public class UsbChangedEventArgs : EventArgs
    {
        public DeviceBehavior Behavior { get; set; }
        public SkpDeviceType DeviceType { get; set; }
    }

    /// <summary>
    /// 监听窗口的 WM_DEVICECHANGE 消息，报告设备插入和拔出
    /// </summary>
    public class UsbDetector
    {
        /// <summary>
        /// Values of the Windows device-change message, event codes and device types used below.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_VOLUME = 0x00000002;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        public event Action<UsbChangedEventArgs> StateChanged;

        /// <summary>
        /// Matches the Win32 DEV_BROADCAST_DEVICEINTERFACE layout; dbcc_name stands in for the
        /// variable-length name and is left empty in the filter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        /// <summary>
        /// 注册窗口接收该设备接口类的插拔通知
        /// </summary>
        public void RegisterDeviceNotification(IntPtr hwnd, string interfaceGuid)
        {
            var filter = new DEV_BROADCAST_DEVICEINTERFACE();
            // dbcc_size must hold the struct size for the API to accept the filter.
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            // new Guid throws FormatException on a malformed string, before any unmanaged memory
            // is allocated.
            filter.dbcc_classguid = new Guid(interfaceGuid);
            // The API takes a pointer, so the filter is copied to unmanaged memory, which finally
            // frees even if marshalling throws.
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                RegisterDeviceNotification(hwnd, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// 窗口消息钩子（HwndSourceHook）
        /// </summary>
        public IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Some WM_DEVICECHANGE events, such as DBT_DEVNODES_CHANGED, carry no header and
            // arrive with lParam zero.
            if (msg == WM_DEVICECHANGE && lParam != IntPtr.Zero)
            {
                int eventType = wParam.ToInt32();
                // In the DEV_BROADCAST_HDR header, dbch_devicetype sits at byte offset 4, after
                // the 4-byte dbch_size.
                if (eventType == DBT_DEVICEARRIVAL || eventType == DBT_DEVICEREMOVECOMPLETE)
                {
                    //DEV_BROADCAST_HDR: dbch_size, dbch_devicetype, dbch_reserved
                    int deviceType = Marshal.ReadInt32(lParam, 4);
                    StateChanged?.Invoke(new UsbChangedEventArgs()
                    {
                        Behavior = eventType == DBT_DEVICEARRIVAL ? DeviceBehavior.Device_Arrive : DeviceBehavior.Device_Removed,
                        DeviceType = deviceType == DBT_DEVTYP_VOLUME ? SkpDeviceType.Device_Volume : SkpDeviceType.Device_Interface
                    });
                }
            }
            // Returns zero and leaves handled false, so other hooks and the default window
            // procedure still see the message.
            return IntPtr.Zero;
        }
    }
}
