using Business.Tests;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.TaxDevice;
using Xunit;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 启动（窗口之外的步骤）：识别设备类型，InitlizeBaseDevice 把进程内唯一的设备交给业务层
    /// </summary>
    [Collection("Business")]
    public class StartTests
    {
        public StartTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void HXTaxCard_StartsAsTaxCard_AndDeviceIsHandedToBusiness()
        {
            ServiceDataContext.TaxDevice = null;

            Assert.Equal(DeviceType.TaxCard, DeviceHelper.GetDeviceType());
            ViewModelLocator.InitlizeBaseDevice();

            Assert.IsType<HXTaxCard>(ServiceDataContext.TaxDevice);
            Assert.Same(AbstractTaxDevice.GetTaxDevice(), ServiceDataContext.TaxDevice);
        }
    }
}
