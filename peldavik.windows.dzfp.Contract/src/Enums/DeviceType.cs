/*
 * Lists the kinds of tax device; each alias at the end shares the numeric value of HXTaxcard,
 * BWTaxcard or Ukey, so it compares equal to that member.
 */
namespace peldavik.windows.dzfp.Contract.Enums
{
    public enum DeviceType
    {
        HXTaxcard,
        BWTaxcard,
        Ukey,
        HXKey,
        BWKey,
        Unknown,

        // 业务代码使用的别名
        HX = HXTaxcard,
        Huaxing = HXTaxcard,
        BW = BWTaxcard,
        Baiwang = BWTaxcard,
        UKEY = Ukey,
        Baiwang_Usb = Ukey
    }
}
