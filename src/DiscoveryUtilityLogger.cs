/*
 * Rolling file appender for log4net that passes each event unchanged to the base appender.
 */
using log4net.Appender;
using log4net.Core;

namespace DiscoveryUtilityUI
{
    class DiscoveryUtilityLogger : RollingFileAppender
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            base.Append(loggingEvent);
        }

    }
}
