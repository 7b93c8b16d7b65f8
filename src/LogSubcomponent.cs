/*
 * LogComponent adds nothing to its event source. LogSubcomponent pairs one with a single keyword
 * bit and a name.
 */
using System.Runtime.CompilerServices;
using SyraRex;
using System.Diagnostics.Tracing;

namespace SyraRex
{
    public class LogComponent : LogEventSource
    {
        public LogComponent()
        {
        }
    };

    public class LogSubcomponent
    {
        string m_name = "Base";
        LogComponent m_component;
        long m_flag;
        public LogComponent Component { get { return m_component; } }
        public EventKeywords Flag { get { return (EventKeywords)m_flag; } }
        public string Name { get { return m_name; }}

        public LogSubcomponent(LogComponent component, int flag, [CallerMemberName]string name = "")
        {
            m_component = component;
            // Bit position to keyword: flag 3 gives 0x8. When no name is passed, the compiler
            // supplies the calling member's name. A blank one becomes the flag's text, e.g. "3".
            m_flag = 1L << flag;
            m_name = string.IsNullOrWhiteSpace(name) ? flag.ToString() : name;
        }
    }
}
