/*
 * Runs the login screen: it collects a user name, a password and a certificate password, signs in
 * on a background worker, then loads the billing stations and opens the next window. LoginCommand
 * or RenderCommand starts loginWorker. LoginWorker_DoWork checks the input, saves userinfo.json,
 * hashes the password, gets an RSA public key, checks the tax number and certificate password, and
 * then runs the queued login attempts. LoginWorker_RunWorkerCompleted shows any error, or calls
 * GetAllBillingstations, saves the account and opens FlowChartView or HomeView. State is shared
 * through the AppConfigHelper singleton (NetAddr, Token, Billingstations, MqUri), and InitConfig
 * must fill NetAddr before any request that reads it.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Input;
using peldavik.windows.dzfp.Asset;
using peldavik.windows.dzfp.BillingAssistant.Exceptions;
using peldavik.windows.dzfp.BillingAssistant.Views;
using peldavik.windows.dzfp.BillingAssistant.Views.Hooks;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Logs;
using peldavik.windows.dzfp.Common.Text;
using peldavik.windows.dzfp.Contract.Event;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Net.Rest;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.BillingAssistant.ViewModel
{
    public class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Product flags shared by every instance. InitConfig sets them on each login run, and they
        /// choose the URL mapping file.
        /// </summary>
        private static bool isyyuap;
        private static bool isdiwork;
        private static bool isNewyy = false;

        /// <summary>
        /// The one worker behind both automatic and manual login. Its handlers are attached at the
        /// end of the constructor, and a BackgroundWorker rejects RunWorkerAsync while it is still
        /// busy.
        /// </summary>
        private readonly BackgroundWorker loginWorker = new BackgroundWorker();
        public ObservableCollection<AccountInfo> AccountInfos { get; set; } = new ObservableCollection<AccountInfo>();

        private string _CaPassword;
        private string _Password;
        private string _ErrorMsg;
        private string _Version;
        /// <summary>
        /// Set to true by InitlizeAccount when the remembered password comes back unchanged from
        /// TryDecrypt. While it is true, DoWork sends the password without the SHA-1 and reversal
        /// step.
        /// </summary>
        public bool isHashedPassword = false;
        private bool _IsLoading;
        private string _UserName;
        private bool _LoginEnable = true;
        private bool _IsRemPassword;
        /// <summary>
        /// Set to true only inside the schedule's Done callback and never set back to false, so
        /// after one success every later run starts with e.Result true.
        /// </summary>
        private bool bLogin;

        private FlowChartView _FlowChartView;
        private HomeView _HomeView;
        /// <summary>
        /// Saved accounts read from AccountInfo.json. This is null when nothing was read, and
        /// SaveUserAccount creates the list in that case.
        /// </summary>
        private List<AccountInfo> UserCounts;
        /// <summary>
        /// Starts with a SharedContextHook added by the constructor. GetAllBillingstations passes
        /// it the station response data through OnFetchBillStations.
        /// </summary>
        public CompositeHooks compositeHooks = new CompositeHooks();

        /// <summary>
        /// Certificate password. CheckPwd checks it against the tax device and copies it into
        /// TaxcardPwd only after the check passes.
        /// </summary>
        public string CaPassword 
        {
            get => _CaPassword;
            set
            {
                _CaPassword = value;
                RaisePropertyChanged(nameof(CaPassword));
            }
        }

        public string Password
        {
            get => _Password;
            set
            {
                _Password = value;
                RaisePropertyChanged(nameof(Password));
            }
        }

        public string ErrorMsg
        {
            get => _ErrorMsg;
            set
            {
                _ErrorMsg = value;
                RaisePropertyChanged(nameof(ErrorMsg));
            }
        }
        public string Version
        {
            get => _Version;
            set
            {
                _Version = value;
                RaisePropertyChanged(nameof(Version));
            }
        }
        public bool IsLoading
        {
            get => _IsLoading;
            set
            {
                _IsLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }
        public bool LoginEnable
        {
            get => _LoginEnable;
            set
            {
                _LoginEnable = value;
                RaisePropertyChanged(nameof(LoginEnable));
            }
        }

        public string UserName
        {
            get => _UserName;
            set
            {
                _UserName = value;
                RaisePropertyChanged(nameof(UserName));
            }
        }

        public bool IsRemPassword
        {
            get => _IsRemPassword;
            set
            {
                _IsRemPassword = value;
                RaisePropertyChanged(nameof(IsRemPassword));
            }
        }
        /// <summary>
        /// The command parameter should be the login window. It is stored so that
        /// RunWorkerCompleted can close it after a successful login. A new RelayCommand is built
        /// each time the property is read.
        /// </summary>
        public ICommand LoginCommand => new RelayCommand<object>((sender) =>
        {
            this.window = sender as Window;
            IsLoading = true;
            this.loginWorker.RunWorkerAsync();
        });
        /// <summary>
        /// Set by LoginCommand or RenderCommand, and closed just before the next window is shown.
        /// </summary>
        private Window window;

        /// <summary>
        /// Fills the password box from the chosen saved account. Accounts saved without a
        /// remembered password carry an empty string, and a parameter that is not an AccountInfo
        /// leaves account null, so reading Password throws.
        /// </summary>
        public ICommand ChangeUserCommand => new RelayCommand<object>((sender) =>
        {
            var account = sender as AccountInfo;
            Password = TextUtil.TryDecrypt(account.Password);
        });

        /// <summary>
        /// Runs when the window renders. If ./Update/Setting.ini exists, PrivateApi.RequestUpdate
        /// is asked about the version and host in it. An available update shows UpdateDialog and
        /// blocks automatic login. Otherwise the login starts by itself only when LoginOnAppStart
        /// is set.
        /// </summary>
        public ICommand RenderCommand => new RelayCommand<object>((sender) =>
        {
            window = sender as Window;
            Settings settings = AppConfigHelper.GetInstance().GetSettings();
            string fileName = "./Update/Setting.ini";
            if (File.Exists(fileName))
            {
                String version = TextUtil.getIniString("Setting", "Version", "", fileName);
                String updateHost = TextUtil.getIniString("Setting", "UpdateHost", "", fileName);
                logger.Info("获取到版本为" + version);
                logger.Info("获取到下载链接为" + updateHost);
                UpdateResponseInfo updateResponse = new UpdateResponseInfo();
                bool isUpdate = PrivateApi.RequestUpdate(version, updateHost, updateResponse);
                if (settings.LoginOnAppStart&&isUpdate==false)
                {
                    IsLoading = true;
                    this.loginWorker.RunWorkerAsync();
                }
                if (isUpdate)
                {
                    // Dispatcher.Invoke runs the dialog creation on the UI thread and waits for it
                    // to finish.
                    Application.Current.Dispatcher.Invoke(() => {
                        DialogHost.ShowHost(new UpdateDialog(updateResponse), "Continer");
                    });
                }
            }
            else if (settings.LoginOnAppStart)
            {
                IsLoading = true;
                this.loginWorker.RunWorkerAsync();
            }
        });
        /// <summary>
        /// Opens the network settings view in the dialog host named "Continer", the same host name
        /// used elsewhere in this class.
        /// </summary>
        public ICommand SettingCommand => new RelayCommand(() =>
        {
            DialogHost.ShowHost(new NetworkSettingView(), "Continer");
        });

        /// <summary>
        /// The order matters: the hook is added, then saved accounts and the start-with-Windows
        /// setting are loaded, then the worker handlers are attached. Any exception is only logged,
        /// and one thrown before the handlers are attached leaves the worker without DoWork.
        /// </summary>
        public LoginViewModel()
        {
            try
            {
                compositeHooks.Append(new SharedContextHook());
                InitlizeAccount();
                InitlizeSetting();
                loginWorker.DoWork += LoginWorker_DoWork;
                loginWorker.RunWorkerCompleted += LoginWorker_RunWorkerCompleted;
            }
            catch (Exception ex)
            {
                logger.Error("登录初始化错误" + ex.Message + "堆栈为" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Chooses the URL mapping file by checking the flags in order yyuap, diwork, new yyuap,
        /// then the default. The first true flag wins. The mapping goes into NetAddr, which gives
        /// the paths for the keys "loginPubkey", "selectCorp", "getCorpList" and "swithcCorp" used
        /// below.
        /// </summary>
        private void InitConfig()
        {
            isyyuap = IsDiworkHelper.IsYYuap();
            isdiwork = IsDiworkHelper.IsDiwork();
            isNewyy = IsDiworkHelper.IsNewYYuap();
            string configFileName = string.Empty;
            if (isyyuap)
            {
                configFileName = "YYuanpNetConfig.txt";
            }else if (isdiwork)
            {
                configFileName = "DiworkNetConfig.txt";
            }else if (isNewyy)
            {
                configFileName = "NewYYNetConfig.txt";
            }
            else
            {
                configFileName = "NetConfig.txt";
            }
            AppConfigHelper.GetInstance().NetAddr = NetConfigHelper.GetMapFile(configFileName);
        }
        /// <summary>
        /// Runs after DoWork finishes, on the thread that started the worker. LoginEnable is turned
        /// back on whatever the outcome.
        /// </summary>
        private void LoginWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LoginEnable = true;

            if (e.Error != null)
            {
                IsLoading = false;
                // Only these two exception types fill ErrorMsg. Any other error just stops the
                // loading state without a message.
                if (e.Error is LoginInfoValidationException)
                {
                    LoginInfoValidationException error = (LoginInfoValidationException)e.Error;
                    ErrorMsg = error.ExceptionMsg;
                }
                if (e.Error is LoginFailedException)
                {
                    LoginFailedException error = (LoginFailedException)e.Error;
                    ErrorMsg = error.ExceptionMsg;
                }
                return;
            }
            try
            {
                // The station fetch happens here rather than in DoWork. Its failures show
                // ex.Message and stop before the account is saved or any window opens.
                GetAllBillingstations();
            }
            catch (Exception ex)
            {
                logger.Error(String.Format("GetAllBillingstations ex:{0},{1},{2}", ex.Message, ex.StackTrace, ex.InnerException));
                this.ErrorMsg = ex.Message;
                this.IsLoading = false;
                return;
            }
            // The cast is valid because DoWork sets e.Result before anything that can throw.
            if ((bool)e.Result == true)
            {
                SaveUserAccount();
                // With no config file yet, the first-setup FlowChartView is opened and
                // FirstInitlize is flagged. Otherwise HomeView opens. ShowDialog blocks, so
                // IsLoading is cleared only after that window closes.
                if (!ConfigFileHelper.ExistConfig())
                {
                    AppConfigHelper.FirstInitlize = true;
                    _FlowChartView = new FlowChartView();
                    window.Close();
                    _FlowChartView.ShowDialog();
                }
                else
                {
                    _HomeView = new HomeView();
                    window.Close();
                    _HomeView.ShowDialog();
                }
            }
            this.IsLoading = false;
        }

        /// <summary>
        /// Gets the billing station list and connection settings for the signed-in corp. It POSTs
        /// to the diwork endpoint for any of the three product flags and to the plain endpoint
        /// otherwise. It then stores the stations, the decrypted MQ URI, the corp id, the socket
        /// address and the protocol in AppConfigHelper. Any failure is thrown as an Exception
        /// carrying a message that can be shown.
        /// </summary>
        public void GetAllBillingstations()
        {
            bool isDiwork = IsDiworkHelper.IsDiwork();
            bool isYYuap = IsDiworkHelper.IsYYuap();
            bool isNewYy = IsDiworkHelper.IsNewYYuap();
            string url = "";
            if (isDiwork || isYYuap|| isNewYy)
            {
                url = AppConfigHelper.GetInstance().GetBaseUrl() + "/invoiceclient-web/clientapp/diwork/encconfiginfo?token=" + AppConfigHelper.GetInstance().Token;
            }
            else
            {
                url = AppConfigHelper.GetInstance().GetBaseUrl() + "/invoiceclient-web/clientapp/encconfiginfo?token=" + AppConfigHelper.GetInstance().Token;
            }
            var versionInfo = ProgramHelper.GetMacAddress() + "#"
                + ProgramHelper.GetIpAddress() + "#"
                + Environment.MachineName + "#"
                + ProgramHelper.GetPublishedVersion() + "#"
                + ProgramHelper.GetOsName() + "#"
                + Environment.OSVersion;
            url += "&version-info=" + HttpUtility.UrlEncode(versionInfo);
            var commResponse = NetHelper.HttpWebRequestByPost<JObject>(url, "");
            List<Billingstation> bs = new List<Billingstation>();
            // A null response or an empty Code leads to the else branch, which throws the server
            // message or an empty string.
            if (!string.IsNullOrEmpty(commResponse?.Code) && commResponse.Code.Equals("0000"))
            {
                // This is parsed in both branches, because Url, Corpid, SocketAddrss and Protocol
                // are always read from it further down.
                var stationsResult = commResponse.Datas.ToObject<BillingstationResult>();
                if (isDiwork || isYYuap|| isNewYy)
                {
                    BillingstationResultDiowrk result = commResponse.Datas.ToObject<BillingstationResultDiowrk>();

                    if (result.TaxBodies == null)
                    {
                        throw new Exception("纳税主体列表为空");
                    }
                    // The stations of all tax bodies are flattened into bs.
                    foreach (TaxBody tax in result.TaxBodies)
                    {
                        if (tax.Billingstations != null && tax.Billingstations.Count > 0)
                        {
                            bs.AddRange(tax.Billingstations);
                        }
                        //纳税主体有纳税人识别号，并且纳税人识别号开启了仅用于认证，就创建一个虚拟的开票点
                        if (tax != null && tax.TaxMechs != null && tax.TaxMechs.Count > 0)
                        {
                            foreach (var mech in tax.TaxMechs)
                            {
                                if (mech != null && !string.IsNullOrEmpty(mech.Nsrsbh) && !string.IsNullOrEmpty(mech.Authentication) && mech.Authentication.Equals("1", StringComparison.OrdinalIgnoreCase))
                                {
                                    bs.Add(new Billingstation
                                    {
                                        Name = mech.Nsrsbh,
                                        Stationcode = "仅用于认证",
                                        IsInvoice = "N",
                                        IsVatCheck = "Y",
                                        Nsrsbh = mech.Nsrsbh,
                                        Taxmeches = new List<Taxmech>() { mech },
                                        IsVirtulBillstation = true,
                                    });
                                    // Stops at the first qualifying mech, so each tax body adds at
                                    // most one virtual station.
                                    break;
                                }
                            }
                        }
                    }
                    if (bs.Count > 0)
                    {
                        // Drops stations that have no tax mech. Virtual stations always carry one,
                        // so they stay. For example, two real stations, one of them with an empty
                        // Taxmeches, plus one virtual station leave two.
                        bs.RemoveAll(p => p.Taxmeches == null || p.Taxmeches.Count == 0);
                    }
                }
                else
                {
                    // The non-diwork list is used as returned and may be null, which the next
                    // check turns into an error.
                    bs = stationsResult.Billingstations;
                }

                // An empty list is an error here even when the server answered with code "0000".
                if (bs == null || bs.Count < 1)
                {
                    throw new Exception("未获取到开票点列表，请在税务云中检查组织配置");
                }
                // Decrypts stationsResult.Url with DES in CBC mode with PKCS7 padding. Bad Base64
                // or bad padding throws, and RunWorkerCompleted's catch shows that message.
                using (var mCSP = new DESCryptoServiceProvider())
                {
                    mCSP.Key = Encoding.UTF8.GetBytes("<DESKEY>");
                    mCSP.IV = Encoding.UTF8.GetBytes("ivpk2017");
                    mCSP.Mode = CipherMode.CBC;
                    mCSP.Padding = PaddingMode.PKCS7;

                    using (MemoryStream Memory = new MemoryStream())
                    {
                        using (CryptoStream Crypto = new CryptoStream(Memory, mCSP.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            byte[] Data = Convert.FromBase64String(stationsResult.Url);
                            Crypto.Write(Data, 0, Data.Length);
                            // FlushFinalBlock writes the last block and removes the padding, and
                            // it must come before Memory is read.
                            Crypto.FlushFinalBlock();

                            // Encoding.Default decodes with the system's default code page, not a
                            // fixed encoding.
                            AppConfigHelper.GetInstance().MqUri = Encoding.Default.GetString(Memory.ToArray());
                        }
                    }
                }

                AppConfigHelper.GetInstance().Corpid = stationsResult.Corpid;
                // The socket address always gets "/output-client" added to it.
                AppConfigHelper.GetInstance().SocketAddress = stationsResult.SocketAddrss + "/output-client";
                this.compositeHooks.OnFetchBillStations(new LifeCycleArgs() { Context = commResponse.Datas });
                LogContext.Instance.Holder.CorpId = stationsResult.Corpid;
                string s = $"开票点数量-{bs.Count}";
                LogContext.Instance.Holder.CorpDescription = s;
                // Second notification with the same Datas. This one runs after CorpId and
                // CorpDescription have been set in LogContext.
                this.compositeHooks.OnFetchBillStations(new LifeCycleArgs() { Context = commResponse.Datas });
                AppConfigHelper.GetInstance().Billingstations = bs;
                AppConfigHelper.GetInstance().Protocol = stationsResult.Protocol;
                return;
            }
            else
            {
                throw new Exception(commResponse?.Msg ??"");
            }
        }

        /// <summary>
        /// Adds the current user to AccountInfo.json from userinfo.json, which DoWork wrote. The
        /// password kept there is already encrypted by TextUtil.EncryptText. If the user name is
        /// already listed, the old entry stays as it is, so a changed password or remember choice
        /// is not saved for that user. The whole list is rewritten each time.
        /// </summary>
        public void SaveUserAccount()
        {
            AccountInfo account = new AccountInfo();
            UserInfo userInfo = ConfigFileHelper.ReadConfig<UserInfo>("userinfo.json");
            account.UserName = userInfo.Usercode;
            account.Password = userInfo.RememberPassword ? userInfo.Password : string.Empty;
            if (UserCounts == null)
            {
                UserCounts = new List<AccountInfo>();
            }
            if (UserCounts.Any(x => x.UserName == account.UserName))
            {
                
            }
            else
            {
                UserCounts.Add(account);
            }
            ConfigFileHelper.SaveConfig<List<AccountInfo>>("AccountInfo.json", UserCounts);
        }

        /// <summary>
        /// 用bouncyCastle实例化一个rsakeyParameter
        /// </summary>
        private RsaKeyParameters MakeKey(string modulusHexString, string exponentHexString, bool isPrivateKey)
        {
            // Both parts are read as hex text, so an exponent of "010001" becomes 65537.
            BigInteger mBigInt = new BigInteger(modulusHexString, 16);
            BigInteger eBigInt = new BigInteger(exponentHexString, 16);
            return new RsaKeyParameters(isPrivateKey, mBigInt, eBigInt);
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes with plain RsaEngine, which adds no padding, and returns the
        /// result as lowercase hex without dashes, so the bytes 0x0A 0xFF become "0aff". The input
        /// must be smaller than the modulus.
        /// </summary>
        private string EncryptBeforeLogin(string module, string exponent, string pwd)
        {
            RsaKeyParameters key = MakeKey(module, exponent, false);
            RsaEngine engine = new RsaEngine();
            engine.Init(true, key);
            byte[] data = Encoding.UTF8.GetBytes(pwd);
            data = (engine as IAsymmetricBlockCipher).ProcessBlock(data, 0, data.Length);
            return BitConverter.ToString(data).Replace("-", "").ToLower();
        }


        /// <summary>
        /// Serializes the whole LoginMsg to JSON and POSTs it to the path that NetAddr maps to
        /// "selectCorp". This needs InitConfig to have run first.
        /// </summary>
        private static CommonResponse<LoginResult> DoLoginRequest(LoginMsg loginMsg)
        {
            var s = JsonConvert.SerializeObject(loginMsg);
            return NetHelper.HttpWebRequestByPost<LoginResult>(AppConfigHelper.GetInstance().GetBaseUrl() + "/"
                + AppConfigHelper.GetInstance().NetAddr["selectCorp"].Url, s);
             
        }

        /// <summary>
        /// Runs on the worker thread. Exceptions thrown here reach RunWorkerCompleted as e.Error,
        /// and property setters here raise PropertyChanged from this thread.
        /// </summary>
        private void LoginWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Set first so that RunWorkerCompleted always finds a bool, even when Done never runs.
            e.Result = bLogin;
            LoginEnable = false;
            var password = Password;
            if (string.IsNullOrEmpty(UserName))
            {
                throw new LoginInfoValidationException("提示", "请输入用户名");
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new LoginInfoValidationException("提示", "密码不能为空");
            }
            // Loads NetAddr before the public key and login requests read it.
            InitConfig();
            UserInfo userInfo = new UserInfo();
            userInfo.Usercode = UserName;
            userInfo.RememberPassword = IsRemPassword;
            // Saves the typed password, encrypted, before it is hashed. The remember flag decides
            // later whether the password is kept in the account list.
            userInfo.Password = TextUtil.EncryptText(password);
            ConfigFileHelper.SaveConfig<UserInfo>("userinfo.json", userInfo);

            // The hashed form is SHA-1 of the UTF-8 text as 40 lowercase hex characters, written
            // backwards, so a hash starting "a1b2" ends in "2b1a".
            if (!isHashedPassword)
            {
                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    password = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower();
                }

                var charArray = password.ToCharArray();
                Array.Reverse(charArray);
                password = new String(charArray);
            }
            // This callback applies to every request the process makes from now on, and it accepts
            // only server certificates with no policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (certSender, cert, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            var pubkeyResult = NetHelper.HttpWebRequestByGet<PubKeyParam>(AppConfigHelper.GetInstance().GetBaseUrl() + "/" + AppConfigHelper.GetInstance().NetAddr["loginPubkey"].Url);
            if (pubkeyResult == null || !pubkeyResult.Code.Equals("0000"))
            {
                throw new LoginFailedException("登录错误", pubkeyResult?.Msg);
            }

            // The server gives the RSA modulus and exponent as hex strings, which MakeKey parses.
            var module = pubkeyResult.Datas.Modules;
            var exponent = pubkeyResult.Datas.Exponent;
            LoginMsg loginMsg = new LoginMsg();
            loginMsg.Srcapp = "client_app";
            loginMsg.Account = UserName;
            loginMsg.Password = EncryptBeforeLogin(module, exponent, password);
            // First of four attempts that share and change the same loginMsg: normal user and
            // admin with the hashed password, then normal user and admin with the raw password.
            // The first two return null on a code other than "0000" instead of throwing.
            Func<LoginResult> minorLoing = () =>
            {
                loginMsg.Usertype = LoginUserType.Normal;
                var loginResult = DoLoginRequest(loginMsg);
                if (loginResult == null)
                {
                    throw new LoginFailedException("提示", "登录失败，服务器没有响应");
                }
                if (!loginResult.Code.Equals("0000"))
                {
                    return null;
                }
                return loginResult.Datas;
            };

            Func<LoginResult> mainLogin = () =>
            {
                loginMsg.Usertype = LoginUserType.Admin;
                var loginResult = DoLoginRequest(loginMsg);
                if (loginResult == null)
                {
                    throw new LoginFailedException("提示", "登录失败，服务器没有响应");
                }
                if (!loginResult.Code.Equals("0000"))
                {
                    return null;
                }
                return loginResult.Datas;
            };
            // Encrypts the raw Password property again, not the hashed local copy, and marks it as
            // not hashed. Codes 4001 and 4002 throw with the server message. Any other failing
            // code still returns Datas.
            Func<LoginResult> minorLoginExact = () =>
            {
                loginMsg.IsHashed = LoginMsg.IS_HASHED_FALSE;
                loginMsg.Password = EncryptBeforeLogin(module, exponent, Password);
                loginMsg.Usertype = LoginUserType.Normal;
                var loginResult = DoLoginRequest(loginMsg);
                if (loginResult == null)
                {
                    throw new LoginFailedException("提示", "登录失败");
                }
                if (!loginResult.Code.Equals("0000"))
                {
                    if (loginResult.Code.Equals("4001"))
                    {
                        throw new LoginFailedException("提示", loginResult.Msg);
                    }
                    else if (loginResult.Code.Equals("4002"))
                    {
                        throw new LoginFailedException("提示", loginResult.Msg);
                    }
                }
                return loginResult.Datas;
            };

            // The last attempt throws on every code other than "0000".
            Func<LoginResult> mainLoginExact = () =>
            {
                loginMsg.IsHashed = LoginMsg.IS_HASHED_FALSE;
                loginMsg.Password = EncryptBeforeLogin(module, exponent, Password);
                loginMsg.Usertype = LoginUserType.Admin;
                var loginResult = DoLoginRequest(loginMsg);
                if (loginResult == null)
                {
                    throw new LoginFailedException("提示", "登录失败");
                }
                if (!loginResult.Code.Equals("0000"))
                {
                    throw new LoginFailedException("提示", loginResult.Msg);
                }
                return loginResult.Datas;
            };
            // The attempts are appended in the order they are tried. Because each one overwrites
            // Usertype, Password and IsHashed, the order matters.
            LoginTaskSchedule schedule = new LoginTaskSchedule();
            schedule.Append(minorLoing).Append(mainLogin).Append(minorLoginExact).Append(mainLoginExact);
            // The Token must be stored before GetCorp, which reads it for both of its requests.
            // Only this path sets the result to true and raises the logon event.
            schedule.Done((loginresult) =>
            {
                if (string.IsNullOrEmpty(loginresult.Token))
                {
                    throw new LoginFailedException("提示", "登录错误，请尝试重新输入账号和密码。");
                }
                AppConfigHelper.GetInstance().Token = loginresult.Token;
                if (loginresult.BMultiCorps)
                {
                    GetCorp();
                }
                bLogin = true;
                e.Result = bLogin;
                EventMgr.GEventMgr.loginEvent.DoLogon();
            });
            // CheckPwd runs before Start, so a wrong tax number or certificate password ends the
            // run without sending any login request.
            CheckPwd();
            schedule.Start();
        }

        /// <summary>
        /// Checks the tax device's tax number, where a non-empty result from BWCheckNsrsbh is the
        /// failure reason, and then checks the certificate password. Only when both pass is
        /// CaPassword copied into TaxcardPwd and saved under the device's setting id.
        /// </summary>
        private void CheckPwd()
        {
            //首先检查税号
            //然后检查口令
            AppConfigHelper settingHelper = AppConfigHelper.GetInstance();
            string skpkl = settingHelper.TaxcardPwd.TaxPWD;


            var result = CheckNsrsbh.BWCheckNsrsbh(settingHelper.TaxcardPwd.TaxPWD);
            if (!String.IsNullOrEmpty(result))
            {
                this.ErrorMsg = "税号校验失败，原因：" + result;
                throw new LoginInfoValidationException("税号校验失败，原因：", result);
            }
            string errMsg;
            if (!CheckCAPassword(skpkl, CaPassword, out errMsg))
            {
                logger.Info("校验出错：" + errMsg);
                this.ErrorMsg = errMsg;
                IsLoading = false;
                throw new LoginInfoValidationException("口令错误", errMsg);
            }

            settingHelper.TaxcardPwd.CaPassword = CaPassword;
            // 重置输入口令之后的操作
            ConfigFileHelper.SaveConfig<TaxcardPWDSetting>(AbstractTaxDevice.GetTaxDevice().TaxCardSettingId, AppConfigHelper.CardPasswordSetting, settingHelper.TaxcardPwd);
        }

        /// <summary>
        /// Turns the device's result into a message. Only CERT_PASSWORD_OK returns true. For an
        /// error, a missing control or an unknown result, the device's own log text is used when it
        /// is not empty.
        /// </summary>
        private bool CheckCAPassword(string skpkl , string capwd, out string errMsg)
        {

            CheckPassword result;
            string logMsg;
            result = AbstractTaxDevice.GetTaxDevice().CheckCertPwd(capwd, skpkl, out logMsg);
            switch (result)
            {
                case CheckPassword.CERT_PASSWORD_EMPTY:
                    errMsg = "证书口令不能为空";
                    return false;
                case CheckPassword.CERT_PASSWORD_ERROR:
                    errMsg = string.IsNullOrEmpty(logMsg) ? "证书口令错误" : logMsg;
                    return false;
                case CheckPassword.CERT_PASSWORD_OCX_NULL:
                    errMsg = string.IsNullOrEmpty(logMsg) ? "未知错误" : logMsg;;
                    return false;
                case CheckPassword.CERT_PASSWORD_OK:
                    errMsg = string.Empty;
                    return true;
                default:
                    errMsg = string.IsNullOrEmpty(logMsg) ? "未知错误" : logMsg; ;
                    return false;
            }
        }

        /// <summary>
        /// Used for accounts with several corps. It gets the corp list, shows SelectCorp, then
        /// reads the choice from AppConfigHelper.Corpinfo and POSTs a switch request with its
        /// CordID. With no choice the login fails. Corpinfo is cleared at the end, so each login
        /// has to select again.
        /// </summary>
        private void GetCorp()
        {
            //如果登录账号需要选择租户，则获取租户列表并切换租户
            var token = AppConfigHelper.GetInstance().Token;
            var url = AppConfigHelper.GetInstance().GetBaseUrl() + "/" + AppConfigHelper.GetInstance().NetAddr["getCorpList"].Url + "?token=" + token;
            CommonResponse<List<CorpInfo>> corps = NetHelper.HttpWebRequestByGet<List<CorpInfo>>(url);
            if (corps == null || !corps.Code.Equals("0000"))
            {
                throw new LoginFailedException("登录错误", corps?.Msg);
            }
            var corplist = corps.Datas;
            // An empty or null list fails the login and is logged as JSON.
            if (corplist == null || corplist.Count < 1)
            {
                logger.Info("获取租户列表为空：" + JsonConvert.SerializeObject(corplist));
                throw new LoginFailedException("登陆异常", "未获取到公司列表");
            }

            Application.Current.Dispatcher.Invoke(() => {
                SelectCorp corpView = new SelectCorp(corplist);
                DialogHost.ShowHost(corpView, "Continer");
            });

            var corpinfo = AppConfigHelper.GetInstance().Corpinfo;
            if (corpinfo == null)
            {
                throw new LoginFailedException("登录错误", "请手动选择公司");
            }
            //切换租户
            var url1 = AppConfigHelper.GetInstance().GetBaseUrl() + "/" 
                + AppConfigHelper.GetInstance().NetAddr["swithcCorp"].Url + "?token=" + token;
            // Serialized as {"CordID": ...}.
            var cc = new { CordID = corpinfo.CordID };
            var corpResult = NetHelper.HttpWebRequestByPost<SwitchCorpResult>(url1, JsonConvert.SerializeObject(cc));
            if (corpResult == null || !corpResult.Code.Equals("0000"))
            {
                throw new LoginFailedException("登录错误", corpResult?.Msg);
            }
            AppConfigHelper.GetInstance().Corpinfo = null;
        }

        /// <summary>
        /// Fills the account drop-down and the last login from disk. IsRemPassword defaults to true
        /// when userinfo.json cannot be read. CaPassword comes from the saved tax card settings,
        /// and Version from the published version.
        /// </summary>
        private void InitlizeAccount()
        {
            UserCounts = ConfigFileHelper.ReadConfig<List<AccountInfo>>("AccountInfo.json");
            if (UserCounts != null)
            {
                foreach (var user in UserCounts)
                {
                    AccountInfos.Add(user);
                }
            }
            UserInfo userInfo = ConfigFileHelper.ReadConfig<UserInfo>("userinfo.json");
            IsRemPassword = true;
            if (userInfo != null)
            {
                UserName = userInfo.Usercode;
                IsRemPassword = userInfo.RememberPassword;
                if (userInfo.RememberPassword)
                {
                    var pwd = TextUtil.TryDecrypt(userInfo.Password);
                    Password = pwd;
                    // When TryDecrypt returns the stored text unchanged, the value is taken as
                    // already hashed and DoWork sends it without hashing it again.
                    if (userInfo.Password == pwd)
                    {
                        isHashedPassword = true;
                    }
                }
            }
            var setting = AppConfigHelper.GetInstance();
            CaPassword = setting.TaxcardPwd.CaPassword;
            Version = ProgramHelper.GetPublishedVersion().ToString();
        }

        /// <summary>
        /// Updates the current user's Run key: it deletes the value "SyvoLin" if present, then sets
        /// or removes a value named after the executing assembly, depending on
        /// StartUpOnAppSystemStart. Registry errors are only logged.
        /// </summary>
        private void InitlizeSetting()
        {
            Settings settings = AppConfigHelper.GetInstance().GetSettings();

            try
            {
                var loginOnAppStartKeyValue = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                Registry.CurrentUser.OpenSubKey(loginOnAppStartKeyValue, true)?.DeleteValue("SyvoLin", false);

                RegistryKey rk = Registry.CurrentUser.OpenSubKey(loginOnAppStartKeyValue, true);
                var location = Assembly.GetEntryAssembly().Location;
                var assmbName = Assembly.GetExecutingAssembly().GetName().Name;
                if (settings.StartUpOnAppSystemStart && location != null)
                {
                    var appPath = System.Windows.Forms.Application.ExecutablePath;
                    // The value holds the executable's path and is written as ExpandString. If the
                    // key could not be opened, nothing is written.
                    rk?.SetValue(assmbName, appPath, RegistryValueKind.ExpandString);
                }
                else
                {
                    // Passing false means a missing value does not throw.
                    rk?.DeleteValue(assmbName, false);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }

        /// <summary>
        /// Shared by all instances, and used for both info and error logging in this class.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
