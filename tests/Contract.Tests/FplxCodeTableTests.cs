/*
 * Checks the static code tables on Fplx and FPLX. Request codes map to display names, to BW type
 * strings and to HX InvoiceType values, and FPLX members return their description through GetName.
 * Each theory row traces one code through one lookup, and the rows include codes with no entry,
 * which fall back to "未知", an empty string or InvoiceType.Unknown.
 */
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
        /// <summary>
        /// The rows cover a two-character code, the three-character red-letter form code "401" and
        /// a null code.
        /// </summary>
        [Theory]
        [InlineData("12", "增值税普通发票(卷式)")]
        [InlineData("401", "红字信息表")]
        [InlineData(null, "未知")]
        public void GetNameOfFplx_names_each_request_code(string fplx, string name)
        {
            // A null code returns the "未知" name rather than throwing.
            Assert.Equal(name, Fplx.GetNameOfFplx(fplx));
        }

        [Theory]
        [InlineData("8", "026")]
        [InlineData("10", "007")]
        [InlineData("4", "004")]
        [InlineData("5", "005")]
        [InlineData("15", "")]
        public void ConvertToBWInoviceType_maps_request_code_to_BW_type(string fplx, string bwType)
        {
            // Code "15" has no BW type and yields an empty string, while the HX table below does
            // map it, so the two tables do not cover the same codes.
            Assert.Equal(bwType, Fplx.ConvertToBWInoviceType(fplx));
        }

        [Theory]
        [InlineData("8", InvoiceType.ElecticInovice)]
        [InlineData("10", InvoiceType.InvoiceNormal)]
        [InlineData("4", InvoiceType.InvoiceSpecial)]
        [InlineData("5", InvoiceType.InvoiceMotored)]
        [InlineData("15", InvoiceType.InvoiceOfESC)]
        [InlineData("2", InvoiceType.Unknown)]
        public void ConvertToHXoffilneType_maps_request_code_to_HX_type(string fplx, InvoiceType hxType)
        {
            // Code "2" is not in the HX table and comes back as InvoiceType.Unknown instead of
            // throwing.
            Assert.Equal(hxType, Fplx.ConvertToHXoffilneType(fplx));
        }

        /// <summary>
        /// 设备代码用自己的名称（别名）取类型；有别名时 GetName 仍给出原名称的描述
        /// </summary>
        [Fact]
        public void GetName_gives_the_description_also_for_device_aliases()
        {
            Assert.Equal("增值税普通发票", FPLX.PTZP.GetName());
        }
    }
}
