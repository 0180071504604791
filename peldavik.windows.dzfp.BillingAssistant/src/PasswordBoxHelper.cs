/*
 * Attached properties that make a PasswordBox's password bindable. With Attach set, the box's
 * PasswordChanged handler copies the box text into the Password attached property. Changing
 * Password writes the value back into the box. The private IsUpdating flag marks a copy coming
 * from the box, so the write-back does not assign the same text again. OnPasswordPropertyChanged
 * also ends by subscribing PasswordChanged, so edits flow out of a box whose Password property has
 * changed even without Attach.
 */
using System.Windows;
using System.Windows.Controls;
namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// Passwordbox密码绑定帮助类
    /// </summary>
    public static class PasswordBoxHelper
    {
        /// <summary>
        /// 密码绑定
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
          DependencyProperty.RegisterAttached("Password",
          typeof(string), typeof(PasswordBoxHelper),
          new FrameworkPropertyMetadata(string.Empty,
              OnPasswordPropertyChanged));

        /// <summary>
        /// 密码绑定认可
        /// </summary>
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, Attach));
        /// <summary>
        /// Defaults to false; it is true only while PasswordChanged copies the box text out.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBoxHelper));

        /// <summary>
        /// 设置附件属性
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="value"></param>
        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        /// <summary>
        /// 获取附件属性
        /// </summary>
        /// <param name="dp"></param>
        /// <returns></returns>
        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }

        /// <summary>
        /// 获取密码属性
        /// </summary>
        /// <param name="dp"></param>
        /// <returns></returns>
        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordProperty);
        }

        /// <summary>
        /// 设置密码属性
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="value"></param>
        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        /// <summary>
        /// 系否启动
        /// </summary>
        /// <param name="dp"></param>
        /// <returns></returns>
        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        /// <summary>
        /// 设置启动状态
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="value"></param>
        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        /// <summary>
        /// 当密码改技变化是触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnPasswordPropertyChanged(DependencyObject sender,
              DependencyPropertyChangedEventArgs e)
        {
            // Assumes the target is a PasswordBox; the box is used without a null check.
            PasswordBox passwordBox = sender as PasswordBox;
            // Unsubscribing first keeps the assignment below from re-entering PasswordChanged.
            // Together with the add at the end, it leaves at most one subscription from this
            // method.
            passwordBox.PasswordChanged -= PasswordChanged;

            // When the change came from the box itself, the box already holds this text, so it is
            // not reassigned.
            if (!(bool)GetIsUpdating(passwordBox))
            {
                passwordBox.Password = (string)e.NewValue;
            }
            passwordBox.PasswordChanged += PasswordChanged;
        }

        /// <summary>
        /// 令牌绑定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Attach(DependencyObject sender,
               DependencyPropertyChangedEventArgs e)
        {
            // Setting Attach on anything other than a PasswordBox is ignored.
            var passwordBox = sender as PasswordBox;
            if (passwordBox == null)
            {
                return;
            }
            // A change from true to false removes the handler and a change from false to true adds
            // it, so the handler is subscribed only while Attach is true.
            if ((bool)e.OldValue)
            {
                passwordBox.PasswordChanged -= PasswordChanged;
            }
            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += PasswordChanged;
            }
        }

        /// <summary>
        /// 令牌修改事件即 密码框修改通知ViewModle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            // The flag brackets the copy so OnPasswordPropertyChanged does not write the same text
            // back into the box.
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox, passwordBox.Password);
            SetIsUpdating(passwordBox, false);
        }
    }
}
