/*
 * Sets up a temporary config folder for the "net" test collection and points
 * ConfigFileHelper.Folder at it. xUnit creates the fixture once for the collection and disposes it
 * after the collection's last test. TestEnv adds two helpers: one finds the repository root by
 * walking up to the stubs folder, and one polls a condition until a timeout.
 */
using System;
using System.IO;
using peldavik.windows.dzfp.Common.Helpers;
using Xunit;

namespace Net.Tests
{
    /// <summary>
    /// 测试共用的配置目录（临时目录，本地库 clientdb.dll 也在其中），全部测试结束后删除
    /// </summary>
    public class ConfigFolderFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "net-tests-" + Guid.NewGuid().ToString("N"));

        public ConfigFolderFixture()
        {
            Directory.CreateDirectory(Folder);
            // ConfigFileHelper.Folder is static, so every test in the collection reads and writes
            // config under this one folder.
            ConfigFileHelper.Folder = Folder;
        }

        public void Dispose()
        {
            try
            {
                // The delete is recursive. An IOException, such as a file still held open, is
                // swallowed so that teardown never fails the run.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// 实时通道客户端与 AppConfigHelper 都是进程内单例：全部测试在同一集合中依次运行
    /// </summary>
    [CollectionDefinition("net")]
    public class NetCollection : ICollectionFixture<ConfigFolderFixture>
    {
    }

    internal static class TestEnv
    {
        /// <summary>
        /// 仓库根目录（含 stubs 的上级目录）
        /// </summary>
        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs one parent at a time from the output directory. Past the filesystem root, dir
            // becomes null and the method throws.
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
            // After the deadline the condition is checked once more, so a condition that turns
            // true during the last 50 ms sleep still counts.
            return condition();
        }
    }
}
