/*
 * Code-behind whose two button handlers set DialogResult. Setting it closes the modal window and
 * becomes the value ShowDialog returns to DialogHelper.
 */
using System.Windows;

namespace peldavik.windows.dzfp.Asset.Controls
{
    /// <summary>
    /// DialogWindow.xaml 的交互逻辑，DataContext 为 DialogViewModel
    /// </summary>
    public partial class DialogWindow : Window
    {
        public DialogWindow()
        {
            InitializeComponent();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can only be set while the window is shown through ShowDialog; otherwise
            // WPF throws InvalidOperationException.
            DialogResult = true;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
