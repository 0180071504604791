/*
 * Tests how the process picks its tax device from the AppConfigHelper singleton and the ini files
 * found under TAXDEVICE_HOME, then reads installed-software settings for BW and HX. It also tests
 * BW item conversion and the HX server key. Each test points ConfigFileHelper.Folder into its own
 * device folder. Settings changed on the singleton persist across tests, so the tests reset what
 * they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SPXX = EVNOLIO.Print.SPXX;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice.CardSetting;
using Xunit;

namespace peldavik.windows.dzfp.TaxDevice.Tests
{
    /// <summary>
    /// 设备选择（设置和已安装的税控软件），税控软件设置，航信服务器版
    /// </summary>
    public class TaxDeviceTests : IDisposable
    {
        private readonly DeviceHome home = new DeviceHome();

        public TaxDeviceTests()
        {
            // The Config subfolder is not created here, only assigned to the static folder path.
            ConfigFileHelper.Folder = Path.Combine(home.Folder, "Config");
        }

        public void Dispose()
        {
            home.Dispose();
        }

        [Fact]
        public void DeviceTypeFromSettingsAndInstalledSoftware()
        {
            // The sequence sets the expected precedence: nothing installed gives Unknown, and
            // BW.ini gives BWTaxcard. A key password with BW present gives Ukey, and adding HX.ini
            // gives HXTaxcard even while the password is still set.
            var setting = AppConfigHelper.GetInstance().Setting;
            setting.KeyPassword = null;
            Assert.Equal(DeviceType.Unknown, AbstractTaxDevice.GetDeviceType());

            home.Write("BW/BW.ini", "Skpbh=539900000001");
            Assert.Equal(DeviceType.BWTaxcard, AbstractTaxDevice.GetDeviceType());
            setting.KeyPassword = DeviceHome.Skpkl;
            Assert.Equal(DeviceType.Ukey, AbstractTaxDevice.GetDeviceType());

            home.Write("HX/HX.ini", "TaxCode=" + DeviceHome.HXNsrsbh);
            Assert.Equal(DeviceType.HXTaxcard, AbstractTaxDevice.GetDeviceType());
            // KeyPassword is reset because the singleton outlives this test.
            setting.KeyPassword = null;
        }

        [Fact]
        public void OneDeviceForTheProcessSetUpOnce()
        {
            var helper = AppConfigHelper.GetInstance();
            home.WriteHXCard();
            home.Write("HX/HX.ini", "TaxCode=" + DeviceHome.HXNsrsbh);
            home.Write("soft/HX/HX.ini", "TaxCode=" + DeviceHome.HXNsrsbh, "MachineNumber=2");
            helper.Setting.SoftFolder = home.SoftFolder("HX");
            // A fresh password setting with no CaPassword leaves the device created but not
            // initialized.
            helper.TaxcardPwd = new TaxcardPWDSetting();

            var device = AbstractTaxDevice.GetTaxDevice();

            Assert.IsType<HXTaxCard>(device);
            Assert.Equal(home.SoftFolder("HX"), device.TaxSoftFolder);
            // The id combines the HX.ini TaxCode and MachineNumber, for example "…1A" + "." + "2".
            Assert.Equal(DeviceHome.HXNsrsbh + ".2", device.TaxCardSettingId);
            Assert.False(device.IsInited());

            // Once CaPassword is set, the next GetTaxDevice must return the same instance and now
            // report it initialized.
            helper.TaxcardPwd.CaPassword = DeviceHome.CertPassword;
            Assert.Same(device, AbstractTaxDevice.GetTaxDevice());
            Assert.True(device.IsInited());
            var fp = AbstractTaxDevice.GetTaxDevice().OpenInvoice(DeviceHome.Request(FPLX.DZZP, "购方戊", "30.00", "3.90", "1"), FPLX.DZZP);
            // DZZP is expected to draw from the stock.DZ code in YYTC.ini.
            Assert.Equal("032002000111", fp.FPDM);
            // A freshly issued invoice is expected to leave the first offline invoice's OffTime at
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, device.GetFirstOffLineInv().OffTime);
        }

        [Fact]
        public void CardSettingReadsInstalledSoftware()
        {
            // Values are read back as raw strings, so "1.5" stays text. A key missing from the
            // file, such as MachineNumber for BW, reads as an empty string.
            home.Write("soft/BW/BW.ini", "Nsrsbh=91320100BW0000004D", "Skpbh=539900000001", "Skpkl=" + DeviceHome.Skpkl,
                "CertPassword=" + DeviceHome.CertPassword, "PTPrinterName=打印机A", "PTTopMargin=1.5", "ZPQDLeftMargin=0.8");
            home.Write("soft/HX/HX.ini", "TaxCode=" + DeviceHome.HXNsrsbh, "MachineNumber=3", "JSPrinterName=卷票打印机", "OrgCode=32010001");

            var bw = new BWSetting(home.SoftFolder("BW"));
            Assert.Equal(home.SoftFolder("BW"), bw.Directory);
            Assert.Equal("91320100BW0000004D", bw.Nsrsbh);
            Assert.Equal("539900000001", bw.Skpbh);
            Assert.Equal("打印机A", bw.PTPrinterName);
            Assert.Equal("1.5", bw.PTTopMargin);
            Assert.Equal("0.8", bw.ZPQDLeftMargin);
            Assert.Equal(string.Empty, bw.MachineNumber);

            var hx = new HXSetting(home.SoftFolder("HX"));
            Assert.Equal(DeviceHome.HXNsrsbh, hx.Nsrsbh);
            Assert.Equal("3", hx.MachineNumber);
            Assert.Equal("卷票打印机", hx.JSPrinterName);
            Assert.Equal("32010001", hx.OrgCode);

            var bwCard = new BWTaxCard();
            bwCard.SetSoftFolder(home.SoftFolder("BW"));
            // The BW card's TaxDeviceID is expected to come from the Skpbh line of the installed
            // BW.ini.
            Assert.Equal("539900000001", bwCard.TaxDeviceID);
        }

        [Fact]
        public void CardSettingOfInstalledDeviceOnly()
        {
            // With no device ini present, no card setting is created.
            Assert.Null(AbstarctCardSetting.CreateInstance());

            home.Write("HX/HX.ini", "TaxCode=" + DeviceHome.HXNsrsbh);
            var setting = Assert.IsType<HXSetting>(AbstarctCardSetting.CreateInstance());
            Assert.Equal(DeviceHome.HXNsrsbh, setting.Nsrsbh);
            // When the setting is found through HX/HX.ini, its Directory is the class's
            // Default_Directory, not the device folder.
            Assert.Equal(setting.Default_Directory, setting.Directory);
        }

        /// <summary>
        /// 百望发票明细：税率取SLV，数量取SL（XMSL）
        /// </summary>
        [Fact]
        public void BWInvoiceItemRateAndQuantity()
        {
            var bw = new EVNOLIO.Print.Fpxx
            {
                fpdm = "3200201130", fphm = "00001001", kprq = "20240105100000", je = "100", se = "13",
                Mxxx = new List<Dictionary<SPXX, string>>
                {
                    new Dictionary<SPXX, string>
                    {
                        { SPXX.JLDW, "次" }, { SPXX.GGXH, "A" }, { SPXX.SE, "13" }, { SPXX.SL, "2" }, { SPXX.SLV, "0.13" },
                        { SPXX.FLBM, "3040201" }, { SPXX.DJ, "50" }, { SPXX.JE, "100" }
                    }
                }
            };

            var item = Assert.Single(new BWTaxCard().ConvertToFpxx(bw).MXXX);

            Assert.Equal(0.13, item.sl);
            Assert.Equal(2, item.xmsl);
            // The item has no deduction entry, so kce is expected to be 0.
            Assert.Equal(0, item.kce);
        }

        [Fact]
        public void HXServerKeyIssuesPrintsVoidsAndUploads()
        {
            // The server key's file carries numbers and stock but no taxpayer id or password, so
            // InitSetting takes an empty setting.
            home.Write("YYTCSvr.ini", "jqbh=499000000009", "skpbh=661234567899", "stock.PT=3200201130,1001,50,20240105",
                "stock.ZY=3200201140,2001,20,20240105", "stock.DZ=032002000111,1,100,20240105");
            var key = new HXServerKey();
            key.InitSetting(new TaxCardSetting());

            // The request is built in the PT paper shape but issued with the FPLX_ZZSPTFP type
            // code.
            var fp = key.OpenInvoice(DeviceHome.Request(FPLX.PT, "购方己", "80.00", "10.40", "1"), FPLX.FPLX_ZZSPTFP);
            Assert.Equal("3200201130", fp.FPDM);
            Assert.Equal("00001001", fp.FPHM);
            Assert.Equal("499000000009", fp.JQBH);
            // Querying the next number with FPLX_JSFP is expected to report the same PT sequence,
            // which has moved to 1002.
            Assert.Equal("00001002", key.GetCurFpInfo(FPLX.FPLX_JSFP).InvNum);

            key.PrintInvioce(FPLX.FPLX_ZZSPTFP, fp.FPDM, fp.FPHM);
            Assert.True(key.WasteInvioce(FPLX.FPLX_JSFP, fp.FPDM, fp.FPHM));
            // Uploading a red-invoice request bill must return a response containing CODE 0000.
            Assert.Contains("<CODE>0000</CODE>", key.UploadXXB("<FPXT><INPUT><RedInvReqBill><ReqBillNo>1</ReqBillNo></RedInvReqBill></INPUT></FPXT>"));

            var ex = Assert.Throws<Exception>(() => key.OpenInvoice(DeviceHome.Request(FPLX.ESC, "购方己", "80.00", "10.40", "1"), FPLX.FPLX_ESCFP));
            Assert.StartsWith("暂不支持此票种开票：", ex.Message);
        }
    }
}
