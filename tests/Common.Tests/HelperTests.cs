using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Text;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;

namespace peldavik.windows.dzfp.Common.Tests
{
    public class HelperTests
    {
        [Fact]
        public void SavedPasswordDecryptsAndLegacyHashStaysAsIs()
        {
            // The round trip must hold for non-ASCII text too.
            var encrypted = TextUtil.EncryptText("密码Pwd123");
            Assert.NotEqual("密码Pwd123", encrypted);
            Assert.Equal("密码Pwd123", TextUtil.TryDecrypt(encrypted));

            // 旧版本保存的是sha1后的密码，登录时据此判断为已hash
            var legacy = "0b9c2625dc21ef05f6ad4ddf47c5f203837aa32c";
            // The stored legacy value must come back unchanged instead of throwing.
            Assert.Equal(legacy, TextUtil.TryDecrypt(legacy));
        }

        [Fact]
        public void BatchResultFileIsReadFromLastOrFirstResponse()
        {
            // The first response holds the invoice data. The last holds only the batch-exit code
            // and message.
            var doc = XDocument.Parse(
                "<business>" +
                "<RESPONSE_COMMON_FPKJ><FPQQLSH>A1</FPQQLSH><FP_HM>00000001</FP_HM><RETURNCODE>0000</RETURNCODE><RETURNMSG>成功</RETURNMSG></RESPONSE_COMMON_FPKJ>" +
                "<RESPONSE_COMMON_FPKJ><RETURNCODE>9999</RETURNCODE><RETURNMSG>退出批量开具</RETURNMSG></RESPONSE_COMMON_FPKJ>" +
                "</business>");

            // GetValueOfAutoEinvoiceXml reads the last response. GetValueOfAutoFirstXml reads the
            // first.
            Assert.Equal("退出批量开具", XmlHelper.GetValueOfAutoEinvoiceXml(doc, "RETURNMSG"));
            Assert.Equal("00000001", XmlHelper.GetValueOfAutoFirstXml(doc, "FP_HM"));
            Assert.Equal("A1", XmlHelper.GetValueOfAutoFirstXml(doc, "FPQQLSH"));
            // A tag missing from the last response gives null.
            Assert.Null(XmlHelper.GetValueOfAutoEinvoiceXml(doc, "EWM"));
        }

        [Fact]
        public void RedLetterFormSerializesToTheShapeTheUploadReads()
        {
            // One empty bill is enough for DATA to serialize as an element under FPXT/OUTPUT.
            var fpxt = new FPXT { OUTPUT = new OutPut { CODE = "00", MESS = "成功", DATA = new List<RedInvReqBill> { new RedInvReqBill() } } };

            var xml = XmlSerializerHelper.SerializeToXml(fpxt);
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.NotNull(doc.SelectSingleNode("FPXT/OUTPUT/DATA"));

            var back = XmlSerializerHelper.DeserializeToObject<FPXT>(xml);
            Assert.Equal("00", back.OUTPUT.CODE);
            Assert.Single(back.OUTPUT.DATA);
            // Empty input gives null rather than an exception.
            Assert.Null(XmlSerializerHelper.DeserializeToObject<FPXT>(""));
        }

        [Fact]
        public void SignCarriesTimestampAndDigestOfData()
        {
            // The shape is "<milliseconds since the Unix epoch>.<digest>".
            var sign = SignUtils.Sign("body");
            var parts = sign.Split('.');
            var ts = long.Parse(parts[0]);
            var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            // The timestamp may lag by up to a minute, but it can never be later than now, which
            // is taken after signing.
            Assert.InRange(ts, now - 60000, now);
            using (var md5 = MD5.Create())
            {
                // The digest is MD5 of the timestamp text followed by the data, as UTF-8, in
                // lowercase hex without dashes.
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "body"))).Replace("-", "").ToLower(), parts[1]);
            }
        }

        [Fact]
        public void NoticesBeforeTheUiHooksInDoNotThrowAndReachHandlersAfter()
        {
            // These calls come before any UI handler is attached and must not throw.
            NoticeEventClass.RefreshInvoice();
            NoticeEventClass.ShowPopMsg("消息", "提示");

            var refreshed = 0;
            Action handler = () => refreshed++;
            NoticeEventClass.RefreshInvoice += handler;
            try
            {
                NoticeEventClass.RefreshInvoice.Invoke();
                // One call fires the handler exactly once, because it was added once.
                Assert.Equal(1, refreshed);
            }
            finally
            {
                // The delegate is static, so it is removed in finally to keep it from firing in
                // other tests.
                NoticeEventClass.RefreshInvoice -= handler;
            }
        }

        [Fact]
        public void PrinterIsChosenByInvoiceTypeAndSalesList()
        {
            var config = AppConfigHelper.GetInstance();
            // Setting is shared by every test, so the old one is put back in finally.
            var old = config.Setting;
            config.Setting = new InvoiceSetting();
            config.Setting.PrintSetting.PrinterName = "普票";
            config.Setting.PrintSetting.PrinterNameZP = "专票";
            config.Setting.PrintSetting.PrinterNameZPQD = "专票清单";
            config.Setting.PrintSetting.PrinterNamePTQD = "普票清单";
            config.Setting.PrintSetting.PrinterNameJDC = "机动车";
            try
            {
                // The sales-list flag picks the list printer. For PaperMotor it is false here, so
                // the motor printer is chosen.
                Assert.Equal("专票", PrintHelper.GetPrintName(FPLX.PaperSpecial, false));
                Assert.Equal("专票清单", PrintHelper.GetPrintName(FPLX.PaperSpecial, true));
                Assert.Equal("普票清单", PrintHelper.GetPrintName(FPLX.PaperComon, true));
                Assert.Equal("机动车", PrintHelper.GetPrintName(FPLX.PaperMotor, false));
                Assert.Equal("普票", PrintHelper.GetPrintName(FPLX.PaperComon, false));
            }
            finally
            {
                config.Setting = old;
            }
        }
    }
}
