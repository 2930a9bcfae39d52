using log4net;
using System;

// log4net reads its configuration from the exe's .config file (App.config).
[assembly: log4net.Config.XmlConfigurator(Watch = false)]

namespace OmniaWCMService
{
    /// <summary>
    /// logger class
    /// </summary>
    public sealed class Logger
    {
        /// <summary>
        /// specified event types enumerator
        /// </summary>
        public enum EventType
        {
            /// <summary>
            /// critical failure enumerator
            /// </summary>
            Fatal,
            /// <summary>
            /// not critical but significant failure enumerator
            /// </summary>
            Error,
            /// <summary>
            /// unusual, but expected behavior enumerator
            /// </summary>
            Warning,
            /// <summary>
            /// normal behavior enumerator
            /// </summary>
            Info,
            /// <summary>
            /// output for developers enumerator
            /// </summary>
            Debug
        }

        /// <summary>
        /// private log file instance
        /// </summary>
        private ILog log;

        /// <summary>
        /// constructor
        /// </summary>
        public Logger()
        {
            // Every Logger uses the log4net logger named "Logger", so that logger's configured
            // level (or the root level) decides which calls return true.
            log = LogManager.GetLogger("Logger");
        }

        /// <summary>
        /// The shared logger instance
        /// </summary>
        private static Logger instance;

        /// <summary>
        /// log instance property
        /// </summary>
        public static Logger Instance
        {
            get
            {                
                // The instance is created on first access. The public constructor still allows
                // other instances, and they share the same named log4net logger.
                if (instance == null)
                {
                    instance = new Logger();
                }
                return instance;
            }
            
        }

        /// <summary>
        /// logs the message with Debug level
        /// </summary>
        /// <param name="what">message to write</param>
        /// <param name="ex">optional exception</param>
        /// <param name="formatArguments">optional format arguments</param>
        /// <returns>true if file was written</returns>
        public bool Debug(string what, Exception ex = null, params object[] formatArguments)
        {
            // Formatting happens only when the level is enabled, so a disabled level skips the
            // formatting cost and never throws on a bad format string.
            if (log.IsDebugEnabled)
            {
                // Format arguments follow the exception, so callers pass null for ex before them.
                // An Exception given second binds to ex, not to a placeholder. With no arguments,
                // what is logged as it is, braces included.
                this.log.Debug(Format(what, formatArguments), ex);
                // True means the level was enabled and the message was handed to log4net.
                return true;
            }
            return false;
        }

        /// <summary>
        /// logs the message with Info level
        /// </summary>
        /// <param name="what">message to write</param>
        /// <param name="ex">optional exception</param>
        /// <param name="formatArguments">optional format arguments</param>
        /// <returns>true if file was written</returns>
        public bool Info(string what, Exception ex = null, params object[] formatArguments)
        {
            if (log.IsInfoEnabled)
            {
                this.log.Info(Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// logs the message with Warning level
        /// </summary>
        /// <param name="what">message to write</param>
        /// <param name="ex">optional exception</param>
        /// <param name="formatArguments">optional format arguments</param>
        /// <returns>true if file was written</returns>
        public bool Warning(string what, Exception ex = null, params object[] formatArguments)
        {
            if (log.IsWarnEnabled)
            {
                this.log.Warn(Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// logs the message with Error level
        /// </summary>
        /// <param name="what">message to write</param>
        /// <param name="ex">optional exception</param>
        /// <param name="formatArguments">optional format arguments</param>
        /// <returns>true if file was written</returns>
        public bool Error(string what, Exception ex = null, params object[] formatArguments)
        {
            if (log.IsErrorEnabled)
            {
                this.log.Error(Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// logs the message with Fatal level
        /// </summary>
        /// <param name="what">message to write</param>
        /// <param name="ex">optional exception</param>
        /// <param name="formatArguments">optional format arguments</param>
        /// <returns>true if file was written</returns>
        public bool Fatal(string what, Exception ex = null, params object[] formatArguments)
        {
            if (log.IsFatalEnabled)
            {
                this.log.Fatal(Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The message with its format arguments put in. A message given no arguments is kept as
        /// it is, so a brace from an exception message or a query is no format item.
        /// </summary>
        internal static string Format(string what, object[] formatArguments)
        {
            return formatArguments.Length == 0 ? what : string.Format(what, formatArguments);
        }
    }
}
