// Stand-in for Optimizely CMS 12 (EPiServer.Logging): LogManager and ILogger, writing to the ASP.NET logger (or the console before the host is built).
using System;
using System.Diagnostics;
using EPiServer.ServiceLocation;
using MsLogging = Microsoft.Extensions.Logging;

namespace EPiServer.Logging
{
    public enum Level { Trace, Debug, Information, Warning, Error, Critical }

    public interface ILogger
    {
        /// <summary>
        /// This stub's ILogger has only this one Log method, unlike Optimizely's, which also has
        /// IsEnabled and a generic Log that takes a state, a message formatter and a boundary type.
        /// </summary>
        void Log(Level level, string message, Exception exception);
    }

    public static class LoggerExtensions
    {
        public static void Debug(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Debug, message, exception);
        public static void Information(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Information, message, exception);
        public static void Error(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Error, message, exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new Logger(type.FullName);
        public static ILogger GetLogger() => new Logger(new StackFrame(1).GetMethod()?.DeclaringType?.FullName ?? "EPiServer");

        private sealed class Logger : ILogger
        {
            private readonly string _name;
            public Logger(string name) { _name = name; }

            private MsLogging.ILogger Target =>
                (ServiceLocator.Current?.GetService(typeof(MsLogging.ILoggerFactory)) as MsLogging.ILoggerFactory)?.CreateLogger(_name);

            public void Log(Level level, string message, Exception exception)
            {
                var target = Target;
                if (target != null) MsLogging.LoggerExtensions.Log(target, (MsLogging.LogLevel)level, exception, "{Message}", message);
                else if (level >= Level.Information) Console.Error.WriteLine($"{level}: {_name}: {message}{(exception != null ? Environment.NewLine + exception : "")}");
            }
        }
    }
}
