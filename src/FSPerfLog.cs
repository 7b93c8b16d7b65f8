using SyraRex;
using System;
using System.Diagnostics;

namespace SyraRex
{
    /// <summary>
    /// Use to log performance information, such as how long it took to execute a piece of code.
    /// If this class is created and disposed, and the specified max time is exceeded, a message is logged
    /// at the information log level
    /// </summary>
    public class FSPerfLog : IDisposable
    {
        Stopwatch _stopwatch;
        TimeSpan _maxTime;
        LogSubcomponent _logSubcomponent;
        string _logMessage;

        /// <summary>
        /// Creates a PerfLog object. When the object is disposed, will log a message if maxTime is exceeded.
        /// </summary>
        public FSPerfLog(TimeSpan maxTime, LogSubcomponent logSubcomponent, string logMessage, params object[] args)
        {
            Init(maxTime, logSubcomponent, string.Format(logMessage, args));
        }

        /// <summary>
        /// Creates a PerfLog object. When the object is disposed, will log a message if maxTime is exceeded.
        /// </summary>
        public FSPerfLog(TimeSpan maxTime, LogSubcomponent logSubcomponent, string logMessage)
        {
            Init(maxTime, logSubcomponent, logMessage);
        }

        private void Init(TimeSpan maxTime, LogSubcomponent logSubcomponent, string logMessage)
        {
            if (Logging.IsSoldaTorInformationEnabled(logSubcomponent))
            {
                _stopwatch = Stopwatch.StartNew();
                _maxTime = maxTime;
                _logSubcomponent = logSubcomponent;
                _logMessage = logMessage;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (_stopwatch == null)
                        return;

                    _stopwatch.Stop();
                    if (_stopwatch.Elapsed >= _maxTime)
                    {
                        Logging.SoldaTorInformation(_logSubcomponent, "PerfLog {0}ms > {1}ms: {2}",
                            Convert.ToInt32(_stopwatch.Elapsed.TotalMilliseconds), Convert.ToInt32(_maxTime.TotalMilliseconds), _logMessage);
                    }
                }
                disposed = true;
            }
        }

        #endregion
    }
}
