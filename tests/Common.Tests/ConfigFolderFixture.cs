using System;
using System.IO;
using peldavik.windows.dzfp.Common.Helpers;
using Xunit;

// 测试都改静态的配置目录，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace peldavik.windows.dzfp.Common.Tests
{
    /// <summary>
    /// 每个测试使用一个临时配置目录，结束后删除并恢复原目录
    /// </summary>
    public abstract class ConfigFolderTest : IDisposable
    {
        /// <summary>
        /// Captured when the instance is built, before the constructor swaps the folder, so Dispose
        /// restores the folder the previous test left.
        /// </summary>
        private readonly string oldFolder = ConfigFileHelper.Folder;
        /// <summary>
        /// A new GUID per instance, so no test ever reads files another test wrote.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "common-tests-" + Guid.NewGuid().ToString("N"));

        protected ConfigFolderTest()
        {
            ConfigFileHelper.Folder = Folder;
        }

        public void Dispose()
        {
            ConfigFileHelper.Folder = oldFolder;
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
