/*
 * Loads the current device's saved passwords into the global configuration, then opens the
 * password confirmation dialog and blocks until it closes.
 */
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.BillingAssistant.Views;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    /// <summary>
    /// 启动后打开第一个窗口：确认税控设备口令，确认后进入登录
    /// </summary>
    public static class InitWindowHelper
    {
        public static void InitWindow(object arg)
        {
            // 读取本设备保存的口令，口令确认和登录都在此基础上修改保存
            AppConfigHelper.GetInstance().TaxcardPwd = GetSettingFromFileHelper.GetTaxPWDSetting();
            // 必须以对话框打开，确认口令时以 DialogResult 关闭
            new PasswordConfirmView().ShowDialog();
        }
    }
}
