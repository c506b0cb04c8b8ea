/*
 * Sends messages to log4net and loads its configuration from the application config when
 * constructed. Each level method checks log4net's matching enabled flag first. The message-only
 * Error and Warn overloads pass a null exception to their two-argument forms.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Config;

namespace Velnovio.Logging
{
    public class Logger : ILogger
    {
        /// <summary>
        /// Static, so every instance shares one log4net logger named after the Logger type.
        /// </summary>
        protected static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string _source = String.Empty;

        public Logger()
        {
            // Runs on each construction and reloads the log4net settings.
            XmlConfigurator.Configure();
        }

        public void Error(string message, Exception ex)
        {
            if (_log.IsErrorEnabled)
            {
                // A null exception, as passed by Error(message), logs the message alone.
                if (ex != null)
                    _log.Error(message, ex);
                else
                    _log.Error(message);
            }
        }

        public void Error(string message)
        {
            Error(message, null);
        }

        public void Warn(string message, Exception ex)
        {
            if (_log.IsWarnEnabled)
            {
                if (ex != null)
                    _log.Warn(message, ex);
                else
                    _log.Warn(message);
            }
        }

        public void Warn(string message)
        {
            Warn(message, null);
        }

        public void Info(string message)
        {
            if (_log.IsInfoEnabled)
            {
                _log.Info(message);
            }
        }

        public void Debug(string message)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(message);
            }
        }
    }   
}
