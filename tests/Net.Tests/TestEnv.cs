using System;
using System.IO;
using peldavik.windows.dzfp.Common.Helpers;
using Xunit;

// 实时通道客户端与 AppConfigHelper 都是进程内单例，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Net.Tests
{
    /// <summary>
    /// 测试共用的配置目录（临时目录，进程结束时删除）
    /// </summary>
    internal static class TestEnv
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "net-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            Directory.CreateDirectory(ConfigFolder);
            ConfigFileHelper.Folder = ConfigFolder;
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
            };
        }

        public static void Init()
        {
        }

        /// <summary>
        /// 仓库根目录（含 stubs 的上级目录）
        /// </summary>
        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "SocketIoServer")))
            {
                dir = dir.Parent;
            }
            return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/SocketIoServer");
        }

        /// <summary>
        /// 等待条件成立，最多 timeoutMs 毫秒
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                if (condition())
                {
                    return true;
                }
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }
    }
}
