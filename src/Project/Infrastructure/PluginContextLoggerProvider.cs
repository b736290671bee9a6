/*
 * Routes Microsoft.Extensions.Logging output from the container into PluginContext.Log. The
 * provider hands out a new logger for each category and ignores the category name. Each logger
 * maps log levels onto the plugin log's Info, Warn and Error calls, and scopes are not supported.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project.Infrastructure
{
    internal sealed class PluginContextLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new PluginContextLogger();

        public void Dispose()
        {
        }

        private sealed class PluginContextLogger : ILogger
        {
            /// <summary>
            /// Returning null means callers of BeginScope get no scope object, and scope state
            /// never reaches the output.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state) => null;

            /// <summary>
            /// Every level except None is enabled, so Trace and Debug messages are also written.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(
                LogLevel logLevel,
                EventId eventId,
                TState state,
                Exception exception,
                Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }

                string message = formatter(state, exception);
                switch (logLevel)
                {
                    // An exception passed with an Information entry is not included in the output.
                    case LogLevel.Information:
                        PluginContext.Log.Info(message);
                        break;
                    case LogLevel.Warning:
                        if (exception != null)
                        {
                            // Warn takes only text, so the exception's ToString, including its
                            // stack trace, is appended on a new line.
                            message = $"{message}{Environment.NewLine}{exception}";
                        }

                        PluginContext.Log.Warn(message);
                        break;
                    case LogLevel.Error:
                    case LogLevel.Critical:
                        if (exception != null)
                        {
                            PluginContext.Log.Error(message, exception);
                        }
                        else
                        {
                            PluginContext.Log.Error(message);
                        }
                        break;
                    default:
                        // Trace and Debug end up here and are written as Info with the level name
                        // prefixed, for example "Debug: Connected".
                        PluginContext.Log.Info($"{logLevel}: {message}");
                        break;
                }
            }
        }
    }
}
