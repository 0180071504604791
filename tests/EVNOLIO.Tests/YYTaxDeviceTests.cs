using System;
using Xunit;
using EVNOLIO;
using EVNOLIO.Print;

namespace EVNOLIO.Tests
{
    public class YYTaxDeviceTests : IClassFixture<BwDeviceFixture>
    {
        private readonly BwDeviceFixture fx;
        private YYTaxDevice device { get { return fx.Device; } }

        public YYTaxDeviceTests(BwDeviceFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void DeviceInfo_ComesFromTheDisk()
        {
            Assert.NotNull(device);
            Assert.Equal(BwDeviceFixture.Nsrsbh, YYTaxDevice.GetNsrsbh(BwDeviceFixture.Skpkl));
        }
    }
}
