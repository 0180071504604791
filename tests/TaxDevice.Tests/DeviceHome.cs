/*
 * DeviceHome gives each test a fresh device folder under the temp path and publishes it through
 * the process-wide TAXDEVICE_HOME variable. It writes the ini state files for the HX card and the
 * UKey into that folder, plus optional installed-software ini files under soft/. Request builds
 * the issue-invoice XML in the shape used for each invoice type. Dispose clears the variable and
 * deletes the folder. Because the variable is shared by the whole process, the assembly turns off
 * test parallelization.
 */
using System;
using System.IO;
using peldavik.windows.dzfp.Contract.Models;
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
            // The variable is overwritten on each construction, so the most recently created
            // DeviceHome is the one the device classes see.
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", Folder);
        }

        public string SoftFolder(string name)
        {
            return Path.Combine(Folder, "soft", name);
        }

        /// <summary>
        /// The file name is relative to Folder and may include subfolders, such as
        /// "soft/HX/HX.ini". Missing parent folders are created, and an existing file is
        /// overwritten.
        /// </summary>
        public void Write(string file, params string[] lines)
        {
            var path = Path.Combine(Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        public void WriteHXCard()
        {
            // Each stock line holds an invoice code, a starting number, a count and a date.
            // HXTaxCardTests expects the first PT invoice to be 3200201130/00001001 (1001 padded
            // to eight digits), leaving 49 of the 50.
            Write("YYTC.ini", "nsrsbh=" + HXNsrsbh, "jqbh=499000000001", "skpbh=661234567890", "certPassword=" + CertPassword,
                "swjgdm=13201000000", "swjgmc=测试税务局", "offlineHours=72", "offlineLimit=100000", "invLimit=99999.99",
                "stock.PT=3200201130,1001,50,20240105", "stock.ZY=3200201140,2001,20,20240105", "stock.DZ=032002000111,1,100,20240105",
                "stock.DZZY=032002000122,1,10,20240105", "stock.JDC=132001920010,5001,10,20240105", "stock.JS=032002000144,301,5,20240105",
                "stock.ESC=032002000155,71,5,20240105");
        }

        public void WriteUKey()
        {
            // Unlike the HX card file, this one carries skpkl and stocks only the PT, ZY and DZ
            // types.
            Write("YYTK.ini", "nsrsbh=" + UKeyNsrsbh, "skpbh=537100000008", "skpkl=" + Skpkl, "certPassword=" + CertPassword,
                "swjgdm=13201000000", "offlineHours=24", "offlineLimit=50000", "invLimit=10000",
                "stock.PT=3200201130,1001,50,20240105", "stock.ZY=3200201140,2001,20,20240105", "stock.DZ=032002000111,1,100,20240105");
        }

        /// <summary>
        /// 程序按票种下发的开票请求（一行明细）：电子、卷式 business/REQUEST_COMMON_FPKJ，纸质 Kp/Fpxx/Fpsj/Fp，
        /// 机动车、二手车 business/body
        /// </summary>
        public static string Request(FPLX fplx, string gmfMc, string hjje, string hjse, string xmsl)
        {
            // The unit price is fixed at 50 and the rate at 0.13, while hjje, hjse and xmsl are
            // inserted as given, so the caller keeps them consistent. For example, quantity 2
            // gives 100.00 and 13.00.
            switch (fplx)
            {
                case FPLX.PT:
                case FPLX.ZY:
                case FPLX.CPYPT:
                    return "<Kp><Version>2.0</Version><Fpxx><Zsl>1</Zsl><Fpsj><Fp><Gfmc>" + gmfMc + "</Gfmc><Gfsh>91310000MA1FL0001X</Gfsh><Kpr>张三</Kpr><Bz>测试</Bz>"
                        + "<Spxx><Sph><Spmc>服务费</Spmc><Ggxh>A</Ggxh><Jldw>次</Jldw><Spbm>3040201</Spbm><Slv>0.13</Slv><Dj>50</Dj><Sl>" + xmsl + "</Sl><Je>" + hjje
                        + "</Je><Se>" + hjse + "</Se></Sph></Spxx></Fp></Fpsj></Fpxx></Kp>";
                case FPLX.JDC:
                    return "<business><body><gfdwmc>" + gmfMc + "</gfdwmc><gfdwsbh>91310000MA1FL0001X</gfdwsbh><kpr>张三</kpr><bhsj>" + hjje + "</bhsj><zzsse>" + hjse
                        + "</zzsse><cllx>轿车</cllx><cpxh>SVW7</cpxh><zzssl>0.13</zzssl><clsbdh>LSVAA4182E2000001</clsbdh></body></business>";
                case FPLX.ESC:
                    // This shape carries no amounts, so hjje, hjse and xmsl are ignored for ESC.
                    return "<business><body><gfmc>" + gmfMc + "</gfmc><gfdm>91310000MA1FL0001X</gfdm><clsbdh>LSVAA4182E2000001</clsbdh><cllx>轿车</cllx><cpxh>SVW7</cpxh></body></business>";
                // Every type not listed above, such as DZZP, DZZY and JS, gets the
                // REQUEST_COMMON_FPKJ shape.
                default:
                    return "<business><REQUEST_COMMON_FPKJ><COMMON_FPKJ_FPT><KPLX>0</KPLX><GMF_NSRSBH>91310000MA1FL0001X</GMF_NSRSBH><GMF_MC>" + gmfMc + "</GMF_MC><KPR>张三</KPR>"
                        + "<BZ>测试</BZ><HJJE>" + hjje + "</HJJE><HJSE>" + hjse + "</HJSE></COMMON_FPKJ_FPT><COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX><XMMC>服务费</XMMC><GGXH>A</GGXH>"
                        + "<SPBM>3040201</SPBM><DW>次</DW><XMSL>" + xmsl + "</XMSL><XMDJ>50</XMDJ><XMJE>" + hjje + "</XMJE><SL>0.13</SL><SE>" + hjse
                        + "</SE></COMMON_FPKJ_XMXX></COMMON_FPKJ_XMXXS></REQUEST_COMMON_FPKJ></business>";
            }
        }

        public void Dispose()
        {
            // The variable is cleared before the folder is deleted. Unlike ConfigFolderFixture, an
            // IOException from this delete is not caught.
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", null);
            Directory.Delete(Folder, true);
        }
    }
}
