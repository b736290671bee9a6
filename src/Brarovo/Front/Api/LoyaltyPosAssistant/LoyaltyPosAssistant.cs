/*
 * Plugin entry point that starts a background updating service and tears everything down when the
 * host disposes it. The constructor builds the DI container and pushes it and the shutdown token
 * source onto a disposal stack. If the lifetime check passes, it starts the update loop as a task.
 * When that loop returns without being cancelled, the plugin asks the host to shut it down.
 * Dispose cancels the token, waits for the task to finish, then pops and disposes the stack in
 * reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project.Infrastructure;

namespace Brarovo.Front.Api.LoyaltyPosAssistant
{
    [PluginLicenseModuleId(21131401)]
    public class LoyaltyPosAssistant : IFrontPlugin
    {
        /// <summary>
        /// Cancelled first in Dispose so the running loop can observe it, and disposed last because
        /// it was pushed first.
        /// </summary>
        private readonly CancellationTokenSource shutdownTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Stays null when the lifetime check fails or construction throws, which is why Dispose
        /// checks it before waiting.
        /// </summary>
        private readonly Task workingTask;

        /// <summary>
        /// A stack makes Pop dispose in reverse creation order, so the container goes before the
        /// token source it may depend on.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public LoyaltyPosAssistant()
        {
            try
            {
                var diContainer = new DiContainer(PluginContext.Operations, PluginContext.Integration);

                subscriptions.Push(shutdownTokenSource);

                subscriptions.Push(diContainer);
                // On failure the already pushed items remain on the stack, so Dispose still
                // releases them.
                if (!LifetimeValidator.IsValid())
                {
                    PluginContext.Log.Error("Plugin is disabled by lifetime check.");
                    PluginContext.Shutdown();
                    return;
                }

                var backgroundUpdatingService = diContainer.ServiceProvider.GetRequiredService<BackgroundUpdatingService>();
                // The task begins running immediately, and Dispose later blocks on it.
                workingTask = RunUpdateCheck(backgroundUpdatingService, shutdownTokenSource.Token);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to initialize plugin.", e);
                PluginContext.Shutdown();
            }
        }

        internal async Task RunUpdateCheck(BackgroundUpdatingService backgroundService, CancellationToken token)
        {
            await backgroundService.RunAsync(token);

            // Returning without cancellation means the service stopped on its own, so the plugin
            // unloads itself; after a cancel from Dispose no second shutdown is requested.
            if (!token.IsCancellationRequested)
            {
                PluginContext.Shutdown();
            }
        }

        public void Dispose()
        {
            // Must precede the wait below, or GetResult could block until the service stopped by
            // itself.
            shutdownTokenSource.Cancel();

            try
            {
                if (workingTask is not null)
                {
                    // Blocks the disposing thread synchronously; any exception from the loop,
                    // including one raised by cancellation, is logged and not rethrown.
                    workingTask.GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error while waiting for the working task to complete.", e);
            }

            // Each Dispose runs in its own try, so one failing resource does not keep the
            // remaining ones from being released.
            while (subscriptions.Any())
            {
                try
                {
                    subscriptions.Pop().Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    // When plugin is unloaded, method Dispose() can be called from thread of other domain.
                    // Here catch the exception but do not pass it on for to log this situation.
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Error while disposing resources.", e);
                }
            }
        }
    }
}
