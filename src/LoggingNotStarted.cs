/*
 * Logging exception that carries a numeric error code set when it is constructed.
 */
namespace SyraRex
{
    public class LoggingNotStarted : LoggingException
    {
        public uint ErrorCode { get; internal set; }

        public LoggingNotStarted(uint errorCode)
        {
            this.ErrorCode = errorCode;
        }
    }
}
