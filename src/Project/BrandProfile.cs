/*
 * Holds the resolved settings for one brand: names copied from a static definition plus file paths
 * built from the host context. Temp paths are specific to the brand folder, while the entities
 * database path depends only on the host's home directory.
 */
using System.IO;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project
{
    public sealed class BrandProfile
    {
        public Brand Brand { get; }
        public string BrandFolder { get; }
        public string ServiceName { get; }
        public string HostExeName { get; }
        public string BizFallbackUri { get; }
        public string TempRoot { get; }
        public string InstallerPath { get; }
        public string EntitiesDbPath { get; }

        /// <summary>
        /// Example: temp root C:\Temp\ and folder Talrodex give TempRoot
        /// C:\Temp\Talrodex\LoyaltyPosAssistant, with PosUpdate.exe inside it.
        /// </summary>
        internal BrandProfile(BrandProfileDefinition definition, IHostContext hostContext)
        {
            Brand = definition.Brand;
            BrandFolder = definition.BrandFolder;
            ServiceName = definition.ServiceName;
            HostExeName = definition.HostExeName;
            BizFallbackUri = definition.BizFallbackUri;
            // Nesting under the brand folder keeps two brands on one machine from sharing the temp
            // directory and installer file.
            TempRoot = Path.Combine(hostContext.TempRoot, BrandFolder, GlobalConst.TempPluginFolder);
            InstallerPath = Path.Combine(TempRoot, GlobalConst.InstallerFileName);
            // Depends only on HomeDir, not on the brand, so every brand points at the same
            // database location.
            EntitiesDbPath = Path.Combine(hostContext.HomeDir, GlobalConst.EntitiesDbRelativePath);
        }
    }
}
