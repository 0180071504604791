using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Business.Tests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform;
using peldavik.windows.dzfp.BillingAssistant.Exceptions;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Event;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.Rest;
using Xunit;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 登录：授权校验（对平台替身一律拒绝），以及授权之后的步骤：登录、开票点与MQ/socket地址、保存账号
    /// </summary>
    [Collection("Business")]
    public class LoginTests
    {
        private const string Account = "kp01";
        private const string Password = "pwd-01";

        public LoginTests()
        {
            TestEnv.Init();
            TestEnv.Platform.Users[Account] = new PlatformUser { Password = Password, Usertype = (int)LoginUserType.Normal };
            ViewModelLocator.InitlizeBaseDevice();
            AppConfigHelper.GetInstance().TaxcardPwd = new TaxcardPWDSetting { TaxPWD = "", CaPassword = TestEnv.CertPassword };
            AppConfigHelper.GetInstance().Token = null;
        }

        private static LoginViewModel NewLogin()
        {
            return new LoginViewModel { UserName = Account, Password = Password, CaPassword = TestEnv.CertPassword };
        }

        [Fact]
        public void LicenceRefused_LoginStopsBeforeSignInAndSaysWhy()
        {
            var vm = NewLogin();
            var checks = TestEnv.Platform.ReceivedOn(PlatformServer.LicenceCheckPath).Count;
            var logins = TestEnv.Platform.ReceivedOn(PlatformServer.LoginPath).Count;
            var doWork = typeof(LoginViewModel).GetMethod("LoginWorker_DoWork", BindingFlags.NonPublic | BindingFlags.Instance);

            var ex = Assert.Throws<TargetInvocationException>(() => doWork.Invoke(vm, new object[] { null, new DoWorkEventArgs(null) }));

            var refused = Assert.IsType<LoginInfoValidationException>(ex.InnerException);
            Assert.StartsWith("税号校验失败", vm.ErrorMsg);
            Assert.Equal(vm.ErrorMsg, "税号校验失败，原因：" + refused.ExceptionMsg);
            Assert.True(TestEnv.Platform.ReceivedOn(PlatformServer.LicenceCheckPath).Count > checks);
            Assert.Equal(logins, TestEnv.Platform.ReceivedOn(PlatformServer.LoginPath).Count);
            Assert.Null(AppConfigHelper.GetInstance().Token);
        }

        [Fact]
        public void AfterLicence_SignIn_Stations_AddressesAndSavedAccount()
        {
            TestEnv.Platform.MqUri = "amqp://guest:guest@127.0.0.1:5672/?queue=kp-in";
            TestEnv.Platform.SocketAddress = "http://127.0.0.1:3000";
            TestEnv.Platform.Billingstations = JArray.Parse(
                "[{\"stationcode\":\"KPD01\",\"name\":\"一号开票点\",\"taxmeches\":[{\"mechcode\":\"661234567890\",\"invoicetype\":\"1\",\"nsrsbh\":\"" + TestEnv.Nsrsbh + "\"}]}]");
            var vm = NewLogin();
            var helper = AppConfigHelper.GetInstance();
            helper.NetAddr = NetConfigHelper.GetMapFile("NetConfig.txt");

            // 授权校验之后的登录请求：公钥加密的密码
            var pubkey = NetHelper.HttpWebRequestByGet<PubKeyParam>(helper.GetBaseUrl() + "/" + helper.NetAddr["loginPubkey"].Url).Datas;
            var encrypt = typeof(LoginViewModel).GetMethod("EncryptBeforeLogin", BindingFlags.NonPublic | BindingFlags.Instance);
            var login = typeof(LoginViewModel).GetMethod("DoLoginRequest", BindingFlags.NonPublic | BindingFlags.Static);
            var msg = new LoginMsg
            {
                Srcapp = "client_app",
                Account = Account,
                Usertype = LoginUserType.Normal,
                IsHashed = LoginMsg.IS_HASHED_FALSE,
                Password = (string)encrypt.Invoke(vm, new object[] { pubkey.Modules, pubkey.Exponent, Password })
            };
            var result = (CommonResponse<LoginResult>)login.Invoke(null, new object[] { msg });
            Assert.Equal("0000", result.Code);
            helper.Token = result.Datas.Token;

            vm.GetAllBillingstations();

            Assert.Equal(TestEnv.Platform.MqUri, helper.MqUri);
            Assert.Equal("http://127.0.0.1:3000/output-client", helper.SocketAddress);
            Assert.Equal(TestEnv.Platform.Corpid, helper.Corpid);
            var station = Assert.Single(helper.Billingstations);
            Assert.Equal("KPD01", station.Stationcode);
            Assert.Equal("661234567890", station.Taxmeches.Single().Mechcode);
            Assert.Equal(TestEnv.Platform.Corpid, com.peldavik.fp.BreakLib.Client.SharedContext.Instance.CorpId);

            ConfigFileHelper.SaveConfig("userinfo.json", new UserInfo { Usercode = Account, Password = "saved", RememberPassword = true });
            vm.SaveUserAccount();
            vm.SaveUserAccount();
            var account = Assert.Single(ConfigFileHelper.ReadConfig<List<AccountInfo>>("AccountInfo.json"));
            Assert.Equal(Account, account.UserName);
            Assert.Equal("saved", account.Password);
        }

        [Fact]
        public void AfterLicence_LoginScheduleRunsToItsEnd_AndReachesDoLogon()
        {
            var helper = AppConfigHelper.GetInstance();
            helper.NetAddr = NetConfigHelper.GetMapFile("NetConfig.txt");
            var vm = NewLogin();
            var logons = 0;
            LogonEvent.OnLogon onLogon = () => ++logons > 0;
            // 启动时（ViewModelLocator）创建的事件管理器
            EventMgr.GEventMgr.loginEvent.OnLogonEvent += onLogon;
            var pubkey = NetHelper.HttpWebRequestByGet<PubKeyParam>(helper.GetBaseUrl() + "/" + helper.NetAddr["loginPubkey"].Url).Datas;
            var encrypt = typeof(LoginViewModel).GetMethod("EncryptBeforeLogin", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                // 授权校验（CheckPwd）之后：LoginWorker_DoWork 自己的登录步骤与 Done，由程序的 LoginTaskSchedule 依次执行
                var closure = typeof(LoginViewModel).GetNestedTypes(BindingFlags.NonPublic)
                    .Single(t => t.GetField("<>4__this") != null && t.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Any(m => m.Name.StartsWith("<LoginWorker_DoWork>")));
                var state = Activator.CreateInstance(closure);
                var args = new DoWorkEventArgs(null);
                closure.GetField("<>4__this").SetValue(state, vm);
                closure.GetField("e").SetValue(state, args);
                closure.GetField("module").SetValue(state, pubkey.Modules);
                closure.GetField("exponent").SetValue(state, pubkey.Exponent);
                closure.GetField("loginMsg").SetValue(state, new LoginMsg { Srcapp = "client_app", Account = Account, Password = (string)encrypt.Invoke(vm, new object[] { pubkey.Modules, pubkey.Exponent, Password }) });
                var steps = closure.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Where(m => m.Name.StartsWith("<LoginWorker_DoWork>")).OrderBy(m => m.Name).ToList();
                var schedule = Activator.CreateInstance(typeof(LoginViewModel).Assembly.GetType("peldavik.windows.dzfp.BillingAssistant.Views.LoginTaskSchedule"), true);
                foreach (var step in steps.Where(m => m.ReturnType == typeof(LoginResult)))
                {
                    schedule.GetType().GetMethod("Append").Invoke(schedule, new object[] { step.CreateDelegate(typeof(Func<LoginResult>), state) });
                }
                schedule.GetType().GetMethod("Done").Invoke(schedule, new object[] { steps.Single(m => m.ReturnType == typeof(void)).CreateDelegate(typeof(Action<LoginResult>), state) });

                schedule.GetType().GetMethod("Start").Invoke(schedule, null);

                Assert.Equal(true, args.Result);
                Assert.Equal(1, logons);
                Assert.Contains(helper.Token, TestEnv.Platform.Tokens);
            }
            finally
            {
                EventMgr.GEventMgr.loginEvent.OnLogonEvent -= onLogon;
            }
        }

        [Fact]
        public void SwitchCorp_ListedCompanySucceeds_OtherFails()
        {
            var helper = AppConfigHelper.GetInstance();
            helper.NetAddr = NetConfigHelper.GetMapFile("NetConfig.txt");
            TestEnv.Platform.Tokens.Add("corp-token");
            TestEnv.Platform.Corps = JArray.Parse("[{\"corpId\":\"corp-A\",\"corpCode\":\"A\",\"corpName\":\"甲公司\"}]");
            var switchUrl = helper.GetBaseUrl() + "/" + helper.NetAddr["swithcCorp"].Url + "?token=corp-token";

            // 程序按 CorpInfo 读公司列表，按 CordID 切换
            var corp = Assert.Single(NetHelper.HttpWebRequestByGet<List<CorpInfo>>(helper.GetBaseUrl() + "/" + helper.NetAddr["getCorpList"].Url + "?token=corp-token").Datas);
            Assert.Equal("0000", NetHelper.HttpWebRequestByPost<SwitchCorpResult>(switchUrl, JsonConvert.SerializeObject(new { CordID = corp.CordID })).Code);
            Assert.Equal("4004", NetHelper.HttpWebRequestByPost<SwitchCorpResult>(switchUrl, JsonConvert.SerializeObject(new { CordID = "corp-B" })).Code);
        }

        [Fact]
        public void StationsRefused_WithoutToken_Throws()
        {
            AppConfigHelper.GetInstance().Token = "not-issued";
            var ex = Assert.ThrowsAny<Exception>(() => NewLogin().GetAllBillingstations());
            Assert.Equal("token 无效", ex.Message);
        }
    }
}
