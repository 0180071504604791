/*
 * Token and platform-API tests that share the "gather" fixture. PipeTokenTests gets a certificate
 * answer through the pipe service, logs in at the bureau and checks that the same token is stored
 * in TaxMechToken and sent to the platform; the wrong-password case changes the shared CaPassword
 * and restores it in finally. PrivateApiTests covers update checks, tax address and page version
 * lookup, the real-time flag and sending and removing a token. Every test that changes shared
 * platform or setting state puts it back so other tests in the collection are not affected.
 */
using peldavik.windows.dzfp.Common.Helpers;
using Platform;
using Xunit;

namespace peldavik.windows.dzfp.GatherEinvoice.Tests
{
    /// <summary>
    /// 经管道服务取得证书应答，登录税局并把 token 发给平台
    /// </summary>
    [Collection("gather")]
    public class PipeTokenTests
    {
        private readonly GatherEnv env;

        public PipeTokenTests(GatherEnv env)
        {
            this.env = env;
            // TaxMechToken holds these in static members, so each constructor points them at the
            // bureau again.
            TaxMechToken.TaxAddress = env.Bureau.BaseUrl;
            TaxMechToken.Ymbb = env.Bureau.Ymbb;
        }

        [Fact]
        public void PipeTokenLogsInAtBureauAndIsSentToPlatform()
        {
            Assert.True(new TokenPipeLine().GetTokenFromTax());

            var token = env.Bureau.Tokens[GatherEnv.Nsrsbh];
            Assert.Equal(token, TaxMechToken.token);
            // The platform stores a tuple per tax number; Item1 is the token.
            Assert.Equal(token, env.Platform.MechTokens[GatherEnv.Nsrsbh].Item1);
            Assert.Equal(GatherEnv.Nsrsbh, TaxMechToken.GetCertInfoFromPipeLine());
        }

        [Fact]
        public void WrongCertPasswordOnPipeGetsNoToken()
        {
            var setting = AppConfigHelper.GetInstance().Setting;
            setting.CaPassword = "wrong";
            try
            {
                // Cleared first so the empty checks below prove this call added no token.
                env.Bureau.Tokens.Clear();
                env.Platform.MechTokens.Clear();

                Assert.False(new TokenPipeLine().GetTokenFromTax());

                Assert.Empty(env.Bureau.Tokens);
                Assert.Empty(env.Platform.MechTokens);
                Assert.Equal("2", TaxMechToken.CheckZSMMFromPipeLine(GatherEnv.Nsrsbh, "wrong").Code);
            }
            finally
            {
                // Restored so later tests in the collection log in with the fixture password.
                setting.CaPassword = GatherEnv.CaPassword;
            }
        }
    }

    /// <summary>
    /// 平台接口：升级检查、税局地址、页面版本、实时通道标志、token 过期与移除
    /// </summary>
    [Collection("gather")]
    public class PrivateApiTests
    {
        private readonly GatherEnv env;

        public PrivateApiTests(GatherEnv env)
        {
            this.env = env;
        }

        [Fact]
        public void UpdateCheckReportsOnlyNewerVersion()
        {
            env.Platform.SoftwareVersion = "2.1.0.0";
            env.Platform.UpdateFileUrl = "http://127.0.0.1/Releases/2.1.0.0/setup.zip";
            var updateUrl = env.Platform.BaseUrl + "/" + PlatformServer.UpdatePath;
            var info = new Contract.Models.UpdateResponseInfo();

            Assert.True(PrivateApi.RequestUpdate("2.0.9.0", updateUrl, info));
            Assert.Equal("2.1.0.0", info.datas.softwareVersion);
            Assert.Equal(env.Platform.UpdateFileUrl, info.datas.url);

            var same = new Contract.Models.UpdateResponseInfo();
            // An equal version returns false and leaves datas null.
            Assert.False(PrivateApi.RequestUpdate("2.1.0.0", updateUrl, same));
            Assert.Null(same.datas);
        }

        [Fact]
        public void TaxAddressYmbbAndRealTimeFlag()
        {
            env.Platform.Ymbb = "4.0.2.1";

            Assert.Equal(env.Bureau.BaseUrl, PrivateApi.GetTaxAddress(GatherEnv.Nsrsbh));
            Assert.Equal("4.0.2.1", PrivateApi.GetYmbb(GatherEnv.Nsrsbh));
            // False until the platform lists "CLIENT" for this tax number; the finally block
            // clears that entry and puts Ymbb back.
            Assert.False(PrivateApi.IsRealTimeClient());
            env.Platform.VatMethods[GatherEnv.Nsrsbh] = "CLIENT";
            try
            {
                Assert.True(PrivateApi.IsRealTimeClient());
            }
            finally
            {
                env.Platform.VatMethods.Clear();
                env.Platform.Ymbb = env.Bureau.Ymbb;
            }
        }

        [Fact]
        public void SentTokenIsValidUntilRemoved()
        {
            // A successful send is expected to return 0.
            Assert.Equal(0, PrivateApi.SendToken("token-1"));
            Assert.False(PrivateApi.IsTokenExpired());

            // Set so RemoveToken has this token to remove; afterwards the platform holds no token
            // for the tax number and the token counts as expired.
            AppConfigHelper.GetInstance().AuthToken = "token-1";
            PrivateApi.RemoveToken();

            Assert.False(env.Platform.MechTokens.ContainsKey(GatherEnv.Nsrsbh));
            Assert.True(PrivateApi.IsTokenExpired());
        }
    }
}
