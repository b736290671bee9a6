/*
 * Collects the host facts the plugin relies on into an immutable context. Create builds the
 * production instance: the home directory is the deepest folder shared by the configs and data
 * storage paths, the temp root is the system temp path, and the CRM id comes from the host
 * restaurant. Calling Create also records today's start in the user settings, so only the first
 * call on a given day reports a first run. The brand comes from company metadata unless the caller
 * supplies one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Properties;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    public sealed class FrontHostContext : IHostContext
    {
        public string HomeDir { get; }
        public string TempRoot { get; }
        public string AppBrand { get; }
        public int CrmId { get; }
        public bool IsFirstRunToday { get; }

        public FrontHostContext(
            string homeDir,
            string tempRoot,
            int crmId,
            bool isFirstRunToday = true,
            string appBrand = null)
        {
            // Relative or empty paths throw, including the empty result GetCommonPath returns when
            // the two directories share no segment.
            if (!Path.IsPathRooted(homeDir))
            {
                throw new ArgumentException("Argument must be a rooted path", nameof(homeDir));
            }

            HomeDir = homeDir;

            if (!Path.IsPathRooted(tempRoot))
            {
                throw new ArgumentException("Argument must be a rooted path", nameof(tempRoot));
            }

            TempRoot = tempRoot;
            CrmId = crmId;
            // Only null triggers detection; an explicitly passed empty string is kept as is.
            AppBrand = appBrand ?? DetectAppBrand();
            IsFirstRunToday = isFirstRunToday;
        }

        public static FrontHostContext Create(
            IOperationService operations,
            IPluginIntegrationService integrations,
            ILogger<FrontHostContext> logger
        )
        {
            return new FrontHostContext(
                homeDir: GetCommonPath(integrations.GetConfigsDirectoryPath(), integrations.GetDataStorageDirectoryPath()),
                tempRoot: Path.GetTempPath(),
                crmId: GetCrmId(operations, logger),
                isFirstRunToday: GetIsFirstRunToday(logger)
            );
        }

        private static bool GetIsFirstRunToday(ILogger<FrontHostContext> logger)
        {
            // Compares calendar dates only; for example, a stored 23:59 yesterday gives true, and
            // 08:00 today gives false.
            var isFirstRunToday = DateTime.Today != Settings.Default.LastStartupDateTime.Date;
            // Writing the current time on every call makes later calls on the same day return
            // false.
            Settings.Default.LastStartupDateTime = DateTime.Now;
            Settings.Default.Save();

            logger.LogInformation("Is first run today: {IsFirstRunToday}", isFirstRunToday);

            return isFirstRunToday;
        }

        private static int GetCrmId(IOperationService operations, ILogger<FrontHostContext> logger)
        {
            var restaurant = operations.GetHostRestaurant();

            logger.LogInformation("Resolved CrmId: {CrmId}", restaurant.CrmId);

            // The value is logged before the null check, so a missing id still appears in the log
            // before the exception.
            return restaurant.CrmId ?? throw new InvalidOperationException("CrmId is undefined.");
        }

        private static string DetectAppBrand()
        {
            // Tries the API assembly's company attribute, then the process executable's company
            // name, and finally falls back to empty, which BrandProfileFactory.Create rejects.
            return ReadApiAssemblyCompany() ?? ReadMainModuleCompany() ?? string.Empty;
        }

        private static string ReadApiAssemblyCompany()
        {
            return typeof(IFrontPlugin).Assembly
                .GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        }

        private static string ReadMainModuleCompany()
        {
            try
            {
                // Reading MainModule can throw, and any failure here counts as an unknown company.
                return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileVersionInfo.CompanyName;
            }
            catch
            {
                return null;
            }
        }

        private static string GetCommonPath(params string[] entries)
        {
            // Nulls are dropped, and a single remaining path is returned unchanged without being
            // split.
            entries = entries.Where(s => s != null).ToArray();

            switch (entries.Length)
            {
                case 0:
                    throw new InvalidOperationException("Input list is empty or contains only null values");
                case 1:
                    return entries[0];
            }

            // Splitting uses only the primary separator. For example, C:\Front\Configs and
            // C:\Front\Data share [C:, Front], which the code below combines as C:\ and Front into
            // C:\Front.
            var values = entries[0].Split(Path.DirectorySeparatorChar);
            var otherEntries = entries.Skip(1)
                .Select(entry => entry.Split(Path.DirectorySeparatorChar))
                .ToArray();

            // A separator is appended after the drive segment because Path.Combine("C:", "A")
            // yields the drive-relative "C:A"; the empty first segment of a rooted Unix path
            // becomes the root "/" the same way. If no segments are shared the result is empty,
            // and the constructor then rejects it.
            return Path.Combine(values.TakeWhile((segment, i) =>
                    otherEntries.All(s => s.Length > i && segment.Equals(s[i], StringComparison.OrdinalIgnoreCase)))
                .Select((s, i) => s.EndsWith(":") || i == 0 && s.Length == 0 ? $"{s}{Path.DirectorySeparatorChar}" : s)
                .ToArray());
        }
    }
}
