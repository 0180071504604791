/*
 * Shows an available update from an UpdateResponseInfo: the new version, its content text and the
 * current published version, all bound through DataContext to the control's own properties.
 * Confirm passes the update url, cut at its last slash, to Process.Start when it is an absolute
 * http or https address, and then exits the process. Close and Cancel only dismiss the dialog. The
 * version log is never saved here, so the FirstLogin and LogContent changes stay in memory.
 */
using System.Windows;
using System.Windows.Controls;
using peldavik.windows.dzfp.Asset;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Model;
using peldavik.windows.dzfp.Contract.Models;


namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// UpdateDialog.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateDialog : UserControl
    {

        /// <summary>
        /// 是否可以关闭弹窗
        /// </summary>
        public Visibility CanClose { get; set; } = Visibility.Collapsed;


        /// <summary>
        /// 版本日志内容
        /// </summary>
        public VerionLogConfig VersionConig { get; set; }


        /// <summary>
        /// 即将更新的版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 当前版本
        /// </summary>
        public string PreviousVersion { get; set; }


        /// <summary>
        /// 用于更新的url
        /// </summary>
        public string UpdateUrl { get; set; }

        /// <summary>
        /// 服务器返回的更新信息
        /// </summary>
        public UpdateResponseInfo ResponseInfo { get; set; }


        public CommandBase CloseCommand { get; set; }

        public CommandBase ConfirmCommand { get; set; }

        public CommandBase CancelCommand { get; set; }

        public string ToolTipMsg { get; set; } = "升级提示" ;

        /// <summary>
        /// updateinfo.datas and its url must be non-null, or the constructor throws.
        /// </summary>
        public UpdateDialog(UpdateResponseInfo updateinfo)
        {
            InitializeComponent();
            ResponseInfo = updateinfo;

            PreviousVersion = ProgramHelper.GetPublishedVersion().ToString();
            VersionConig = VersionLogHelper.GetVerisonLog();

            CloseCommand = new CommandBase();
            CloseCommand.DoExecute = CloseDialog;
            CloseCommand.DoCanExecute = o => { return true; };

            ConfirmCommand = new CommandBase();
            ConfirmCommand.DoExecute = ConfirmDialog;
            ConfirmCommand.DoCanExecute = o => { return true; };

            CancelCommand = new CommandBase();
            CancelCommand.DoExecute = CnancelDialog;
            CancelCommand.DoCanExecute = o => { return true; };

            this.DataContext = this;
            VersionConig.FirstLogin = false;
            Version = updateinfo.datas.softwareVersion;
            VersionConig.LogContent = updateinfo.datas.content;
            // Keeps the url up to, but not including, its last '/': a url ending in
            // "/pkg/setup.exe" becomes one ending in "/pkg". A url with no '/' gives LastIndexOf
            // -1, and Substring then throws.
            UpdateUrl =  updateinfo.datas.url.Substring(0, ResponseInfo.datas.url.LastIndexOf("/"));
         
        }


        private void CloseDialog(object o)
        {
            DialogHost.Close(this);
        }

        private void ConfirmDialog(object o)
        {
            // Recomputes the same cut url instead of reading UpdateUrl, so it follows ResponseInfo
            // as it is when the command runs.
            var target = ResponseInfo.datas.url.Substring(0, ResponseInfo.datas.url.LastIndexOf("/"));
            System.Uri uri;
            // Only absolute http or https addresses are started. Any other value skips the launch,
            // but the process still exits below.
            if (System.Uri.TryCreate(target, System.UriKind.Absolute, out uri)
                && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
            // Exit(0) ends the whole application right after the launch, whether or not one
            // happened.
            System.Environment.Exit(0);
        }


        private void CnancelDialog(object o)
        {
            DialogHost.Close(this);
        }

        private void WinMove_LeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
    }
}
