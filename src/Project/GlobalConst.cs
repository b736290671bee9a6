/*
 * Shared constants for paths, file names, server request templates, cache timing and the supported
 * host version range.
 */
using System;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    public static class GlobalConst
    {
        /// <summary>
        /// 3650 days, which is roughly ten years.
        /// </summary>
        public static readonly TimeSpan TrialPeriod = TimeSpan.FromDays(3650);
        public const string PosMsiUpgradeCode = "90380b68-1490-479a-b53b-28b12d3b0531";
        public static readonly TimeSpan BizEndpointCacheLifetime = TimeSpan.FromMinutes(10);
        public const string TempPluginFolder = "LoyaltyPosAssistant";
        /// <summary>
        /// Relative to the host's home directory, and BrandProfile combines it into EntitiesDbPath;
        /// it uses Windows backslashes.
        /// </summary>
        public const string EntitiesDbRelativePath = @"EntitiesStorage\Entities\entities.db";
        public const string BraratroCard51SettingsType = "Brarovo.CashServer.PaymentSystem.BraratroCard51.BraratroCard51Settings";
        public const string MainServerAddressNodeXPath = "//mainServerAddress";
        /// <summary>
        /// The search pattern matches names built from the prefix and extension below, such as
        /// entities_ followed by any text and .db.
        /// </summary>
        public const string EntitiesDbTempCopyPattern = "entities_*.db";
        public const string EntitiesDbTempCopyPrefix = "entities_";
        public const string EntitiesDbTempCopyExtension = ".db";
        public const string InstallerUrlPathTemplate = "/en-GB/About/DownloadPosInstaller?useRc=False";
        public const string InstallerFileName = "PosUpdate.exe";
        /// <summary>
        /// Contains a literal {CrmId} placeholder that must be replaced before the request path is
        /// used.
        /// </summary>
        public const string GetPosUpdateInfoMethodTemplate = "/api/0/synchronize/getPosUpdateInfo?crmId={CrmId}";
        public const string PosInstallerArguments = "/quiet /norestart";
        public static readonly Version AppDomainVersionRangeMin = new Version(9, 2, 2);
        public static readonly Version AppDomainVersionRangeMax = new Version(9, 3, 6);
    }
}
