/*
 * BW invoicing software versions; Setting.ini Version text is parsed into these names without
 * regard to case.
 */
namespace peldavik.windows.dzfp.Common
{
    /// <summary>
    /// 百望开票软件版本
    /// </summary>
    public enum BWVersion
    {
        BW,
        BWCE,
        BWHX,
        SD,
        RealV51604,
        V51610,
        V51801,
        V52032,
        V61604
    }
}
