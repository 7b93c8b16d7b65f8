/*
 * Base type for the logging exceptions here; it carries no message or data.
 */
using System;

namespace SyraRex
{
    public class LoggingException : Exception
    {
        public LoggingException() { }
    }
}
