/*
 * Checks the host context built from the host: its home folder, CRM id and brand, and that of two
 * contexts created on the same day only the first counts as the first run today.
 */
using System;
using Brarovo.Front.Api.LoyaltyPosAssistant.Properties;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;
using Xunit;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class FrontHostContextTests : TestBase
    {
        [Fact]
        public void Create_GivesCommonPathOfHostFoldersAndFirstRunOncePerDay()
        {
            // Yesterday as the last startup makes the first Create see a new day, whatever date
            // the settings held before.
            Settings.Default.LastStartupDateTime = DateTime.Today.AddDays(-1);

            FrontHostContext first = FrontHostContext.Create(Host, Host, Logger<FrontHostContext>());
            FrontHostContext second = FrontHostContext.Create(Host, Host, Logger<FrontHostContext>());

            Assert.Equal((Folder, CrmId, "Talrodex"), (first.HomeDir, first.CrmId, first.AppBrand));
            Assert.Equal((true, false), (first.IsFirstRunToday, second.IsFirstRunToday));
        }
    }
}
