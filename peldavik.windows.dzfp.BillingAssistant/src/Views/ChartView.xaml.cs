/*
 * Code-behind for the home page view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// ChartView.xaml 的交互逻辑（首页统计，ChartViewModel）
    /// </summary>
    public partial class ChartView : UserControl
    {
        public ChartView()
        {
            InitializeComponent();
        }
    }
}
