/*
 * A user control that shows a ContentControl inside its root element and, once loaded, passes
 * itself and its Name to DialogHost.AddHost.
 */
using System.Windows;
using System.Windows.Controls;

namespace peldavik.windows.dzfp.Asset.Controls
{
    /// <summary>
    /// ShowWindowDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ShowWindowDialog : UserControl
    {
        /// <summary>
        /// Stores the hosted ContentControl; every value change runs the callback, which forwards
        /// to ProChange.
        /// </summary>
        public static readonly DependencyProperty ContentProperty =
    DependencyProperty.Register("MyProperty", typeof(ContentControl), typeof(ShowWindowDialog), new PropertyMetadata(null, (sender, args) =>
    {
        ProChange(sender, args);
    }));
        public ContentControl Content
        {
            get
            {
                return (ContentControl)GetValue(ContentProperty);
            }
            set
            {
                SetValue(ContentProperty, value);
                // Besides storing the value, the setter places it into root so it appears inside
                // this control's layout.
                root.Content = value;
            }
        }

        static void ProChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }
        #region 构造函数
        public ShowWindowDialog()
        {
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// 用户控件创建完成后，托管对话框
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded, by which time the Name given in markup has been assigned and can be
            // passed along.
            DialogHost.AddHost(this, this.Name);
        }

    }
}
