/*
 * Checks the chunked download of the POS installer. The file is fetched in 4 MiB range requests
 * and assembled at the profile's installer path, and a finished file is reused without any
 * request. An interrupted download resumes from the next chunk, while a change in total length
 * drops the saved parts. A file without an Authenticode signature gives null and leaves nothing on
 * disk. Each test drives PrepareInstallerAsync through FakeServer, which records every request so
 * the Range starts can be compared.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Xunit;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    public class InstallerDownloaderTests : TestBase
    {
        private const int ChunkSize = 4 * 1024 * 1024;
        private static readonly Uri InstallerUrl = new Uri("http://127.0.0.1:8780/en-GB/About/DownloadPosInstaller?useRc=False");
        /// <summary>
        /// 2 * 4194304 + 5 = 8388613 bytes, so three ranges are needed, starting at 0, 4194304 and
        /// 8388608, the last carrying only five bytes.
        /// </summary>
        private readonly byte[] installer = SignedInstaller(2 * ChunkSize + 5);

        private string InstallerPath => Profile.InstallerPath;

        /// <summary>
        /// Blocks on Result, so each test runs the whole prepare synchronously before asserting on
        /// files and requests.
        /// </summary>
        private string Prepare(FakeServer server, CancellationToken cancellationToken = default) =>
            Downloader(server).PrepareInstallerAsync(InstallerUrl, "abc", null, cancellationToken).Result;

        /// <summary>
        /// The host shuts down while the second chunk is requested.
        /// </summary>
        private string PrepareInterruptedAfterFirstChunk()
        {
            var shutdown = new CancellationTokenSource();
            return Prepare(
                new FakeServer(request =>
                {
                    // The first range is served. The request for any later chunk cancels the
                    // shared token and throws, as a host shutdown would, so what was saved after
                    // one chunk is left for the next run.
                    if (RangeStart(request) != "0")
                    {
                        shutdown.Cancel();
                        shutdown.Token.ThrowIfCancellationRequested();
                    }

                    return FakeServer.Range(request, installer);
                }),
                shutdown.Token);
        }

        /// <summary>
        /// Each request must carry exactly one range; Single throws otherwise.
        /// </summary>
        private static string RangeStart(HttpRequestMessage request) => request.Headers.Range.Ranges.Single().From.ToString();

        [Fact]
        public void Prepare_SeveralChunks_ArriveWholeThenReusedWithoutRequest()
        {
            var server = new FakeServer(request => FakeServer.Range(request, installer));

            Assert.Equal(InstallerPath, Prepare(server));
            // The expected starts step by ChunkSize: 0, 4194304 and 8388608.
            Assert.Equal(new[] { "0", "4194304", "8388608" }, server.Requests.Select(RangeStart));
            Assert.Equal(installer, File.ReadAllBytes(InstallerPath));

            var again = new FakeServer(request => FakeServer.Range(request, installer));
            Assert.Equal(InstallerPath, Prepare(again));
            // The second prepare finds the finished file and makes no request at all.
            Assert.Empty(again.Requests);
        }

        [Fact]
        public void Prepare_InterruptedAfterChunk_ResumesFromSavedState()
        {
            // An interrupted prepare is expected to return null rather than throw.
            Assert.Null(PrepareInterruptedAfterFirstChunk());

            var second = new FakeServer(request => FakeServer.Range(request, installer));
            Assert.Equal(InstallerPath, Prepare(second));
            // The first chunk is not fetched again; only the two remaining ranges are requested.
            Assert.Equal(new[] { "4194304", "8388608" }, second.Requests.Select(RangeStart));
            Assert.Equal(installer, File.ReadAllBytes(InstallerPath));
        }

        [Fact]
        public void Prepare_TotalLengthChanged_DropsPartsAndStartsOver()
        {
            PrepareInterruptedAfterFirstChunk();
            // ChunkSize + 7 = 4194311 bytes differs from the 8388613 of the interrupted download.
            byte[] changed = SignedInstaller(ChunkSize + 7);

            // The first attempt with the new length gives null and removes the .parts and .json
            // files; only the next attempt starts again from 0.
            Assert.Null(Prepare(new FakeServer(request => FakeServer.Range(request, changed))));
            Assert.False(File.Exists(InstallerPath + ".parts") || File.Exists(InstallerPath + ".json"));

            var server = new FakeServer(request => FakeServer.Range(request, changed));
            Assert.Equal(InstallerPath, Prepare(server));
            Assert.Equal("0", RangeStart(server.Requests[0]));
            Assert.Equal(changed, File.ReadAllBytes(InstallerPath));
        }

        [Fact]
        public void Prepare_NoAuthenticodeSignature_GivesNullAndLeavesNoFiles()
        {
            // A zero-filled array, two ranges long, with no Authenticode signature in it.
            byte[] unsigned = new byte[ChunkSize + 1];

            Assert.Null(Prepare(new FakeServer(request => FakeServer.Range(request, unsigned))));
            // Every file in the installer's folder must be gone, partial state included.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(InstallerPath)));
        }
    }
}
