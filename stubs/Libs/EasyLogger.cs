// Stand-in for the Easy.Logger library (Easy.Logger, Easy.Logger.Interfaces): only the members the
// project calls, handing every call on to log4net.
using System;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Core;
using Easy.Logger.Interfaces;

namespace Easy.Logger.Interfaces
{
    /// <summary>
    /// Each logger from Log4NetService.Instance wraps the log4net logger of that name in this
    /// assembly's repository, and each call maps to the log4net level of the same name.
    /// </summary>
    public interface IEasyLogger
    {
        void Trace(object message);
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
        void Fatal(object message);
    }

    public interface ILogService
    {
        IEasyLogger GetLogger(string loggerName);
        void Configure(FileInfo configFile);
    }
}

namespace Easy.Logger
{
    public sealed class Log4NetService : ILogService
    {
        public static Log4NetService Instance { get; } = new Log4NetService();

        private Log4NetService() { }

        public IEasyLogger GetLogger(string loggerName) => new Log4NetAdapter(LogManager.GetLogger(typeof(Log4NetService).Assembly, loggerName));

        public void Configure(FileInfo configFile) => XmlConfigurator.Configure(LogManager.GetRepository(typeof(Log4NetService).Assembly), configFile);
    }

    internal sealed class Log4NetAdapter : IEasyLogger
    {
        private readonly ILog log;

        internal Log4NetAdapter(ILog log) { this.log = log; }

        public void Trace(object message) => log.Logger.Log(typeof(Log4NetAdapter), Level.Trace, message, null);
        public void Debug(object message) => log.Debug(message);
        public void Info(object message) => log.Info(message);
        public void Warn(object message) => log.Warn(message);
        public void Error(object message) => log.Error(message);
        public void Fatal(object message) => log.Fatal(message);
    }
}
