/*
 * Gathers facts about the local machine and process (IPv4 address, hardware address, OS name,
 * program version) and starts or finds Windows services by name. When nothing matches, the address
 * and OS lookups return an empty string or the platform name. The service helpers log their
 * failures instead of throwing, so callers get null or no effect.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using NLog;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 本机和程序的信息
    /// </summary>
    public static class ProgramHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 启动参数（命令行第一个参数的json）
        /// </summary>
        public class Args
        {
            /// <summary>
            /// 重启后自动登录
            /// </summary>
            public bool Restart { get; set; }
        }

        public static string GetIpAddress()
        {
            // Takes the first IPv4 entry from the host's address list; a host with only IPv6
            // addresses gives an empty string.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(p => p.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? string.Empty;
        }

        public static string GetMacAddress()
        {
            // Skips interfaces that are down or loopback and takes the first non-empty physical
            // address, in the order the system lists the interfaces.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(p => p.OperationalStatus == OperationalStatus.Up && p.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(p => p.GetPhysicalAddress().ToString())
                .FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? string.Empty;
        }

        public static string GetOsName()
        {
            // Prefers the registry product name; without it, the platform enum name such as
            // Win32NT is returned.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null) as string ?? Environment.OSVersion.Platform.ToString();
        }

        /// <summary>
        /// 程序版本
        /// </summary>
        public static Version GetPublishedVersion()
        {
            // Falls back to this library's own assembly when there is no entry assembly.
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        }

        /// <summary>
        /// 按名称查找Windows服务，没有安装时为null
        /// </summary>
        public static ServiceController GetService(string name)
        {
            try
            {
                // Matches the service's internal name exactly and case-sensitively, not its
                // display name.
                return ServiceController.GetServices().FirstOrDefault(p => p.ServiceName == name);
            }
            catch (Exception ex)
            {
                logger.Error("查找服务" + name + "失败：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 启动Windows服务并等待其运行
        /// </summary>
        public static void StartServiceByName(string name, TimeSpan timeout)
        {
            try
            {
                using (var service = new ServiceController(name))
                {
                    // A running service is left alone; otherwise the call blocks for up to
                    // timeout, and a timeout exception is only logged.
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("启动服务" + name + "失败：" + ex.Message);
            }
        }
    }
}
