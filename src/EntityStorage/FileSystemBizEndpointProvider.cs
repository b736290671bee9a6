/*
 * Gets the Biz main server address from the host's entities database. Earlier temporary copies are
 * deleted, a fresh uniquely named copy of the database is made under the profile's temp root, and
 * the copy is opened without connection pooling. The xml column of the settings-type entity is
 * parsed, and the text of one XPath node is taken as the address. GetMainServerAddress wraps this
 * read in a time-based cache, using the injected ITimeService so tests can move the clock. Any
 * exception during the read or the Uri parsing is logged as a warning and turns into the profile's
 * fallback address.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.EntityStorage
{
    /// <summary>
    /// Reads the Biz server address from the settings entity in the host's entities database. The
    /// host keeps that database open, so a temporary copy of it is read and then removed.
    /// </summary>
    public sealed class FileSystemBizEndpointProvider : IBizEndpointProvider
    {
        private readonly BrandProfile profile;
        private readonly ILogger<FileSystemBizEndpointProvider> logger;
        private readonly ITimeService timeService;
        /// <summary>
        /// Null until the first successful read. It is set together with cachedUntilUtc and never
        /// cleared.
        /// </summary>
        private Uri cachedAddress;
        private DateTime cachedUntilUtc;

        public FileSystemBizEndpointProvider(
            BrandProfile profile,
            ILogger<FileSystemBizEndpointProvider> logger,
            ITimeService timeService)
        {
            this.profile = profile;
            this.logger = logger;
            this.timeService = timeService;
        }

        /// <summary>
        /// A resolved address is kept for the cache lifetime; the fallback is not kept, so the next
        /// call reads the database again.
        /// </summary>
        public Uri GetMainServerAddress()
        {
            // If a later read fails, the expired address stays in the field but is not returned,
            // because the time test keeps failing. Each call then reads the database again until
            // one succeeds.
            if (cachedAddress != null && timeService.UtcNow < cachedUntilUtc)
            {
                return cachedAddress;
            }

            try
            {
                // Besides read errors, a relative or malformed address makes new Uri throw, which
                // also ends in the fallback.
                cachedAddress = new Uri(ReadMainServerAddress());
                // The expiry is counted from after the read, so time spent copying the database
                // does not shorten it.
                cachedUntilUtc = timeService.UtcNow + GlobalConst.BizEndpointCacheLifetime;
                logger.LogInformation("Main server address resolved: {Address}.", cachedAddress);
                return cachedAddress;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read main server address from {EntitiesDbPath}, using fallback {FallbackUri}.", profile.EntitiesDbPath, profile.BizFallbackUri);
                // The fallback string is parsed on every failed call; an exception here leaves
                // this method.
                return new Uri(profile.BizFallbackUri);
            }
        }

        private string ReadMainServerAddress()
        {
            // Creating an existing directory does nothing, so this is safe on every call.
            Directory.CreateDirectory(profile.TempRoot);
            // These are copies an earlier call left behind. If deleting one throws, the read stops
            // here and the caller uses the fallback.
            foreach (string staleCopy in Directory.GetFiles(profile.TempRoot, GlobalConst.EntitiesDbTempCopyPattern))
            {
                File.Delete(staleCopy);
            }

            // Format "N" gives 32 hex digits without hyphens, so each call gets its own name and
            // File.Copy, which does not overwrite, finds no existing target.
            string copyPath = Path.Combine(
                profile.TempRoot,
                GlobalConst.EntitiesDbTempCopyPrefix + Guid.NewGuid().ToString("N") + GlobalConst.EntitiesDbTempCopyExtension);
            File.Copy(profile.EntitiesDbPath, copyPath);
            try
            {
                string settingsXml;
                // Without pooling, disposing the connection releases the file, so the finally
                // block can delete the copy.
                using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copyPath, Pooling = false }.ToString()))
                {
                    connection.Open();
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT xml FROM entities WHERE type = $type";
                        command.Parameters.AddWithValue("$type", GlobalConst.BraratroCard51SettingsType);
                        // ExecuteScalar yields the first column of the first row, so only one
                        // entity is used if several match. Both a missing row (null) and a NULL
                        // xml value (DBNull) fail the "as string" cast and throw.
                        settingsXml = command.ExecuteScalar() as string
                            ?? throw new InvalidDataException($"No entity of type {GlobalConst.BraratroCard51SettingsType}.");
                    }
                }

                var document = new XmlDocument();
                // Malformed XML throws XmlException here, which the caller turns into the
                // fallback.
                document.LoadXml(settingsXml);
                // A missing node gives null and the exception below. Trim removes whitespace or
                // line breaks around the address in the node's text.
                return document.SelectSingleNode(GlobalConst.MainServerAddressNodeXPath)?.InnerText.Trim()
                    ?? throw new InvalidDataException($"No node {GlobalConst.MainServerAddressNodeXPath} in the settings entity.");
            }
            finally
            {
                // This runs after the connection above is disposed, on success and on failure
                // alike.
                File.Delete(copyPath);
            }
        }
    }
}
