/*
 * Tests the HX tax card end to end against the state files written by DeviceHome. Each test gets a
 * new class instance, and with it a new folder and card. The tests cover issuing, next-number and
 * stock tracking, reading back, printing, voiding, cert password checks, type conversion, and
 * refusing a sales list for an unsupported type.
 */
using System;
using System.Linq;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;

namespace peldavik.windows.dzfp.TaxDevice.Tests
{
    /// <summary>
    /// 航信金税盘：开票、作废、库存、口令校验
    /// </summary>
    public class HXTaxCardTests : IDisposable
    {
        private readonly DeviceHome home = new DeviceHome();
        /// <summary>
        /// Field initializers run in declaration order, so TAXDEVICE_HOME is already set when the
        /// card is built. The ini files, though, are written later in the constructor, before
        /// SetSoftFolder.
        /// </summary>
        private readonly HXTaxCard card = new HXTaxCard();

        public HXTaxCardTests()
        {
            home.WriteHXCard();
            home.Write("soft/HX/HX.ini", "TaxCode=" + DeviceHome.HXNsrsbh, "MachineNumber=0");
            card.SetSoftFolder(home.SoftFolder("HX"));
        }

        public void Dispose()
        {
            home.Dispose();
        }

        [Fact]
        public void IssueVoidAndStock()
        {
            // The card is initialized with the cert password and an empty second value, whereas
            // the UKey passes its skpkl there.
            card.InitSetting(new TaxCardSetting(DeviceHome.CertPassword, string.Empty));
            Assert.True(card.IsInited());

            var fp = card.OpenInvoice(DeviceHome.Request(FPLX.PT, "购方甲", "100.00", "13.00", "2"), FPLX.PT);

            Assert.Equal("3200201130", fp.FPDM);
            Assert.Equal("00001001", fp.FPHM);
            Assert.Equal(FPLX.PT, fp.Fplx);
            Assert.Equal(100.00, fp.JE);
            Assert.Equal("购方甲", fp.GFMC);
            Assert.Equal("499000000001", fp.JQBH);
            var item = Assert.Single(fp.MXXX);
            Assert.Equal(2, item.xmsl);
            Assert.Equal(0.13, item.sl);
            Assert.Equal(100, item.xmje);

            // After one invoice is issued, the next number moves to 1002 and the 50-invoice PT
            // stock drops to 49.
            Assert.Equal("00001002", card.GetCurFpInfo(FPLX.PT).InvNum);
            var stock = card.GetFpStock().Single(v => v.FPDM == "3200201130");
            Assert.Equal(49, stock.RemainNums);
            Assert.Equal("00001002", stock.FPHMStart);
            Assert.Equal("增值税普通发票", stock.FPLX);

            Assert.Equal(fp.JYM, card.GetFpFromDevice(fp.FPDM, fp.FPHM, FPLX.PT).JYM);
            card.PrintInvioce(FPLX.PT, fp.FPDM, fp.FPHM);
            Assert.True(card.WasteInvioce(FPLX.PT, fp.FPDM, fp.FPHM));
            // Voiding the same invoice a second time is expected to return false.
            Assert.False(card.WasteInvioce(FPLX.PT, fp.FPDM, fp.FPHM));
        }

        [Fact]
        public void CertPasswordChecked()
        {
            string msg;
            Assert.Equal(CheckPassword.Sussess, card.CheckCertPwd(DeviceHome.CertPassword, null, out msg));
            Assert.Equal("13201000000", card.GetSwjgdm(null).SwjgDm);

            // A wrong password must return Passwrod_error together with this exact message.
            Assert.Equal(CheckPassword.Passwrod_error, card.CheckCertPwd("00000000", null, out msg));
            Assert.Equal("航信盘证书口令错误", msg);
        }

        /// <summary>
        /// 合同票种经ConvertFplx转为设备票种后读回发票
        /// </summary>
        [Theory]
        [InlineData(FPLX.DZZP)]
        [InlineData(FPLX.DZZY)]
        [InlineData(FPLX.ZY)]
        [InlineData(FPLX.JDC)]
        [InlineData(FPLX.JS)]
        [InlineData(FPLX.ESC)]
        [InlineData(FPLX.CPYPT)]
        public void ReadBackByContractType(FPLX fplx)
        {
            card.InitSetting(new TaxCardSetting(DeviceHome.CertPassword, string.Empty));
            var fp = card.OpenInvoice(DeviceHome.Request(fplx, "购方乙", "10.00", "0.60", "1"), fplx);

            Assert.Equal(fp.FPHM, card.GetFpFromDevice(fp.FPDM, fp.FPHM, fplx).FPHM);
            // Reading back under a different type must return null. For ZY the cross-check uses
            // PT, because ZY itself would match.
            Assert.Null(card.GetFpFromDevice(fp.FPDM, fp.FPHM, fplx == FPLX.ZY ? FPLX.PT : FPLX.ZY));
        }

        [Fact]
        public void SalesListOfOtherTypeRefusedByName()
        {
            card.InitSetting(new TaxCardSetting(DeviceHome.CertPassword, string.Empty));
            // The message ends with the type's display name from GetName, not the enum identifier.
            var ex = Assert.Throws<Exception>(() => card.PrintQD(FPLX.JDC, "132001920010", "00005001"));
            Assert.Equal("暂不支持此票种开票：" + FPLX.JDC.GetName(), ex.Message);
        }
    }
}
