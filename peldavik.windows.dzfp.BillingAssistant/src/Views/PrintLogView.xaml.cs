/*
 * Code-behind for the print log page; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// PrintLogView.xaml 的交互逻辑（打印日志，PrintLogViewModel）
    /// </summary>
    public partial class PrintLogView : UserControl
    {
        public PrintLogView()
        {
            InitializeComponent();
        }
    }
}
