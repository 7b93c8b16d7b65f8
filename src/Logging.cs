/*
 * Maps each public call to a fixed EventLevel and forwards it to a Write on a log component.
 * Overloads taking a LogComponent pair that level with a shared default keyword flag and
 * subcomponent name. Subcomponent overloads pass their own component, flag and name instead.
 * Message overloads pass a format string and arguments, while exception and bare overloads pass
 * the caller's line number, filled in by the compiler. Two queries ask the component whether
 * Informational or Verbose output is enabled for a subcomponent's flag, and no state is kept
 * beyond two constants.
 */
using System;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace SyraRex
{
    public static class Logging
    {
        /// <summary>
        /// Every LogComponent overload sends these same keyword bits, so their writes can't be told
        /// apart from each other by flag.
        /// </summary>
        const EventKeywords defaultFlag = (EventKeywords)1;
        /// <summary>
        /// Reported as the subcomponent name whenever a bare component is passed.
        /// </summary>
        const string defaultSubComponentName = "Base";

        /// <summary>
        /// Logs a Verbose entry carrying only the call site's line number; leave the argument out
        /// so the compiler supplies the real line.
        /// </summary>
        public static void SoldaTor(LogComponent ev, [CallerLineNumber] uint sourceLineNumber = 0)
        {
            ev.Write(EventLevel.Verbose, defaultFlag, defaultSubComponentName, sourceLineNumber);
        }

        public static void SoldaTor(LogSubcomponent ev, [CallerLineNumber] uint sourceLineNumber = 0)
        {
            ev.Component.Write(EventLevel.Verbose, ev.Flag, ev.Name, sourceLineNumber);
        }

        /// <summary>
        /// The bare and message overloads share this name; a call with a string binds here, and a
        /// call without one binds to the line-number overload.
        /// </summary>
        public static void SoldaTor(LogComponent ev, String msg, params object[] args)
        {
            ev.Write(EventLevel.Verbose, defaultFlag, defaultSubComponentName, msg, args);
        }

        public static void SoldaTor(LogSubcomponent ev, String msg, params object[] args)
        {
            ev.Component.Write(EventLevel.Verbose, ev.Flag, ev.Name, msg, args);
        }

        public static void SoldaTorInformation(LogComponent ev, String msg, params object[] args)
        {
            ev.Write(EventLevel.Informational, defaultFlag, defaultSubComponentName, msg, args);
        }

        public static void SoldaTorInformation(LogSubcomponent ev, String msg, params object[] args)
        {
            ev.Component.Write(EventLevel.Informational, ev.Flag, ev.Name, msg, args);
        }

        /// <summary>
        /// This is the only Informational exception overload, and it takes just a subcomponent.
        /// </summary>
        public static void SoldaTorInformation(LogSubcomponent ev, Exception ex, [CallerLineNumber] uint sourceLineNumber = 0)
        {
            ev.Component.Write(EventLevel.Informational, ev.Flag, ev.Name, ex, sourceLineNumber);
        }

        public static void SoldaTorWarning(LogComponent ev, String msg, params object[] args)
        {
            ev.Write(EventLevel.Warning, defaultFlag, defaultSubComponentName, msg, args);
        }

        public static void SoldaTorWarning(LogSubcomponent ev, String msg, params object[] args)
        {
            ev.Component.Write(EventLevel.Warning, ev.Flag, ev.Name, msg, args);
        }

        public static void SoldaTorError(LogComponent ev, String msg, params object[] args)
        {
            ev.Write(EventLevel.Error, defaultFlag, defaultSubComponentName, msg, args);
        }

        public static void SoldaTorError(LogSubcomponent ev, String msg, params object[] args)
        {
            ev.Component.Write(EventLevel.Error, ev.Flag, ev.Name, msg, args);
        }

        /// <summary>
        /// Exception overloads pass the exception and caller line instead of a format string and
        /// arguments.
        /// </summary>
        public static void SoldaTorError(LogComponent ev, Exception ex, [CallerLineNumber] uint sourceLineNumber = 0)
        {
            ev.Write(EventLevel.Error, defaultFlag, defaultSubComponentName, ex, sourceLineNumber);
        }

        public static void SoldaTorError(LogSubcomponent ev, Exception ex, [CallerLineNumber] uint sourceLineNumber = 0)
        {
            ev.Component.Write(EventLevel.Error, ev.Flag, ev.Name, ex, sourceLineNumber);
        }

        public static void SoldaTorFatal(LogComponent ev, String msg, params object[] args)
        {
            // Fatal is written at EventLevel.Critical, the most severe level passed here.
            ev.Write(EventLevel.Critical, defaultFlag, defaultSubComponentName, msg, args);
        }

        public static void SoldaTorFatal(LogSubcomponent ev, String msg, params object[] args)
        {
            ev.Component.Write(EventLevel.Critical, ev.Flag, ev.Name, msg, args);
        }

        public static void SoldaTorFatal(LogComponent ev, Exception ex, [CallerLineNumber] uint sourceLineNumber = 0)
        {
            ev.Write(EventLevel.Critical, defaultFlag, defaultSubComponentName, ex, sourceLineNumber);
        }

        public static void SoldaTorFatal(LogSubcomponent ev, Exception ex, [CallerLineNumber] uint sourceLineNumber = 0)
        {
            ev.Component.Write(EventLevel.Critical, ev.Flag, ev.Name, ex, sourceLineNumber);
        }

        /// <summary>
        /// Asks only about the Informational level for this subcomponent's flag; there are no
        /// checks for a bare component or for the Warning, Error or Fatal levels.
        /// </summary>
        public static Boolean IsSoldaTorInformationEnabled(LogSubcomponent ev)
        {
            return ev.Component.IsLogEnabled(EventLevel.Informational, ev.Flag);
        }

        public static Boolean IsSoldaTorVerboseEnabled(LogSubcomponent ev)
        {
            return ev.Component.IsLogEnabled(EventLevel.Verbose, ev.Flag);
        }
    }
}
