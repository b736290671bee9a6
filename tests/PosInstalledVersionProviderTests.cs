/*
 * Checks how the installed POS is found. An MSI product registered under the POS upgrade code
 * gives brand, version and service name when its publisher is recognized, and is rejected
 * otherwise. With no MSI product, the version comes from the file named in a service's image path.
 */
using System;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;
using Xunit;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class PosInstalledVersionProviderTests : TestBase
    {
        /// <summary>
        /// A new provider for each call, built from the default host context.
        /// </summary>
        private PosInstallationInfo GetInstalled() =>
            new PosInstalledVersionProvider(new BrandProfileFactory(HostContext()), Logger<PosInstalledVersionProvider>()).GetInstalled();

        [Fact]
        public void GetInstalled_MsiProductOfKnownPublisher_GivesItsBrandVersionAndService()
        {
            RegisterMsiProduct(Guid.NewGuid(), "9.2.5", "BRARATRO");

            PosInstallationInfo info = GetInstalled();

            // The service name returned belongs to the publisher's brand, not to any registered
            // service.
            Assert.Equal((Brand.Braratro, new Version(9, 2, 5), "braratroCard5POS"), (info.Brand, info.Version, info.ServiceName));
        }

        [Fact]
        public void GetInstalled_MsiProductOfUnknownPublisher_IsRejected()
        {
            RegisterMsiProduct(Guid.NewGuid(), "9.2.5", "Someone Else");

            Assert.Null(GetInstalled());
            // Rejection is expected to give null and a log line rather than an exception.
            Assert.Contains("MSI product rejected: unrecognized Publisher.", LogText);
        }

        [Fact]
        public void GetInstalled_NoMsiProduct_ReadsFileVersionOfQuotedServiceImagePath()
        {
            // The executable path is quoted and followed by switches; only the quoted part may be
            // taken as the file to read.
            RegisterService("TalrodexLoyaltyPOS", $"\"{SignedPePath}\" -service --port 8000");

            PosInstallationInfo info = GetInstalled();

            // The four-part version shows it comes from the file's version info rather than an MSI
            // version string.
            Assert.Equal((Brand.Talrodex, new Version(9, 3, 0, 0), "TalrodexLoyaltyPOS"), (info.Brand, info.Version, info.ServiceName));
        }
    }
}
