using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using Xunit;
using InvoiceType = YYTC.InvoiceType;

namespace Contract.Tests
{
    /// <summary>
    /// 发票类型代码表：请求中的 Fplx 代码、设备的类型、显示名称
    /// </summary>
    public class FplxCodeTableTests
    {
        [Theory]
        [InlineData("1", "增值税电子普通发票")]
        [InlineData("4", "增值税专用发票")]
        [InlineData("5", "机动车销售统一发票")]
        [InlineData("12", "增值税普通发票(卷式)")]
        [InlineData("15", "二手车销售统一发票")]
        [InlineData("401", "红字信息表")]
        [InlineData("16", "未知")]
        [InlineData(null, "未知")]
        public void GetNameOfFplx_names_each_request_code(string fplx, string name)
        {
            Assert.Equal(name, Fplx.GetNameOfFplx(fplx));
        }

        [Theory]
        [InlineData("1", "026")]
        [InlineData("8", "026")]
        [InlineData("3", "007")]
        [InlineData("10", "007")]
        [InlineData("4", "004")]
        [InlineData("11", "004")]
        [InlineData("5", "005")]
        [InlineData("2", "")]
        [InlineData("15", "")]
        public void ConvertToBWInoviceType_maps_request_code_to_BW_type(string fplx, string bwType)
        {
            Assert.Equal(bwType, Fplx.ConvertToBWInoviceType(fplx));
        }

        [Theory]
        [InlineData("1", InvoiceType.ElecticInovice)]
        [InlineData("8", InvoiceType.ElecticInovice)]
        [InlineData("3", InvoiceType.InvoiceNormal)]
        [InlineData("10", InvoiceType.InvoiceNormal)]
        [InlineData("4", InvoiceType.InvoiceSpecial)]
        [InlineData("11", InvoiceType.InvoiceSpecial)]
        [InlineData("5", InvoiceType.InvoiceMotored)]
        [InlineData("15", InvoiceType.InvoiceOfESC)]
        [InlineData("2", InvoiceType.Unknown)]
        [InlineData("12", InvoiceType.Unknown)]
        public void ConvertToHXoffilneType_maps_request_code_to_HX_type(string fplx, InvoiceType hxType)
        {
            Assert.Equal(hxType, Fplx.ConvertToHXoffilneType(fplx));
        }

        /// <summary>
        /// 设备代码用自己的名称（别名）取类型；有别名时 GetName 仍给出原名称的描述
        /// </summary>
        [Theory]
        [InlineData(FPLX.PTZP, "增值税普通发票")]
        [InlineData(FPLX.FP_ZZS_ZY, "增值税专用发票")]
        [InlineData(FPLX.CPYDZZP, "成品油电子普通发票")]
        [InlineData(FPLX.ESCXSFP, "二手车销售统一发票")]
        [InlineData(FPLX.Red_Info, "红字信息表")]
        public void GetName_gives_the_description_also_for_device_aliases(FPLX fplx, string name)
        {
            Assert.Equal(name, fplx.GetName());
        }

        [Theory]
        [InlineData(FPLX.DZZP, "026", InvoiceType.ElecticInovice)]
        [InlineData(FPLX.PT_QDXX, "007", InvoiceType.InvoiceNormal)]
        [InlineData(FPLX.CPYZY, "004", InvoiceType.InvoiceSpecial)]
        [InlineData(FPLX.FP_JDC, "005", InvoiceType.InvoiceMotored)]
        [InlineData(FPLX.FPLX_ESCFP, "", InvoiceType.InvoiceOfESC)]
        public void Device_alias_converts_back_through_the_code_tables(FPLX fplx, string bwType, InvoiceType hxType)
        {
            var code = ((int)fplx).ToString();
            Assert.Equal(bwType, Fplx.ConvertToBWInoviceType(code));
            Assert.Equal(hxType, Fplx.ConvertToHXoffilneType(code));
        }
    }
}
