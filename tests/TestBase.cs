/*
 * Sets up what each test class shares: a fresh temp folder per test, a host that logs to a
 * StringWriter, a plug-in context initialized with that host, and a registry cleared before and
 * after each test. Factory members build the plug-in's services from one folder and CRM id, so
 * paths such as the installer path and the entities database match across tests. FakeServer
 * answers HttpClient requests in-process and records them, and FakeClock makes delays instant
 * while moving its time on. FakeTroubleshooter records installer runs, whether called directly or
 * hosted over WCF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.EntityStorage;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project.Infrastructure;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;
using Xunit;

// The tests share the registry folder, the host's temp root and the plug-in's static context.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Tests
{
    /// <summary>
    /// A folder, a host stand-in whose log the tests read, and the registry folder cleared; the
    /// services are joined as DiContainer joins them, with fakes only where a host stands.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected const int CrmId = 1001;
        /// <summary>
        /// A signed executable beside the test assembly; its bytes serve both as the installer and
        /// as the POS service image.
        /// </summary>
        protected static readonly string SignedPePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "PosHost.exe");
        /// <summary>
        /// A new GUID-named folder per test instance, created during field initialization so it
        /// exists before the constructor builds the host inside it.
        /// </summary>
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LoyaltyPosAssistantTests", Guid.NewGuid().ToString("N"))).FullName;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly FrontHost.FrontHost Host;
        /// <summary>
        /// The tests find these loggers' output in LogText, so this provider carries it into the
        /// host's log.
        /// </summary>
        private readonly LoggerFactory loggerFactory = new LoggerFactory(new[] { new PluginContextLoggerProvider() });

        protected TestBase(int? crmId = CrmId)
        {
            // The tests write to the registry: only to a folder of their own.
            Assert.NotNull(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
            // Clearing first means no keys left by an earlier run make a POS look installed.
            ClearRegistry();
            Host = new FrontHost.FrontHost(crmId, Path.Combine(Folder, "Configs"), Path.Combine(Folder, "Data"), Log);
            // The host fills every host role of the plug-in context, and a shutdown request sets
            // the event the tests wait on.
            PluginContext.Initialize(Host, Host, Host, Host.ShutdownRequested.Set);
        }

        /// <summary>
        /// Read under the host's lock, as the plug-in may be writing.
        /// </summary>
        protected string LogText
        {
            get
            {
                lock (Log)
                {
                    return Log.ToString();
                }
            }
        }

        protected ILogger<T> Logger<T>() => loggerFactory.CreateLogger<T>();

        /// <summary>
        /// Both folder arguments are the test folder, so every profile path built from this context
        /// lies under it and is deleted with it.
        /// </summary>
        protected FrontHostContext HostContext(bool isFirstRunToday = true) => new FrontHostContext(Folder, Folder, CrmId, isFirstRunToday, "Talrodex");

        /// <summary>
        /// A new profile on each read, built from the same context values, so its paths match those
        /// the services under test use.
        /// </summary>
        protected BrandProfile Profile => new BrandProfileFactory(HostContext()).Create();

        /// <summary>
        /// Without a clock given, a FakeClock at the current time is used.
        /// </summary>
        protected IBizEndpointProvider Endpoint(ITimeService clock = null) => new FileSystemBizEndpointProvider(Profile, Logger<FileSystemBizEndpointProvider>(), clock ?? new FakeClock());

        /// <summary>
        /// The downloader gets the real AuthenticodeVerifier, so only signed content passes.
        /// </summary>
        protected InstallerDownloader Downloader(HttpMessageHandler server) => new InstallerDownloader(Profile, Logger<InstallerDownloader>(), server, new AuthenticodeVerifier());

        /// <summary>
        /// The endpoint and the service share one clock, so the endpoint's ten-minute cache and the
        /// service's waits see the same time; only the HTTP handler and the troubleshooter are
        /// fakes.
        /// </summary>
        protected PosUpdateService UpdateService(FakeServer server, FakeClock clock, ITroubleshooterClient troubleshooter, bool isFirstRunToday = true)
        {
            FrontHostContext hostContext = HostContext(isFirstRunToday);
            var brands = new BrandProfileFactory(hostContext);
            IBizEndpointProvider endpoint = Endpoint(clock);
            return new PosUpdateService(
                Logger<PosUpdateService>(),
                hostContext,
                new UpdateExecutor(troubleshooter, Logger<UpdateExecutor>()),
                new InstallerUrlProvider(endpoint, Logger<InstallerUrlProvider>()),
                Downloader(server),
                new BizClient(Logger<BizClient>(), server, hostContext, endpoint),
                new PosInstalledVersionProvider(brands, Logger<PosInstalledVersionProvider>()),
                clock);
        }

        protected static void RegisterService(string serviceName, string imagePath)
        {
            // CreateSubKey opens an existing key, so registering a service again overwrites its
            // ImagePath.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
            {
                key.SetValue("ImagePath", imagePath);
            }
        }

        protected static void RegisterMsiProduct(Guid productCode, string version, string publisher)
        {
            // The "B" format gives the braced GUID form used for uninstall key names.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode.ToString("B")))
            {
                key.SetValue("UpgradeCode", GlobalConst.PosMsiUpgradeCode);
                key.SetValue("VersionString", version);
                key.SetValue("Publisher", publisher);
            }
        }

        /// <summary>
        /// The host's entities database under the home folder, holding one settings entity.
        /// </summary>
        protected string CreateEntitiesDb(string settingsXml)
        {
            // Call it at most once per test: a second call would hit CREATE TABLE on a table that
            // already exists.
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, "EntitiesStorage", "Entities")).FullName, "entities.db");
            // With pooling off, no pooled connection holds the file after Dispose, so tests can
            // delete it.
            using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // One row with id 1 of the settings entity type; the XML is bound as a parameter,
                // so quotes in it need no escaping.
                command.CommandText = "CREATE TABLE entities (id TEXT PRIMARY KEY, type TEXT NOT NULL, xml TEXT NOT NULL);"
                    + "INSERT INTO entities VALUES ('1', $type, $xml)";
                command.Parameters.AddWithValue("$type", GlobalConst.BraratroCard51SettingsType);
                command.Parameters.AddWithValue("$xml", settingsXml);
                command.ExecuteNonQuery();
            }

            return path;
        }

        /// <summary>
        /// The signed PE followed by padding up to the given length; the signature still reads.
        /// </summary>
        protected static byte[] SignedInstaller(int length)
        {
            byte[] installer = new byte[length];
            // The PE fills the start and the rest stays zero; a length shorter than the PE makes
            // CopyTo throw.
            File.ReadAllBytes(SignedPePath).CopyTo(installer, 0);
            return installer;
        }

        public virtual void Dispose()
        {
            ClearRegistry();
            // The recursive delete removes the host folders and any database made during the test.
            Directory.Delete(Folder, true);
        }

        private static void ClearRegistry()
        {
            // Passing false makes a missing key tree no error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services", false);
        }
    }

    /// <summary>
    /// The Biz server's HTTP answers: the update info as given, the installer in ranges.
    /// </summary>
    public sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Added before the answer runs, so a request whose answer throws is still recorded.
        /// </summary>
        public List<HttpRequestMessage> Requests { get; } = new List<HttpRequestMessage>();

        public static HttpResponseMessage Json(string json, HttpStatusCode statusCode = HttpStatusCode.OK) =>
            new HttpResponseMessage(statusCode) { Content = new StringContent(json) };

        /// <summary>
        /// The literal Z does not convert the time, so callers must pass UTC; for example noon UTC
        /// gives a time ending T12:00:00Z.
        /// </summary>
        public static HttpResponseMessage UpdateInfo(string signature, DateTime utcTimeToUpdate) =>
            Json($"{{\"signature\":\"{signature}\",\"utcTimeToUpdate\":\"{utcTimeToUpdate:yyyy-MM-ddTHH:mm:ssZ}\"}}");

        public static HttpResponseMessage Range(HttpRequestMessage request, byte[] content)
        {
            // Exactly one range with both ends set is required; Single and Value throw otherwise.
            RangeItemHeaderValue range = request.Headers.Range.Ranges.Single();
            // A range running past the end is cut at the last byte: bytes 8388608 to 12582911 of
            // an 8388613-byte array give five bytes, 8388608 to 8388612.
            long to = Math.Min(range.To.Value, content.Length - 1);
            var part = new ByteArrayContent(content, (int)range.From.Value, (int)(to - range.From.Value + 1));
            // Content-Range carries the full length, which the downloader tests change between
            // runs.
            part.Headers.ContentRange = new ContentRangeHeaderValue(range.From.Value, to, content.Length);
            return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = part };
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The answer runs on the caller's thread, so an exception from it leaves SendAsync
            // directly instead of as a faulted task.
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// A clock whose delays pass at once, moving it on; a cancelled delay ends as Task.Delay's does.
    /// </summary>
    public sealed class FakeClock : ITimeService
    {
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;

        public List<TimeSpan> Delays { get; } = new List<TimeSpan>();

        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            // An already cancelled token gives a cancelled task without recording the delay or
            // moving the time.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled(cancellationToken);
            }

            Delays.Add(delay);
            // Time moves by exactly the delay, so a wait until a target time ends right at it.
            UtcNow += delay;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The Troubleshooter's answer, and the calls it had.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class FakeTroubleshooter(RunApplicationResult.ExecuteApplicationResult result) : ITroubleshooterService, ITroubleshooterClient
    {
        /// <summary>
        /// One string per call, path then arguments then signature, separated by spaces; the tests
        /// match against this form.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();

        public RunApplicationResult RunApplication(string filePath, string arguments, string signature)
        {
            Calls.Add($"{filePath} {arguments} {signature}");
            // Success pairs with code 0 and every other result with 1603.
            return new RunApplicationResult(result, result == RunApplicationResult.ExecuteApplicationResult.Success ? 0 : 1603);
        }
    }
}
