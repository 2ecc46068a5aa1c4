// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers):
// routes the static Logger to Serilog.
namespace Braroro.Elvovia.TC.Libs.Logging.Serilog
{
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using global::Serilog;
    using global::Serilog.Events;

    public static class SerilogDependencyFactoryExtensions
    {
        /// <summary>Routes Logger to Serilog: console plus Logger.LogFilePath (in the AppDomain base directory); registers Serilog.ILogger.</summary>
        public static IDependencyFactory UseSerilog(this IDependencyFactory dependencyFactory) =>
            dependencyFactory.AddRegistration(f =>
            {
                var log = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.Console()
                    .WriteTo.File(Logger.LogFilePath, shared: true)
                    .CreateLogger();
                Log.Logger = log;
                Logger.Writer = (level, message, exception) => log.Write(ToSerilog(level), exception, "{Message:l}", message);
                f.RegisterInstance<ILogger>(log);
            });

        private static LogEventLevel ToSerilog(LogLevel level) =>
            level == LogLevel.Debug ? LogEventLevel.Debug
            : level == LogLevel.Info ? LogEventLevel.Information
            : level == LogLevel.Warn ? LogEventLevel.Warning
            : LogEventLevel.Error;
    }
}
