using log4net;
using log4net.Config;

namespace galbeno.gov.selrodex.smartcard.SCardReadWebApi
{
    /// <summary>
    /// EmbedIO's ILog over log4net, which the rest of the project logs with. log4net takes its
    /// settings from the log4net section of App.config.
    /// </summary>
    static class Logger
    {
        static Logger()
        {
            XmlConfigurator.Configure();
        }

        public static Unosquare.Labs.EmbedIO.Log.ILog For<T>()
        {
            return new Log4NetLog(LogManager.GetLogger(typeof(T)));
        }

        public static void Shutdown()
        {
            LogManager.Shutdown();
        }

        private class Log4NetLog : Unosquare.Labs.EmbedIO.Log.ILog
        {
            private readonly ILog log;

            public Log4NetLog(ILog log)
            {
                this.log = log;
            }

            public void InfoFormat(string format, params object[] args) => log.InfoFormat(format, args);

            public void ErrorFormat(string format, params object[] args) => log.ErrorFormat(format, args);

            public void DebugFormat(string format, params object[] args) => log.DebugFormat(format, args);
        }
    }
}
