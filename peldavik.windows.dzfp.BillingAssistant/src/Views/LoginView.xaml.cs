/*
 * Handles the login window's UI events in code-behind: dragging the window, selecting all password
 * text and closing the window. Switching the saved account is passed to the LoginViewModel set as
 * DataContext; if DataContext is not that type, the null-conditional call does nothing.
 */
#region Base

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using peldavik.windows.dzfp.Contract.Models;


#endregion Base

namespace peldavik.windows.dzfp.BillingAssistant.Views {
    /// <summary>
    /// LoginView.xaml 的交互逻辑
    /// </summary>
    public partial class LoginView : WindowBase {

        private bool bLogin = false;
        private UserInfo userInfoInConfig;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        List<AccountInfo> UserCounts;
        public LoginView() {
            InitializeComponent();
        }
        public void WinMove_LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left mouse button is held down, so the state is
            // checked before calling it.
            if (e.LeftButton == MouseButtonState.Pressed) {
                base.DragMove();
            }
        }

        private void passwordBox1_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all the text on focus lets newly typed input replace the old password
            // instead of being added to it.
            passwordBox1.SelectAll();
        }

        private void passwordBox1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            passwordBox1.SelectAll();
        }

        private void passwordBox1_GotFocus_1(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// 选择已保存的账号后填入其密码
        /// </summary>
        private void AccountCombox_SelectedChangeEvent(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as ViewModel.LoginViewModel)?.ChangeUserCommand.Execute(sender);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes the login window directly from the view, without going through the view
            // model.
            this.Close();
        }
    }
}
