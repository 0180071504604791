using System;
using System.IO;
using Xunit;

// 设备替身的状态文件和环境变量是进程共享的，测试依次执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace peldavik.windows.dzfp.TaxDevice.Tests
{
    /// <summary>
    /// 临时的设备目录（TAXDEVICE_HOME）：航信金税盘、税务UKey、航信服务器版的状态文件和税控软件目录
    /// </summary>
    public sealed class DeviceHome : IDisposable
    {
        public const string HXNsrsbh = "91320100TD0000001A";
        public const string UKeyNsrsbh = "91320100TK0000002B";
        public const string CertPassword = "12345678";
        public const string Skpkl = "88888888";

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "taxdevice-" + Guid.NewGuid().ToString("N"));

        public DeviceHome()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", Folder);
        }

        public string SoftFolder(string name)
        {
            return Path.Combine(Folder, "soft", name);
        }

        public void Write(string file, params string[] lines)
        {
            var path = Path.Combine(Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        public void WriteHXCard()
        {
            Write("YYTC.ini", "nsrsbh=" + HXNsrsbh, "jqbh=499000000001", "skpbh=661234567890", "certPassword=" + CertPassword,
                "swjgdm=13201000000", "swjgmc=测试税务局", "offlineHours=72", "offlineLimit=100000", "invLimit=99999.99",
                "stock.PT=3200201130,1001,50,20240105", "stock.ZY=3200201140,2001,20,20240105", "stock.DZ=032002000111,1,100,20240105",
                "stock.DZZY=032002000122,1,10,20240105", "stock.JDC=132001920010,5001,10,20240105", "stock.JS=032002000144,301,5,20240105",
                "stock.ESC=032002000155,71,5,20240105");
        }

        public void WriteUKey()
        {
            Write("YYTK.ini", "nsrsbh=" + UKeyNsrsbh, "skpbh=537100000008", "skpkl=" + Skpkl, "certPassword=" + CertPassword,
                "swjgdm=13201000000", "offlineHours=24", "offlineLimit=50000", "invLimit=10000",
                "stock.PT=3200201130,1001,50,20240105", "stock.ZY=3200201140,2001,20,20240105", "stock.DZ=032002000111,1,100,20240105");
        }

        public static string Request(string gmfMc, string hjje, string hjse, string xmsl)
        {
            return "<business><body><gmfMc>" + gmfMc + "</gmfMc><gmfNsrsbh>91310000MA1FL0001X</gmfNsrsbh><hjje>" + hjje + "</hjje><hjse>" + hjse
                + "</hjse><kpr>张三</kpr><bz>测试</bz><items><item><xmmc>服务费</xmmc><xmsl>" + xmsl + "</xmsl><xmdj>50</xmdj><xmje>" + hjje
                + "</xmje><sl>0.13</sl><se>" + hjse + "</se><spbm>3040201</spbm><dw>次</dw><ggxh>A</ggxh></item></items></body></business>";
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", null);
            Directory.Delete(Folder, true);
        }
    }
}
