using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Monitor.monitor;
using Xunit;

namespace peldavik.windows.dzfp.Monitor.Tests
{
    /// <summary>
    /// token 监控：取页面版本，token 过期时经本地密码服务登录税局，并把 token 发给平台
    /// </summary>
    [Collection("monitor")]
    public class TokenMonitorTests
    {
        private readonly MonitorEnv env;

        public TokenMonitorTests(MonitorEnv env)
        {
            this.env = env;
            // The fixture is shared, so clear tokens left by earlier tests before each one.
            env.Platform.MechTokens.Clear();
            env.Bureau.Tokens.Clear();
            // Ymbb starts null, so DoCheck has to fetch it from the platform (asserted below).
            AppConfigHelper.GetInstance().Ymbb = null;
            AppConfigHelper.GetInstance().TaxcardPwd = new TaxcardPWDSetting { CaPassword = MonitorEnv.CaPassword, TaxPWD = "" };
        }

        [Fact]
        public void CheckGetsTokenThroughLocalServiceAndSendsIt()
        {
            // 本机没有 CHINATAX_CRYPT 服务，检查照常进行到本地密码服务
            Assert.Equal(ChinaTaxServiceStatus.NoService, TokenLocalHost.CheckIsChinataxServiceStarted());

            TokenMonitor.DoCheck();

            Assert.Equal(env.Platform.Ymbb, AppConfigHelper.GetInstance().Ymbb);
            var token = env.Bureau.Tokens[MonitorEnv.Nsrsbh];
            Assert.Equal(token, TaxMechToken.token);
            Assert.Equal(token, env.Platform.MechTokens[MonitorEnv.Nsrsbh].Item1);
            // The crypt double records each path it receives. A login goes through api/clientAuth.
            Assert.Contains("api/clientAuth", env.Crypt.Received);
        }

        [Fact]
        public void CheckDoesNotLogInWhileTokenIsValid()
        {
            // A token already at the platform counts as valid. DoCheck must then make no call to
            // the crypt service and no login.
            PrivateApi.SendToken("still-valid");
            var calls = env.Crypt.Received.Count;

            TokenMonitor.DoCheck();

            Assert.Empty(env.Bureau.Tokens);
            Assert.Equal(calls, env.Crypt.Received.Count);
            Assert.Equal("still-valid", env.Platform.MechTokens[MonitorEnv.Nsrsbh].Item1);
        }

        /// <summary>
        /// 发给平台的 token 在停止监控时从平台移除
        /// </summary>
        [Fact]
        public void StopRemovesTheSentTokenAtThePlatform()
        {
            PrivateApi.SendToken("to-remove");

            // Stop must remove the previously sent token from the platform.
            new TokenMonitor().Stop();

            Assert.Empty(env.Platform.MechTokens);
        }

        [Fact]
        public void WrongCertPasswordGetsNoToken()
        {
            AppConfigHelper.GetInstance().TaxcardPwd = new TaxcardPWDSetting { CaPassword = "wrong", TaxPWD = "" };

            TokenMonitor.DoCheck();

            Assert.Empty(env.Bureau.Tokens);
            Assert.Empty(env.Platform.MechTokens);
            // With the wrong password the check goes as far as api/verifyPin and no further, so no
            // token is issued.
            Assert.Contains("api/verifyPin", env.Crypt.Received);
        }

        [Fact]
        public void RealTimeClientWaitsForTheChannel()
        {
            // With the real-time flag set (here in lower case), DoCheck is expected neither to log
            // in nor to send a token.
            env.Platform.VatMethods[MonitorEnv.Nsrsbh] = "client";
            try
            {
                TokenMonitor.DoCheck();

                Assert.Empty(env.Bureau.Tokens);
                Assert.Empty(env.Platform.MechTokens);
            }
            finally
            {
                env.Platform.VatMethods.Clear();
            }
        }
    }
}
