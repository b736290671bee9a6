/*
 * Checks how the endpoint provider reads the main server address from the settings entity in the
 * entities database. A value once read is expected to outlast the file's deletion for nine minutes
 * and to give way to the brand fallback at ten. A missing database, or a settings entity without
 * the expected node, is expected to give the fallback and log a warning.
 */
using System;
using System.IO;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.EntityStorage;
using Xunit;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class FileSystemBizEndpointProviderTests : TestBase
    {
        [Fact]
        public void GetMainServerAddress_ReadsSettingsEntityAndKeepsItTenMinutes()
        {
            // The spaces around the address inside the node must not reach the resulting Uri.
            string entitiesDbPath = CreateEntitiesDb("<settings><card><mainServerAddress> http://127.0.0.1:8780 </mainServerAddress></card></settings>");
            var clock = new FakeClock();
            IBizEndpointProvider endpoint = Endpoint(clock);

            Assert.Equal(new Uri("http://127.0.0.1:8780"), endpoint.GetMainServerAddress());
            // Deleting the database makes any further correct answer come from the value already
            // read.
            File.Delete(entitiesDbPath);
            clock.UtcNow += TimeSpan.FromMinutes(9);
            Assert.Equal(new Uri("http://127.0.0.1:8780"), endpoint.GetMainServerAddress());
            // Nine plus one minutes reaches the ten-minute mark, so the provider must read again
            // and, finding no file, fall back.
            clock.UtcNow += TimeSpan.FromMinutes(1);
            Assert.Equal(new Uri("https://loyalty.talrodex.live"), endpoint.GetMainServerAddress());
            // The failed read must leave nothing behind in the profile's temp root.
            Assert.Empty(Directory.GetFiles(Profile.TempRoot));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<settings><address>http://127.0.0.1:8780</address></settings>")]
        public void GetMainServerAddress_NoDatabaseOrNode_GivesBrandFallback(string settingsXml)
        {
            // The null row creates no database at all; the other row stores a settings entity
            // whose address sits in a different node.
            if (settingsXml != null)
            {
                CreateEntitiesDb(settingsXml);
            }

            Assert.Equal(new Uri("https://loyalty.talrodex.live"), Endpoint().GetMainServerAddress());
            Assert.Contains("WARN Failed to read main server address", LogText);
        }
    }
}
