/*
 * Shows the published version and the stored version log in a dialog bound to its own properties.
 * Close only dismisses it. Confirm first saves the log config and then dismisses it; the
 * constructor has already cleared that config's FirstLogin flag.
 */
using System.Windows.Controls;
using peldavik.windows.dzfp.Asset;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Model;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// AboutDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AboutDialog : UserControl
    {

        public string ToolTipMsg { get; set; } = "更新日志";


        /// <summary>
        /// CanClose
        /// </summary>
        public System.Windows.Visibility CanClose { get; set; }


        /// <summary>
        /// 版本日志内容
        /// </summary>
        public VerionLogConfig VersionConig { get; set; }


        /// <summary>
        /// 当前版本
        /// </summary>
        public string Version { get; set; }


        /// <summary>
        /// 关闭按钮
        /// </summary>
        public CommandBase CloseCommand { get; set; }


        /// <summary>
        /// 不在显示更新提示
        /// </summary>
        public CommandBase ConfirmCommand { get; set; }


        public AboutDialog()
        {
            InitializeComponent();

            Version = ProgramHelper.GetPublishedVersion().ToString();
            // The config is loaded here and changed only in memory; nothing is written back unless
            // ConfirmCommand runs.
            VersionConig = VersionLogHelper.GetVerisonLog();

            CloseCommand = new CommandBase();
            CloseCommand.DoExecute = CloseDialog;
            CloseCommand.DoCanExecute = o => { return true; };

            ConfirmCommand = new CommandBase();
            ConfirmCommand.DoExecute = ConfirmDialog;
            ConfirmCommand.DoCanExecute = o => { return true; };

            // The control is its own DataContext so the XAML bindings read these plain properties.
            // It is set after they are filled because they raise no change notifications, so later
            // assignments would not reach the view.
            this.DataContext = this;
            // Clearing FirstLogin persists only if ConfirmDialog saves the config; closing through
            // CloseCommand leaves the stored flag as it was.
            VersionConig.FirstLogin = false;

        }


        private void CloseDialog(object o)
        {
            DialogHost.Close(this);
        }

        private void ConfirmDialog(object o)
        {
            // Saving comes before closing so the cleared FirstLogin flag is stored by the time the
            // dialog goes away.
            VersionLogHelper.SaveVerisonLog(VersionConig);
            DialogHost.Close(this);
        }
    }
}
