/*
 * Prepares the installer from a URL for a given signature, with an optional target path, and
 * deletes installer files.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
    public interface IInstallerDownloader
    {
        Task<string> PrepareInstallerAsync(Uri installerUrl, string signature, string installerPath = null, CancellationToken cancellationToken = default);

        void DeleteInstallerFiles();
    }
}
