using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Business.Tests;
using Newtonsoft.Json.Linq;
using Platform;
using peldavik.windows.dzfp.BillingAssistant.Exceptions;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Common.Helpers;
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
        public void StationsRefused_WithoutToken_Throws()
        {
            AppConfigHelper.GetInstance().Token = "not-issued";
            var ex = Assert.ThrowsAny<Exception>(() => NewLogin().GetAllBillingstations());
            Assert.Equal("token 无效", ex.Message);
        }
    }
}
