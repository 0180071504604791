using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using peldavik.windows.dzfp.Business.Service;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Net.MQ;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// 日志归档；服务组的启动、停止与错误收集
    /// </summary>
    [Collection("Business")]
    public class ServiceTests
    {
        [Fact]
        public void ClearLog_ZipsLastMonthsLogs_DeletesYearOld_KeepsRecent()
        {
            // 程序写在“我的文档\GardeVo\log”；在 Linux 上这是家目录旁的一个目录名，压缩包名也按反斜杠拼出
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GardeVo\\log";
            var created = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            var old = DateTime.Now.AddMonths(-2);
            var zip = folder + "\\" + old.Year + old.Month + ".zip";
            try
            {
                var recent = Write(folder, "recent.log", DateTime.Now);
                var monthOld = Write(folder, "old.log", old);
                var yearOld = Write(folder, "ancient.log", DateTime.Now.AddMonths(-13));

                new LogService().ClearLog();

                Assert.True(TestEnv.WaitFor(() => !File.Exists(monthOld) && !File.Exists(yearOld)));
                Assert.True(File.Exists(recent));
                using (var archive = ZipFile.Read(zip))
                {
                    Assert.Equal("old.log", archive.Entries.Single().FileName);
                }
            }
            finally
            {
                File.Delete(Path.Combine(folder, "recent.log"));
                if (created)
                {
                    Directory.Delete(folder, true);
                }
                File.Delete(zip);
            }
        }

        private static string Write(string folder, string name, DateTime time)
        {
            var file = Path.Combine(folder, name);
            File.WriteAllText(file, name);
            File.SetLastWriteTime(file, time);
            return file;
        }

        [Fact]
        public void Group_StartsAndStopsMembers_CollectsErrors()
        {
            var config = AppConfigHelper.GetInstance();
            var folder = Path.Combine(TestEnv.Root, "group-einvoice");
            config.ConfigFile["OutputFolder"] = folder;
            var uri = config.MqUri;
            config.MqUri = "amqp://guest:guest@127.0.0.1:1/?queue=none&returnQueue=none";
            var listener = new EinvoiceFileListenerService(null);
            var group = new CompositeService(new List<IService> { listener, new RabbitMqService(msg => { }) });
            try
            {
                Assert.False(group.Start());
                Assert.True(Directory.Exists(folder));
                Assert.StartsWith("连接消息队列失败", Assert.Single(group.ErrorMsg));
            }
            finally
            {
                config.MqUri = uri;
                Assert.True(group.Stop());
            }

            // 结果目录建不成的监听启动失败，服务组照常报告失败
            File.WriteAllText(Path.Combine(TestEnv.Root, "not-a-folder"), "");
            config.ConfigFile["PaperOutputFolder"] = Path.Combine(TestEnv.Root, "not-a-folder", "paper");
            Assert.False(new CompositeService(new List<IService> { new PaperFileListenerService(null) }).Start());
        }
    }
}
