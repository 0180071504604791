using System.IO;
using Business.Tests;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.TaxDevice;
using Xunit;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 口令确认：税务UKey替身（航信金税盘没有设备口令）校验设备口令，错误的口令被拒绝，未检测到设备时提示重新插拔
    /// </summary>
    [Collection("Business")]
    public class PasswordConfirmTests : System.IDisposable
    {
        private const string Skpkl = "88888888";
        private readonly string keyFile = Path.Combine(TestEnv.DeviceHome, "YYTK.ini");

        public PasswordConfirmTests()
        {
            TestEnv.Init();
            File.WriteAllLines(keyFile, new[] { "nsrsbh=91320100TK0000002B", "skpbh=537100000008", "skpkl=" + Skpkl, "certPassword=" + TestEnv.CertPassword });
            ServiceDataContext.TaxDevice = new UKey();
        }

        public void Dispose()
        {
            ServiceDataContext.TaxDevice = AbstractTaxDevice.GetTaxDevice();
            File.Delete(keyFile);
        }

        [Fact]
        public void WrongPasswordRefused_RightPasswordPasses()
        {
            // 确认按钮的命令在通过后打开登录窗口（WPF 控件），Mono 下无法编译该命令，这里调用它所用的校验
            var vm = new PasswordConfirmViewModel();

            Assert.False(vm.CheckSkpkl("00000000"));
            Assert.Equal("口令错误", vm.ErrorMsg);

            vm.ErrorMsg = null;
            Assert.True(vm.CheckSkpkl(Skpkl));
            Assert.Null(vm.ErrorMsg);
        }

        [Fact]
        public void KeyNotFound_AsksToReplugDevice()
        {
            File.Delete(keyFile);

            var vm = new PasswordConfirmViewModel();

            Assert.False(vm.CheckSkpkl(Skpkl));
            Assert.Equal("请重新插拔税控设备", vm.ErrorMsg);
        }
    }
}
