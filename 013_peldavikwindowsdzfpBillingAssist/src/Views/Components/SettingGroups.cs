using System.Windows.Controls;

namespace peldavik.windows.dzfp.BillingAssistant.Views.Components
{
    /// <summary>
    /// 设置卡片中的分组：发票设置
    /// </summary>
    public class InvoiceGroup : UserControl
    {
    }

    /// <summary>
    /// 设置卡片中的分组：税控盘设置
    /// </summary>
    public class SkpszGroup : UserControl
    {
    }

    /// <summary>
    /// 设置卡片中的分组：税务服务器设置
    /// </summary>
    public class BWServiceGroup : UserControl
    {
    }

    /// <summary>
    /// 设置卡片中的分组：打印设置
    /// </summary>
    public class PrintGroup : UserControl
    {
    }

    /// <summary>
    /// 设置卡片中的分组：开票点
    /// </summary>
    public class TaxStation : UserControl
    {
    }
}
