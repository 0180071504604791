/*
 * Backs a password dialog for the tax device. It starts from the saved password and checks the
 * entered one against the device through CheckSkpkl. On success it stores the password in the app
 * config, saves it to the device's config file, closes the dialog and opens the login view
 * modally. On failure it only sets ErrorMsg for the view to show.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.TaxDevice;
using System.Windows.Input;
using peldavik.windows.dzfp.BillingAssistant.Views;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    public class PasswordConfirmViewModel : ViewModelBase
    {
        private string _Password { get; set; }
        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                _Password = value;
                RaisePropertyChanged(() => Password);
            }
        }

        private string _ErrorMsg { get; set; }
        public string ErrorMsg
        {
            get
            {
                return _ErrorMsg;
            }
            set
            {
                _ErrorMsg = value;
                RaisePropertyChanged(() => ErrorMsg);
            }
        }

        public PasswordConfirmViewModel()
        {
            // Prefills the field from the stored setting, so a saved password can be confirmed
            // without retyping.
            Password = GetSettingFromFileHelper.GetTaxPWDSetting().TaxPWD;
        }

        public ICommand ConfirmCommand
        {
            get
            {
                return new RelayCommand<object>((obj) =>
                {
                    // The command parameter is expected to be the dialog window itself, and it is
                    // used only after a successful check.
                    System.Windows.Window window = obj as System.Windows.Window;

                    if (string.IsNullOrEmpty(Password))
                    {
                        ErrorMsg = "密码不能为空";
                        return;
                    }
                    if (CheckSkpkl(Password))
                    {
                        AppConfigHelper.GetInstance().TaxcardPwd.TaxPWD = Password;
                        // The in-memory setting is updated first, so the saved config file and the
                        // running app hold the same password.
                        ConfigFileHelper.SaveConfig<TaxcardPWDSetting>(peldavik.windows.dzfp.TaxDevice.AbstractTaxDevice.GetTaxDevice().TaxCardSettingId, AppConfigHelper.CardPasswordSetting, AppConfigHelper.GetInstance().TaxcardPwd);
                        LoginView MainWindow = new LoginView();
                        // Setting DialogResult closes this dialog before LoginView is shown, and
                        // LoginView's ShowDialog then blocks inside this command until the login
                        // view closes.
                        window.DialogResult = true;
                        MainWindow.ShowDialog();
                    }
                });
            }
        }

        /// <summary>
        /// 密码验证
        /// </summary>
        public bool CheckSkpkl(string skpkl)
        {
            #region 密码验证
            string strerr;
            // strerr carries the device's own message, which is used only for a wrong password.
            CheckPassword result = ServiceDataContext.TaxDevice.CheckSKPKL(skpkl, out strerr);
            switch (result)
            {
                case CheckPassword.PWD_ERR:
                    // When the device gives no message, the earlier ErrorMsg stays as it was.
                    if (!String.IsNullOrEmpty(strerr))
                    {
                        ErrorMsg = strerr;
                    }
                    return false;
                case CheckPassword.LOGIN_ERR:
                    ErrorMsg = "请重新插拔税控设备";
                    return false;
                // Success leaves ErrorMsg untouched, so a message from an earlier failed attempt
                // is not cleared.
                case CheckPassword.SUCCESS:
                    return true;
                case CheckPassword.EMPTY_PWD:
                    ErrorMsg = "密码不能为空";
                    return false;
                default:
                    ErrorMsg = "未知错误";
                    return false;
            }
            #endregion
        }
    }
}
