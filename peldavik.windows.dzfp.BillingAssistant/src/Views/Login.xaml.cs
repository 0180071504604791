/*
 * Shows the login window, which restores saved accounts and credentials from JSON config, keeps a
 * per-user autostart registry entry in line with settings, checks for updates once rendered, and
 * runs the login on a BackgroundWorker. A login request flows from the Enter key, login_Click or a
 * restart argument into OnLoginCommand, which loads the net-address map and calls BeginLoginWork.
 * BeginLoginWork passes the inputs to LoginWorker_DoWork. That method validates the inputs, saves
 * userinfo.json, hashes and RSA-encrypts the password, and queues four login variants. When a
 * login succeeds it stores the token, may switch company, and raises the logon event handled by
 * onLogon. The steps share state through bLogin, isHashedPassword and the AppConfigHelper
 * singleton (NetAddr, Token, Corpinfo). NetAddr must be loaded by OnLoginCommand before any
 * request URL is built.
 */
using Hxzt;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using peldavik.windows.dzfp.Asset;
using peldavik.windows.dzfp.Asset.Controls;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Logs;
using peldavik.windows.dzfp.Common.Text;
using peldavik.windows.dzfp.Contract.Event;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Net.Rest;
using com.peldavik.fp.BreakLib.Client;
using peldavik.windows.dzfp.BillingAssistant.Exceptions;
using Newtonsoft.Json;
using System.Deployment.Application;
using System.ComponentModel;



namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// Login.xaml 的交互逻辑
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// Backing property for UserName, defaulting to an empty string; with DataContext set to
        /// the window, XAML can bind the user name box to it.
        /// </summary>
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(Login), new PropertyMetadata(""));
        public static readonly DependencyProperty PasswordValProperty = DependencyProperty.Register("PasswordVal", typeof(string), typeof(Login), new PropertyMetadata(""));
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Becomes true only inside the success callback of LoginWorker_DoWork; after that
        /// OnLoginCommand returns early, so later Enter presses or clicks start no second login.
        /// </summary>
        private bool bLogin = false;
        private UserInfo userInfoInConfig = null;

        /// <summary>
        /// Saved accounts shown by AccountCombox; SaveUserAccount appends to this list and writes
        /// the whole list back to AccountInfo.json.
        /// </summary>
        private List<AccountInfo> UserCounts = null;

        /// <summary>
        /// Filled by PrivateApi.RequestUpdate in Login_ContentRendered and then handed to
        /// UpdateDialog when an update is available.
        /// </summary>
        private UpdateResponseInfo updateResponse = new UpdateResponseInfo();

        /// <summary>
        /// True when the password shown came from config and TryDecrypt returned it unchanged;
        /// LoginWorker_DoWork then sends it as is instead of hashing it again. Any edit in the
        /// password box resets it to false.
        /// </summary>
        public bool isHashedPassword = false;

        /// <summary>
        /// The only worker for login; BackgroundWorker.RunWorkerAsync throws while a run is still
        /// busy, and OnLoginCommand catches and logs that.
        /// </summary>
        private readonly BackgroundWorker loginWorker = new BackgroundWorker();

        /// <summary>
        /// These three flags are recomputed on every OnLoginCommand call and only pick which
        /// net-config file is loaded.
        /// </summary>
        private static bool isyyuap = false;

        private static bool isdiwork = false;

        private static bool isNewyy = false;

        public Login()
        {
            // Config must be initialised before the ReadConfig calls below.
            ConfigFileHelper.InitConfig();
            LogonEvent loginEvent = EventMgr.GetInstance().loginEvent;
            // The handler is subscribed before any login can run, so the DoLogon call at the end
            // of a successful login reaches onLogon.
            loginEvent.OnLogonEvent += onLogon;
            InitializeComponent();
            this.DataContext = this;
            UserCounts = ConfigFileHelper.ReadConfig<List<AccountInfo>>("AccountInfo.json");
            // ReadConfig can return null, for example when the file is missing; an empty list
            // keeps AccountCombox and SaveUserAccount working.
            if(UserCounts == null)
            {
                UserCounts = new List<AccountInfo>();
            }
            AccountCombox.Source = UserCounts;
     
            var userinfo = ConfigFileHelper.ReadConfig<UserInfo>("userinfo.json");
            // Remember-username starts checked on every launch, whatever userinfo.json holds.
            this.Rememberusername.IsChecked = true;
            if (userinfo != null)
            {
                this.userInfoInConfig = userinfo;
                this.UserName = userinfo.Usercode;
                this.RememberPassword.IsChecked = userinfo.RememberPassword;
                if (userinfo.RememberPassword)
                {
                    // If TryDecrypt hands back the stored string unchanged, that value is used as
                    // the password as it stands and is not hashed again.
                    var decrypt = TextUtil.TryDecrypt(userinfo.Password);
                    this.PasswordVal = decrypt;
                    if (decrypt == userinfo.Password)
                    {
                        this.isHashedPassword = true;
                    }
                }

            }
            Version.Text = ProgramHelper.GetPublishedVersion().ToString();
            string clientVersion = ProgramHelper.GetPublishedVersion().ToString();
            SharedContext.Instance.ClientVersion = clientVersion;
            LogContext.Instance.Holder.ClientVersion = clientVersion;
            // Enter runs the same device checks as the login button, in this order: more than one
            // device, then an unknown device type. Unlike login_Click it has no Alt bypass and
            // does not disable the button.
            this.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Return)
                {                
                    if (!CheckDeveiceHelper.CheckDeveiceNumer())
                    {
                        DialogHelper.ShowOK("检测到插入税盘数量大于1个，请拔出税控盘后再次登录", "错误");
                        return;
                    }
                    if (isUnknownDevice())
                    {
                        DialogHelper.ShowOK("无法检测到税控盘，请插入税控盘后再次登录!", "错误");
                        return;
                    }
                    this.OnLoginCommand();
                }
            };
            Settings setting = AppConfigHelper.GetInstance().GetSettings();
            try
            {
                // Deletes a Run value named SyvoLin if it exists; passing false means no exception
                // is thrown when the value is absent.
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)?.DeleteValue("SyvoLin", false);
                // Opened writable so the value can be set or removed; OpenSubKey returns null when
                // the key is missing, hence the null-conditional calls.
                var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                string path = Assembly.GetEntryAssembly().Location;
                // The assembly name is used as the value name for both adding and removing, so
                // both branches touch the same Run entry.
                string valueName = Assembly.GetExecutingAssembly().GetName().Name;
                // When the setting is on, the exe path is written as the autostart value;
                // otherwise the entry is deleted, so turning the setting off also removes
                // autostart.
                if (setting.StartUpOnAppSystemStart && path != null)
                {
                    string value = System.Windows.Forms.Application.ExecutablePath;
                    reg?.SetValue(valueName, value,Microsoft.Win32.RegistryValueKind.ExpandString);
                }
                else
                {
                    reg?.DeleteValue(valueName,false);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message
                      + Environment.NewLine + "StackTrace: " + ex.StackTrace
                      + Environment.NewLine + "InnerException: " + ex.InnerException?.ToString());
            }

            // A second command-line argument is parsed as JSON into ProgramHelper.Args. With
            // Restart set, the window hides and logs in at once, passing the stored encrypted
            // password as pwdDefault. LoginWorker_DoWork decrypts that value only when the
            // password box is empty.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                var param = JsonConvert.DeserializeObject<ProgramHelper.Args>(args[1]);                
                if(param.Restart)
                {
                    this.Hide();
                    OnLoginCommand(userinfo.Password);
                }
            }

            loginWorker.DoWork += LoginWorker_DoWork;
            loginWorker.RunWorkerCompleted += LoginWorker_RunWorkerCompleted;
        }
        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, the UI thread here, so the
        /// controls can be updated directly. The spinner is hidden and the button re-enabled
        /// whether the login succeeded or failed.
        /// </summary>
        private void LoginWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ProgressBusy.Visibility = Visibility.Hidden;
            this.EnableLoginBtn();
            if (e.Error != null)
            {
                // The two login exception types carry a user-facing ExceptionMsg that is shown as
                // is; any other error is logged with its stack trace and its raw Message is shown.
                if(e.Error is LoginInfoValidationException)
                {
                    LoginInfoValidationException ex = (LoginInfoValidationException)e.Error;
                    ErrorMessage.Text = ex.ExceptionMsg;
                }
                else if (e.Error is LoginFailedException)
                {
                    LoginFailedException ex = (LoginFailedException)e.Error;
                    ErrorMessage.Text = ex.ExceptionMsg;
                }
                else
                {
                    logger.Error("Login Message: " + e.Error.Message
                          + Environment.NewLine + "StackTrace: " + e.Error.StackTrace
                          + Environment.NewLine + "InnerException: " + e.Error.InnerException?.ToString());
                    ErrorMessage.Text = e.Error.Message;
                }
                return;
            }

            bool result = (bool)e.Result;
            return;
        }
     

        /// <summary>
        /// Reads userinfo.json, which LoginWorker_DoWork writes, and saves the password only when
        /// RememberPassword is set. Accounts are matched by UserName only, so an account already in
        /// the list keeps its old saved password. The file is rewritten on every call.
        /// </summary>
        public void SaveUserAccount()
        {
            AccountInfo account = new AccountInfo();
            UserInfo userinfo = ConfigFileHelper.ReadConfig<UserInfo>("userinfo.json");
            account.UserName = userinfo.Usercode;
            account.Password = userinfo.RememberPassword ? userinfo.Password : string.Empty;
            bool bExist = UserCounts.Any(x => x.UserName == account.UserName);

            if (!bExist)
            {
                UserCounts.Add(account);
            }

            ConfigFileHelper.SaveConfig("AccountInfo.json", UserCounts);
        }
        /// <summary>
        /// 登录时更新检查或正常登录
        /// </summary>
        private void Login_ContentRendered(object sender, EventArgs e)
        {
            // The update check and auto-login run only when ./Update/Setting.ini exists. Version
            // and UpdateHost are read from its Setting section. Without the file, neither the
            // update check nor auto-login happens.
            Settings setting = AppConfigHelper.GetInstance().GetSettings();
            string path = "./Update/Setting.ini";

            if (File.Exists(path))
            {
                string version = TextUtil.getIniString("Setting", "Version", "", path);
                string downloadhost = TextUtil.getIniString("Setting", "UpdateHost", "", path);
                logger.Info("获取到版本为" + version);
                logger.Info("获取到下载链接为" + downloadhost);
                ProgressBusy.Visibility = Visibility.Visible;
                // Returns whether an update exists and fills updateResponse with the details the
                // dialog needs.
                bool UpdateAvailabel = PrivateApi.RequestUpdate(version, downloadhost, updateResponse);
                if (setting.LoginOnAppStart && !UpdateAvailabel)
                {
                    // Auto-login runs only when LoginOnAppStart is set and no update was found;
                    // login_Click ignores its sender and event arguments, so nulls are fine.
                    login_Click(null, null);
                }
                if(UpdateAvailabel)
                {
                    // 更新提示
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        UpdateDialog dialog = new UpdateDialog(updateResponse);
                        DialogHost.ShowHost(dialog, "Continer");
                    }));
                }
                ProgressBusy.Visibility = Visibility.Hidden;
            }    
        }

        /// <summary>
        /// 登录: UserName, PasswordVal
        /// 状态显示, ErrorMessage, ProgressBusy
        /// </summary>
        private void LoginWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // e.Result is preset to the current bLogin so the completed handler gets a bool even
            // when no login step succeeds.
            if (!(e.Argument is LoginInfoParameters)) return;
            e.Result = this.bLogin;
            LoginInfoParameters parameters = (LoginInfoParameters)e.Argument;

            string userCode = parameters.UserCode;
            string pwd = parameters.Password;
            // Keeps the password as entered, because the fallback steps below send it without the
            // SHA1 step.
            string plainPwd = parameters.Password;
            string PwdDefault = parameters.DefaultPassword;
            bool rememberUserCode = parameters.rememberUserCode;
            bool rememberPassword = parameters.rememberPassword;

            string[] args = Environment.GetCommandLineArgs();
            // Restart path: if the process was relaunched with Restart and the password box is
            // empty, the decrypted stored password is used instead.
            if (args.Length > 1)
            {
                var param = JsonConvert.DeserializeObject<ProgramHelper.Args>(args[1]);
                if (param.Restart && pwd.Length==0)
                {
                    logger.Info("重启未记住密码，使用默认记录密码");
                    pwd = TextUtil.TryDecrypt(PwdDefault);
                    plainPwd = pwd;
                }
            }
            // The validation exceptions come back through e.Error, and their message is shown in
            // ErrorMessage.
            if (String.IsNullOrEmpty(userCode))
            {
                throw new LoginInfoValidationException("提示", "请输入用户名");
            }

            if (String.IsNullOrEmpty(pwd))
            {
                throw new LoginInfoValidationException("提示", "密码不能为空");
            }

            // 如果编辑框输入密码与配置文件中相同, 则不需要再次执行Hash(可以不这么做)
            UserInfo final_userInfo = new UserInfo();
            // userinfo.json is written before the server is contacted, so the remember choices and
            // the encrypted password are saved even when the login fails. Usercode is kept only
            // when remember-username is checked.
            final_userInfo.RememberUserCode = rememberUserCode;
            if (rememberUserCode)
            {
                final_userInfo.Usercode = userCode;
            }

            final_userInfo.RememberPassword = rememberPassword;
            // The password is encrypted at this point, before the SHA1 step below, so config holds
            // the entered or restored text and not the hash.
            final_userInfo.Password = TextUtil.EncryptText(pwd);

            ConfigFileHelper.SaveConfig<UserInfo>("userinfo.json", final_userInfo);

            // For a freshly typed password, pwd becomes the SHA1 digest of its UTF-8 bytes as 40
            // lowercase hex characters, reversed. For example, a hex string ending "…ab12" becomes
            // one starting "21ba…".
            if (!isHashedPassword)
            {
                // 对密码进行SHA1运算, 转为小写十六进制字符串后反转
                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    byte[] byteArray = Encoding.UTF8.GetBytes(pwd);
                    pwd = BitConverter.ToString(sha1.ComputeHash(byteArray)).Replace("-", "").ToLower();
                }
                char[] pwdNew = pwd.ToCharArray();
                Array.Reverse(pwdNew);
                pwd = new String(pwdNew);              
            }


            // The user id and base URL go into the shared and log contexts before any request, so
            // logs from the requests below carry them.
            SharedContext.Instance.UserId = userCode;
            LogContext.Instance.Holder.UserId = userCode;
            SharedContext.Instance.ApiBaseUrl = AppConfigHelper.GetInstance().GetBaseUrl();
            LogContext.Instance.Holder.FapiaoURL = AppConfigHelper.GetInstance().GetBaseUrl();
            // Sets a process-wide callback that accepts a server certificate only when there are
            // no SSL policy errors; it applies to every later HttpWebRequest in the process, not
            // just login.
            ServicePointManager.ServerCertificateValidationCallback = (object validationSender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            // Fetches the server's RSA public key. A Code other than "0000" or no response at all
            // aborts the login; Msg is null when there was no response.
            var response = NetHelper.HttpWebRequestByGet<PubKeyParam>(AppConfigHelper.GetInstance().GetBaseUrl() + "/" + AppConfigHelper.GetInstance().NetAddr["loginPubkey"].Url);
            if (response == null || !response.Code.Equals("0000")) 
            {
                throw new LoginFailedException("登录错误", response?.Msg);
            }
            // Modulus and exponent arrive as hex strings, which MakeKey parses in base 16.
            string module = response.Datas.Modules;
            string exponent = response.Datas.Exponent;
            LoginMsg loginMsg = new LoginMsg();
            loginMsg.Srcapp = "client_app";
            loginMsg.Account = userCode;
            // The same loginMsg object is reused by all four steps; each step sets Usertype, and
            // the last two also replace Password and IsHashed.
            loginMsg.Password = EncryptBeforeLogin(module, exponent, pwd);


            // Admin variant with the hashed password. It throws only when there is no response; a
            // non-success code gives null instead of an exception.
            Func<LoginResult> loginAdminStep = () =>
            {
                loginMsg.Usertype = LoginUserType.Admin;
                var response1 = DoLoginRequest(loginMsg);
                if (response1 == null) throw new LoginFailedException("提示", "登录失败，服务器没有响应");
                if (!response1.Code.Equals("0000"))
                {
                    return null;
                }
                return response1.Datas;
            };

            // Normal-user variant with the hashed password, queued first. It also returns null on
            // a non-success code and throws only on no response.
            Func<LoginResult> loginStep = () =>
            {
                loginMsg.Usertype = LoginUserType.Normal;
                var response2 = DoLoginRequest(loginMsg);
                if (response2 == null) throw new LoginFailedException("提示", "登录失败，服务器没有响应");
                if (!response2.Code.Equals("0000"))
                {
                    return null;
                }
                return response2.Datas;
            };

            // Normal-user fallback with the plain password and IsHashed set to false. Codes 4001
            // and 4002 throw with the server message; any other non-success code falls through and
            // returns Datas.
            Func<LoginResult> tryLoginWithNoEncrypt = () =>
            {
                loginMsg.IsHashed = LoginMsg.IS_HASHED_FALSE;
                loginMsg.Password = EncryptBeforeLogin(module, exponent, plainPwd);
                loginMsg.Usertype = LoginUserType.Normal;
                var response3 = DoLoginRequest(loginMsg);
                if (response3 == null)
                {
                    throw new LoginFailedException("提示", "登录失败");
                }
                if (!response3.Code.Equals("0000"))
                {
                    if (response3.Code.Equals("4001")) { throw new LoginFailedException("提示", response3.Msg); }
                    if (response3.Code.Equals("4002")) { throw new LoginFailedException("提示", response3.Msg); }
                }
                return response3.Datas;
            };
            // Admin fallback with the plain password, queued last; any non-success code throws
            // with the server message.
            Func<LoginResult> tryLoginWithNoEncryptAsAdmin = () =>
            {
                loginMsg.IsHashed = LoginMsg.IS_HASHED_FALSE;
                loginMsg.Password = EncryptBeforeLogin(module, exponent, plainPwd);
                loginMsg.Usertype = LoginUserType.Admin;
                var response4 = DoLoginRequest(loginMsg);
                if (response4 == null)
                {
                    throw new LoginFailedException("提示", "登录失败");
                }
                if (!response4.Code.Equals("0000"))
                {
                    throw new LoginFailedException("提示", response4.Msg);
                }
                return response4.Datas;
            };

            LoginTaskSchedule loginTasks = new LoginTaskSchedule();
            loginTasks
                .Append(loginStep)
                .Append(loginAdminStep)
                .Append(tryLoginWithNoEncrypt)
                .Append(tryLoginWithNoEncryptAsAdmin);
            // Success callback: an empty token is treated as a failure. The token goes into
            // AppConfigHelper, where GetCorp and later requests read it. Multi-company accounts
            // must switch company before bLogin is set and the logon event is raised.
            loginTasks.Done((loginresult) =>
            {
                if (string.IsNullOrEmpty(loginresult.Token))
                {
                    throw new LoginFailedException("提示", "登录错误，请尝试重新输入账号和密码。");
                }
                AppConfigHelper.GetInstance().Token = loginresult.Token;
                
                if(loginresult.BMultiCorps)
                {
                    GetCorp();
                }
                bLogin = true;
                e.Result = bLogin;
                // Raises the logon event; onLogon, subscribed in the constructor, then loads the
                // printer settings.
                EventMgr.GEventMgr.loginEvent.DoLogon();
            });
            loginTasks.Start();            
            return;
        }


        /// <summary>
        /// Lists the companies using the token, lets the user pick one in a dialog, then posts the
        /// choice to the switch endpoint. An empty list, no selection or a failed request throws
        /// LoginFailedException, which ends the login as a failure.
        /// </summary>
        private void GetCorp()
        {
            string token = AppConfigHelper.GetInstance().Token;
            string url = AppConfigHelper.GetInstance().GetBaseUrl() + "/" + AppConfigHelper.GetInstance().NetAddr["getCorpList"].Url + "?token=" + token;
            var response = NetHelper.HttpWebRequestByGet<List<CorpInfo>>(url);

            if (response == null || !response.Code.Equals("0000"))
            {
                throw new LoginFailedException("登录错误", response?.Msg);
            }
            var corplist = response.Datas;
            if (corplist == null || corplist.Count < 1)
            {
                logger.Info("获取租户列表为空：" + JsonConvert.SerializeObject(corplist));
                throw new LoginFailedException("登陆异常", "未获取到公司列表");
            }
            // This runs on the worker thread, so the dialog is created through the dispatcher;
            // Dispatcher.Invoke blocks until the delegate returns.
            this.Dispatcher.Invoke(new Action(() =>
            {
                SelectCorp selectCropInfo = new SelectCorp(corplist);
                DialogHost.ShowHost(selectCropInfo, "Continer");
            }));
           
            

            // The selected company is read from AppConfigHelper.Corpinfo right after the dialog
            // call; if it is still null, the login fails and asks the user to pick a company.
            var selectedCorp = AppConfigHelper.GetInstance().Corpinfo;
            if (selectedCorp == null)
            {
                throw new LoginFailedException("登录错误", "请手动选择公司");
            }

            var swithcUrl = AppConfigHelper.GetInstance().GetBaseUrl() + "/" + AppConfigHelper.GetInstance().NetAddr["swithcCorp"].Url + "?token=" + token;
            var req = new
            {
                CordID = selectedCorp.CordID
            };
            var response2 = NetHelper.HttpWebRequestByPost<SwitchCorpResult>(swithcUrl, JsonConvert.SerializeObject(req));
            if (response2 == null || !response2.Code.Equals("0000"))
            {
                throw new LoginFailedException("登录错误", response2?.Msg);
            }

            // Corpinfo is cleared after a successful switch, so the next login needs a new
            // selection.
            AppConfigHelper.GetInstance().Corpinfo = null;

        }

        /// <summary>
        /// Serialises loginMsg to JSON and posts it to the URL mapped under the key selectCorp. It
        /// reads NetAddr, so OnLoginCommand must have loaded the map first.
        /// </summary>
        private static CommonResponse<LoginResult> DoLoginRequest(LoginMsg loginMsg)
        {
            string postData = JsonConvert.SerializeObject(loginMsg);
            string url = AppConfigHelper.GetInstance().GetBaseUrl() + "/" + AppConfigHelper.GetInstance().NetAddr["selectCorp"].Url;
            return NetHelper.HttpWebRequestByPost<LoginResult>(url, postData);
        }
  
   
        #region 原Property -- UserName, PasswordVal

        public string UserName
        {
            get { return (string)GetValue(UserNameProperty); }
            set { SetValue(UserNameProperty, value); }
        }

        public string PasswordVal
        {
            get { return (string)GetValue(PasswordValProperty); }
            set { SetValue(PasswordValProperty, value); }
        }

        #endregion
        /// <summary>
        /// 输入密码
        /// </summary>
        private void passwordBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Any edit means the box no longer holds the stored value, so the next login hashes
            // the password again.
            this.isHashedPassword = false;    
        }
        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            OnClosedCommand();
        }
        /// <summary>
        /// 检查设备是否符合程序要求
        /// </summary>
        private Boolean isUnknownDevice()
        {            
            // The device name "error", in any letter case, counts as unknown. Otherwise the
            // lowercase name is stored in the shared and log contexts. Only the exact names "BW"
            // and "HX" are accepted, so "bw" is stored but still reported as unknown.
            string devName = YYDeviceInfo.GetDeviceName();
            logger.Info("devName：" + devName);
            if(devName.ToLower()=="error")
            {
                return true;
            }
            try
            {
                SharedContext.Instance.TaxDeviceType = devName.ToLower();
                LogContext.Instance.Holder.TaxDevice = devName.ToLower();
            }
            catch (Exception ex)
            {
                logger.Error("SharedContext Message: " + ex.Message
                      + Environment.NewLine + "StackTrace: " + ex.StackTrace
                      + Environment.NewLine + "InnerException: " + ex.InnerException?.ToString());
            }
            
            if (devName != "BW" && devName != "HX")
            {
                return true;
            }
            return false;
        }
        private void EnableLoginBtn()
        {
            login.IsEnabled = true;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Window.DragMove throws unless the left button is down, hence the check.
        /// </summary>
        public void WinMove_LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void DisableLoginBtn()
        {
            login.IsEnabled = false;
        }
        /// <summary>
        /// The button stays disabled until RunWorkerCompleted re-enables it. Holding Alt skips the
        /// device check; that path is logged at error level. An unknown device, or any exception
        /// here, shows the device message and re-enables the button.
        /// </summary>
        private void login_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.DisableLoginBtn();
                var modifiers = Keyboard.Modifiers;
                // Keyboard.Modifiers is a flag set, so this is true whenever Alt is held, even
                // together with Ctrl or Shift.
                Boolean NoDevice = (modifiers & ModifierKeys.Alt) > 0;
                if (NoDevice)
                {
                    logger.Error(new Exception("LoginError"), "开始登录完成-未插入税盘登录");
                    OnLoginCommand();
                    return;
                }
                if (isUnknownDevice())
                {
                    DialogHelper.ShowOK("无法检测到税控盘，请插入税控盘后再次登录!", "错误");
                    this.EnableLoginBtn();
                    return;
                }
                OnLoginCommand();
            }
            catch (Exception ex)
            {
                logger.Error("login_Click Message: " + ex.Message
                      + Environment.NewLine + "StackTrace: " + ex.StackTrace
                      + Environment.NewLine + "InnerException: " + ex.InnerException?.ToString());
                DialogHelper.ShowOK("无法检测到税控盘，请插入税控盘后再次登录。", "错误");
                this.EnableLoginBtn();
            }
        }
        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            this.OnSetCommand();
        }
        /// <summary>
        /// ClickOnce installs check with CheckForDetailedUpdate. An optional update asks the user
        /// first, while a required one only informs them; then Update runs and the app restarts.
        /// Other installs launch ./Update/YYUpdate.exe without a window.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            UpdateCheckInfo info = null;
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;

                try
                {
                    info = ad.CheckForDetailedUpdate();
                }
                catch (DeploymentDownloadException dde)
                {
                    DialogHelper.ShowOK("这个新版本的应用程序无法在这个时候下载。 \n\n请检查您的网络连接，或稍后再试。错误: " + dde.Message, "提示");
                    return;
                }
                catch (InvalidDeploymentException ide)
                {
                    DialogHelper.ShowOK("无法检查应用程序的新版本。ClickOnce部署是失败的。请重新部署应用程序并重试。 错误: " + ide.Message, "提示");
                    return;
                }
                catch (InvalidOperationException ioe)
                {
                    DialogHelper.ShowOK("无法更新此应用程序。它可能不是一个ClickOnce应用程序。 错误: " + ioe.Message, "提示");
                    return;
                }
                // Each exception from the check returns early, so info is set when this line is
                // reached.
                if (info.UpdateAvailable)
                {
                    Boolean doUpdate = true;

                    if (!info.IsUpdateRequired)
                    {
                        if (!DialogHelper.ShowQuestion("更新可用。您现在要更新应用程序吗？", "更新", false))
                        {
                            doUpdate = false;
                        }
                    }
                    else
                    {
                        // Display a message that the app MUST reboot. Display the minimum required version.
                        DialogHelper.ShowOK("此应用程序已检测到您当前的强制更新版本到版本 " + info.MinimumRequiredVersion?.ToString() +
                             "。应用程序将安装更新和重新启动。", "更新");
                    }

                    if (doUpdate)
                    {
                        try
                        {
                            ad.Update();
                            DialogHelper.ShowOK("该应用程序已升级，现在将重新启动。", "提示");
                            System.Windows.Forms.Application.Restart();
                        }
                        catch (DeploymentDownloadException dde)
                        {
                            DialogHelper.ShowOK("无法安装应用程序的最新版本。\n\n请检查您的网络连接，或稍后再试。错误: " + dde, "提示");
                        }
                    }
                }
            }
            else
            {
                try
                {
                    System.Diagnostics.ProcessStartInfo updateProcessInfo = new System.Diagnostics.ProcessStartInfo();
                    updateProcessInfo.FileName = "./Update/YYUpdate.exe";
                    updateProcessInfo.UseShellExecute = false;
                    updateProcessInfo.CreateNoWindow = true;
                    var proc = System.Diagnostics.Process.Start(updateProcessInfo);
                    // WaitForExit blocks the UI thread until the updater process ends.
                    proc?.WaitForExit();
                }
                catch (Exception ex)
                {
                    DialogHelper.ShowOK("无法更新！\n"+ex.ToString(), "提示");
                }
            }
            
        }

        
        // 线程启动登录逻辑
        private void BeginLoginWork(
            string usercode, 
            string pwd, 
            string pwdDefault,
            Boolean rememberUserCode, 
            Boolean rememberPassword)
        {
            // Bundles the inputs, shows the spinner, and starts the worker; RunWorkerAsync passes
            // p to LoginWorker_DoWork as e.Argument.
            LoginInfoParameters p = new LoginInfoParameters
            {
                UserCode = usercode,
                Password = pwd,
                DefaultPassword = pwdDefault,
                rememberUserCode = rememberUserCode,
                rememberPassword = rememberPassword
            };
            ProgressBusy.Visibility = Visibility.Visible; 
            loginWorker.RunWorkerAsync(p);
        }
        // 发出登录的请求
        /// <summary>
        /// 使用UserName, PasswordVal发出登录请求
        /// </summary>
        public void OnLoginCommand(string pwdDefault = "")
        {
            try
            {
                isyyuap = IsDiworkHelper.IsYYuap();
                isdiwork = IsDiworkHelper.IsDiwork();
                isNewyy = IsDiworkHelper.IsNewYYuap();
                string file = string.Empty;
                // The first IsDiworkHelper check that returns true, in the order yyuap, diwork,
                // new yy, picks the file; otherwise NetConfig.txt is used.
                if (isyyuap)
                {
                    file = "YYuanpNetConfig.txt";
                }
                else if (isdiwork)
                {
                    file = "DiworkNetConfig.txt";
                }
                else if (isNewyy)
                {
                    file = "NewYYNetConfig.txt";
                }
                else
                {
                    file = "NetConfig.txt";
                }
                AppConfigHelper.GetInstance().NetAddr = NetConfigHelper.GetMapFile(file);
                UpdateKPDll.UpdateDll();
            }
            catch (Exception ex)
            {
                logger.Error("更新dll异常: " + ex.Message
                                          + Environment.NewLine + "StackTrace: " + ex.StackTrace
                                          + Environment.NewLine + "InnerException: " + ex.InnerException?.ToString());
            }

            // After a successful login, only the config reload above runs.
            if (bLogin)
            {
                return;
            }
            try
            {
                string userCode = this.UserName;
                string pwd = this.PasswordVal;

                Boolean rememberUserCode = Rememberusername.IsChecked.Value;
                Boolean rememberPassword = RememberPassword.IsChecked.Value;

                this.BeginLoginWork(userCode, pwd,pwdDefault, rememberUserCode, rememberPassword);
   
            }
            catch (Exception ex)
            {
                string log = "Message: " + ex.Message
                     + Environment.NewLine + "StackTrace: " + ex.StackTrace
                     + Environment.NewLine + "InnerException: " + ex.InnerException?.ToString();
                logger.Error(log);
            }
        }

        //生成登录验证的Key
        private RsaKeyParameters MakeKey(string modulusHexString, string exponentHexString, bool isPrivateKey)
        {
            Org.BouncyCastle.Math.BigInteger m = new Org.BouncyCastle.Math.BigInteger(modulusHexString, 16);
            Org.BouncyCastle.Math.BigInteger exp = new Org.BouncyCastle.Math.BigInteger(exponentHexString, 16);
            RsaKeyParameters rsaKeyParameters = new RsaKeyParameters(isPrivateKey, m, exp);
            return rsaKeyParameters;
        }
       /// <summary>
       /// 登录前加密密码
       /// </summary>
       /// <param name="module"></param>
       /// <param name="exponent"></param>
       /// <param name="pwd"></param>
       /// <returns></returns>
        private String EncryptBeforeLogin(string module, string exponent,string pwd)
        {
            RsaKeyParameters RsaKeyParam = MakeKey(module, exponent, false);
            IAsymmetricBlockCipher cipher = new RsaEngine();
            cipher.Init(true, RsaKeyParam);
            byte[] dataToEncrypt = Encoding.UTF8.GetBytes(pwd);
            dataToEncrypt = cipher.ProcessBlock(dataToEncrypt, 0, dataToEncrypt.Length);
            return BitConverter.ToString(dataToEncrypt).Replace("-", "").ToLower();
        }
        /// <summary>
        /// Opens the network settings view in the same DialogHost, named Continer, that the update
        /// and company dialogs use.
        /// </summary>
        public void OnSetCommand()
        {
            NetworkSettingView view = new NetworkSettingView();      
            DialogHost.ShowHost(view,"Continer");
        }
        private void Setting_Closed(Object sender,EventArgs e)
        {
            this.Show();
        }
        public void OnClosedCommand()
        {
            
        }

        private void passwordBox1_GotFocus(object sender, RoutedEventArgs e)
        {
            passwordBox1.SelectAll();
            
        }

        /// <summary>
        /// Posts a fixed printer setting as indented JSON to the local-host print-config endpoint,
        /// with a sign header from SignUtils.Sign(null).
        /// </summary>
        private void SavePrint()
        {
            PrinterSetting ps = new PrinterSetting()
            {
                Name = "DASCOM DS-610"
                ,
                Desc = "DASCOM DS-610",
                Left = -20,
                Top = -50,
                Version = "1.1.1",
                Enable = "Y"
            };
            var postData = JsonConvert.SerializeObject(ps, Formatting.Indented);

            var request = new RestRequest("invoiceclient-web/privateApi/print-config/save", Method.POST);
            request.AddHeader("sign", SignUtils.Sign(null));
            request.AddParameter("application/json", postData, ParameterType.RequestBody);
            NetHelper.Request(request,out NetReturnStruct result, NetHelper.HostType.LocalHost);
        }
        /// <summary>
        /// Runs when the logon event fires. It fetches the print configs from the local host and
        /// stores them in AppConfigHelper, using an empty list when nothing comes back. Failures
        /// are logged, and it returns true in every case.
        /// </summary>
        private bool onLogon()
        {
            // 获取专票打印设置
            try
            {
                var request = new RestRequest("invoiceclient-web/privateApi/print-configs", Method.GET);
                request.AddHeader("sign", SignUtils.Sign(null));
                NetHelper.Request(request, out List<PrinterSetting> printSettingList,NetHelper.HostType.LocalHost);
                if (printSettingList == null)
                {
                    printSettingList = new List<PrinterSetting>();
                }
                AppConfigHelper.GetInstance().PrinterSettings = printSettingList;
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message
                    + Environment.NewLine + "StackTrace: " + ex.StackTrace
                    + Environment.NewLine + "InnerException: " + ex.InnerException?.ToString());

            }
            return true;
        }

        private void UserNamebox_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void UserNamebox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void passwordBox1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            passwordBox1.SelectAll();
        }

        private void passwordBox1_GotFocus_1(object sender, RoutedEventArgs e)
        {
            // PasswordBox has no public caret API, so its non-public Select(start, length) is
            // called through reflection. Start is PasswordVal.Length and length 0, so an
            // 8-character password puts the caret after the eighth character.
            passwordBox1.GetType().GetMethod("Select", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic).Invoke(passwordBox1, new object[] { PasswordVal.Length, 0 });
        }

        private void AccountCombox_SelectedChangeEvent(object sender, SelectionChangedEventArgs e)
        {
            // The event sender is cast to AccountInfo, and that account's saved password is
            // decrypted into the password box.
            AccountInfo account = sender as AccountInfo;
            PasswordVal = TextUtil.TryDecrypt(account.Password);
        }
    }

}
