/*
 * Levels run from Always at 0 to Verbose at 5, and a higher number means more detail. Values 1 to
 * 5 follow EventLevel's numbering, and Always takes the value that EventLevel gives LogAlways.
 */
namespace SyraRex
{
    public enum TraceEventLevel {
        /// <summary>
        /// Zero is this enum's default value, so an uninitialized TraceEventLevel reads as Always.
        /// </summary>
        Always = 0,
        //
        // Summary:
        //     This level corresponds to an error that indicates a system crash or an immediate
        //     data loss.
        Critical = 1,
        //
        // Summary:
        //     This level corresponds to any error that is not inherently critical, but prevents
        //     a requested operation from being completed successfully.
        Error = 2,
        //
        // Summary:
        //     This level corresponds to a warning event. For example, an event that is logged
        //     when disk space for the log is running low.
        Warning = 3,
        //
        // Summary:
        //     This level corresponds to an informational event, such as an application that
        //     is starting, stopping, or encountering a significant transition.
        Informational = 4,
        //
        // Summary:
        //     This level corresponds to the most detailed informational events, such as entering
        //     and exiting methods.
        Verbose = 5
    }
}
