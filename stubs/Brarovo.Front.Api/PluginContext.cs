// Stand-in for the front host's plug-in API: only the members the plug-in calls, and the
// Initialize call through which the host stand-in (stubs/FrontHost) or a test hands them in.
using System;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    public interface IRestaurant
    {
        int? CrmId { get; }
    }

    public interface IOperationService
    {
        IRestaurant GetHostRestaurant();
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();

        string GetDataStorageDirectoryPath();
    }

    public static class PluginContext
    {
        private static Action shutdown;

        public static IOperationService Operations { get; private set; }

        public static IPluginIntegrationService Integration { get; private set; }

        public static ILog Log { get; private set; }

        public static void Initialize(IOperationService operations, IPluginIntegrationService integration, ILog log, Action shutdownAction)
        {
            Operations = operations;
            Integration = integration;
            Log = log;
            shutdown = shutdownAction;
        }

        public static void Shutdown()
        {
            shutdown();
        }
    }
}

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>
    /// The licence module the host checks the plug-in against; plain metadata here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}
