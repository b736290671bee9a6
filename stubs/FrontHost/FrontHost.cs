// Stand-in for the front host, the program that loads this plug-in. It does the host's part and
// no more: it hands the plug-in its context (restaurant, folders, log, shutdown), creates the
// plug-in from its assembly and disposes it when asked to shut down or on Enter / Ctrl+C.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.FrontHost
{
    public sealed class FrontHost : IOperationService, IRestaurant, IPluginIntegrationService, ILog
    {
        private const string PluginAssemblyFileName = "Brarovo.Front.Api.LoyaltyPosAssistant.dll";
        private readonly string configsPath;
        private readonly string dataPath;
        private readonly TextWriter log;

        public FrontHost(int? crmId, string configsPath, string dataPath, TextWriter log)
        {
            CrmId = crmId;
            this.configsPath = configsPath;
            this.dataPath = dataPath;
            this.log = log;
        }

        public int? CrmId { get; }

        public ManualResetEventSlim ShutdownRequested { get; } = new ManualResetEventSlim();

        public static int Main(string[] args)
        {
            string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
            string crmId = Option("--crm-id");
            var host = new FrontHost(crmId == null ? (int?)null : int.Parse(crmId), Option("--configs"), Option("--data"), Console.Out);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                host.ShutdownRequested.Set();
            };
            Task.Run(() =>
            {
                if (Console.ReadLine() != null)
                {
                    host.ShutdownRequested.Set();
                }
            });

            IFrontPlugin plugin = host.LoadPlugin();
            // The plug-in may ask for shutdown from its constructor or its working task; it is
            // disposed here, on the main thread, never inside that call.
            host.ShutdownRequested.Wait();
            plugin.Dispose();
            return 0;
        }

        public IFrontPlugin LoadPlugin()
        {
            PluginContext.Initialize(this, this, this, ShutdownRequested.Set);
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginAssemblyFileName));
            Type pluginType = assembly.GetExportedTypes().Single(type => typeof(IFrontPlugin).IsAssignableFrom(type));
            return (IFrontPlugin)Activator.CreateInstance(pluginType);
        }

        public IRestaurant GetHostRestaurant() => this;

        public string GetConfigsDirectoryPath() => configsPath;

        public string GetDataStorageDirectoryPath() => dataPath;

        public void Info(string message) => Write("INFO", message, null);

        public void Warn(string message) => Write("WARN", message, null);

        public void Error(string message) => Write("ERROR", message, null);

        public void Error(string message, Exception exception) => Write("ERROR", message, exception);

        private void Write(string level, string message, Exception exception)
        {
            lock (log)
            {
                log.WriteLine(exception == null ? $"{level} {message}" : $"{level} {message}{Environment.NewLine}{exception}");
            }
        }
    }
}
