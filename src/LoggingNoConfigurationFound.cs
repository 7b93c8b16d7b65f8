/*
 * Parameterless logging exception; only its type tells it apart from the others.
 */
namespace SyraRex
{
    public class LoggingNoConfigurationFound : LoggingException
    {
        public LoggingNoConfigurationFound() { }
    }
}
