/*
 * Builds the service provider that wires logging and the POS update services together from two
 * caller-supplied services and an optional host context. The constructor registers everything as a
 * singleton and then builds the provider with validation, so construction fails at once if any
 * registration cannot be resolved. Dispose later releases what the provider created.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.EntityStorage;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using System.Net.Http;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project.Infrastructure
{
    /// <summary>
    /// Сборка <see cref="ServiceProvider"/>: DI для логирования и сервисов обновления POS.
    /// </summary>
    internal class DiContainer : IDisposable
    {
        /// <summary>
        /// Root provider for all services; because every registration is a singleton, callers can
        /// resolve directly from it without creating scopes.
        /// </summary>
        public ServiceProvider ServiceProvider { get; }

        internal DiContainer(
                IOperationService operations,
                IPluginIntegrationService integrations,
                IHostContext hostContext = null)
        {
            IServiceCollection services = new ServiceCollection();
            RegisterServices(services, operations, integrations, hostContext);
            // ValidateOnBuild makes BuildServiceProvider check every registration up front and
            // throw if a constructor dependency is missing, instead of failing at first
            // resolution. ValidateScopes rejects scoped services resolved from the root provider.
            ServiceProvider = services.BuildServiceProvider(new ServiceProviderOptions
            {
                ValidateScopes = true,
                ValidateOnBuild = true
            });
        }

        private static void RegisterServices(
            IServiceCollection services,
            IOperationService operations,
            IPluginIntegrationService integrations,
            IHostContext hostContext)
        {
            services.AddLogging(logging =>
            {
                // Default providers are removed so that log entries go only through the plugin
                // context logger.
                logging.ClearProviders();
                logging.AddProvider(new PluginContextLoggerProvider());
            });
            // The caller's instances are registered as they are, under their interface types; the
            // provider does not dispose instances it was handed rather than created.
            services.AddSingleton(operations);
            services.AddSingleton(integrations);
            // Created by the provider's factory, so it is disposed together with the
            // ServiceProvider.
            services.AddSingleton<HttpMessageHandler>(_ => new HttpClientHandler());
            // A supplied host context wins. When it is null, the factory runs on the first
            // resolution of IHostContext and takes its logger from this same container, so the
            // logging registration above must be in place.
            services.AddSingleton<IHostContext>(sp => hostContext ?? FrontHostContext.Create(
                                operations,
                                integrations,
                                sp.GetRequiredService<ILogger<FrontHostContext>>()));
            services.AddSingleton<BrandProfileFactory>();
            // The factory produces the profile once, and all later consumers share that same
            // instance.
            services.AddSingleton<BrandProfile>(sp => sp.GetRequiredService<BrandProfileFactory>().Create());
            services.AddSingleton<IPosInstalledVersionProvider, PosInstalledVersionProvider>();
            services.AddSingleton<IBizEndpointProvider, FileSystemBizEndpointProvider>();
            services.AddSingleton<ITroubleshooterClient, WcfTroubleshooterClient>();
            services.AddSingleton<IInstallerDownloader, InstallerDownloader>();
            services.AddSingleton<IBizClient, BizClient>();
            services.AddSingleton<IAuthenticodeVerifier, AuthenticodeVerifier>();
            services.AddSingleton<ITimeService, TimeService>();
            services.AddSingleton<InstallerUrlProvider>();
            services.AddSingleton<IUpdateExecutor, UpdateExecutor>();
            services.AddSingleton<BackgroundUpdatingService>();
            services.AddSingleton<IPosUpdateService, PosUpdateService>();
        }

        public void Dispose()
        {
            try
            {
                // Exceptions thrown while disposing the provider or its singletons are swallowed,
                // so teardown never throws to the caller.
                ServiceProvider.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
