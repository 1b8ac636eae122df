/*
 * Static log4net wrapper configured once from the application config file on first use. Only DEBUG
 * messages are written, and every other level is dropped.
 */
using log4net;
using log4net.Config;
using System;

namespace DiscoveryUtilityUI
{
    class Logger
    {
        private static readonly ILog logger;
        static Logger()
        {
            logger = LogManager.GetLogger(typeof(Logger)); //Get an Instance of logger
            XmlConfigurator.Configure();//Configure it
        }

        public static void WriteToLog(ELogLevel logLevel, string log)
        {
            if (logLevel.Equals(ELogLevel.DEBUG))
            {
                logger.Debug(log);
            }
        }
    }
}
