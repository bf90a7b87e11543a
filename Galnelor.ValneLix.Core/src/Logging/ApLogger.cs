/*
 * Wraps an NLog logger behind Error and Info methods and sends every write through Execute.
 * Execute catches SQL exceptions raised while logging and records them in the Windows event log
 * instead. The logger comes from NLog's class-based lookup or from a lookup by name. If the named
 * lookup throws a configuration exception, _logger stays null and later writes do nothing.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using NLog;

namespace Galnelor.ValneLix.Core.Logging
{
    public class ApLogger : IApLogger
    {
        /// <summary>
        /// Stays null when the named constructor fails, so both Log overloads use ?. and then skip
        /// the call.
        /// </summary>
        protected Logger _logger; 
        public ApLogger()
        {
            _logger = LogManager.GetCurrentClassLogger();
        }

        public ApLogger(string loggerName)
        {
            try
            {
                _logger = LogManager.GetLogger(loggerName);
            }
            catch (NLogConfigurationException ex)
            {

                EventLog.WriteEntry("ValneLix", $"NLog does not seem to be configured properly.Verify the database configuration and SQL server permissions. Error: {ex}", EventLogEntryType.Error);
            }
            
        }

        /// <summary>
        /// Catches only SqlException; any other exception from the log call reaches the caller.
        /// </summary>
        private void Execute(Action logExecutor)
        {
                try
                {
                    logExecutor.Invoke();
                }
                catch (SqlException e)
                {
                    // Writing to the event log under the ValneLix source can itself throw if that
                    // source is not registered.
                    EventLog.WriteEntry("ValneLix", $"Error when trying to create a log entry. Error: {e}", EventLogEntryType.Error);
                }
        }

        protected void Log(string message, LogLevel level)
        {
            Execute(() => _logger?.Log(level, message));
        }

        protected void Log(Exception exception, LogLevel level, string message = "")
        {
            Execute(() =>_logger?.Log(level, exception, message));
        }

        public void Error(string message)
        {
            Log(message, LogLevel.Error);
        }

        public void Error(Exception exception, string message = "")
        {
            Log(exception, LogLevel.Error, message);
        }

        public void Info(string message)
        {
            Log(message, LogLevel.Info);
        }
    }
}
