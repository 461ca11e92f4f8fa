using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Logger
{
    /// <summary>
    /// The product's logger, handing on to log4net. Until SetConfig is called, lines go to the
    /// console with their time and level.
    /// </summary>
    public static class Log
    {
        private static readonly ILog s_log = LogManager.GetLogger(typeof(Log));

        static Log()
        {
            var appender = new ConsoleAppender { Layout = new PatternLayout("%date %-5level %message%newline") };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), appender);
        }

        /// <summary>
        /// Configures log4net from the given file; a relative path is taken from the program's
        /// folder.
        /// </summary>
        public static void SetConfig(string configFile)
        {
            var repository = LogManager.GetRepository(typeof(Log).Assembly);
            repository.ResetConfiguration();
            XmlConfigurator.Configure(repository, new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile)));
        }

        public static void Info(string message) => s_log.Info(message);
        public static void Warn(string message) => s_log.Warn(message);
        public static void Error(string message) => s_log.Error(message);
        public static void Debug(string message) => s_log.Debug(message);
    }
}
