/*
 * Code-behind for the password confirmation window, handling only two things: closing it from a
 * button and dragging it by its grid.
 */
using System.Windows;
using System.Windows.Input;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// PasswordConfirmView.xaml 的交互逻辑
    /// </summary>
    public partial class PasswordConfirmView : WindowBase
    {
        public PasswordConfirmView()
        {
            InitializeComponent();

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so the state is checked before calling it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                base.DragMove();
            }
        }
    }
}
