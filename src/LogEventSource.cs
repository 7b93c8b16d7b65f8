/*
 * Writes log events through EventSource, each stamped with the caller's location: the first stack
 * frame outside modules whose names begin with "AldeVik", with its method metadata token, IL
 * offset and line, plus the debug path, GUID and age that Management caches per assembly.
 * Formatted messages carry their arguments BinaryFormatter-serialized into one byte array.
 * Exceptions are turned into a report by ExceptionReporting and sent as pieces of at most 2000
 * bytes before the main event. This process's id and name are written whenever a session enables
 * the source. Each Write overload and each Write...ProcessInformation method catches and drops its
 * own exceptions.
 */
using AldeVik;
using AldeVik.Internals;
using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace SyraRex
{
    /// <summary>
    /// A windows ETW eventsource.
    /// </summary>
	public class LogEventSource : EventSource
    {
        public LogEventSource()
            : base(EventSourceSettings.EtwManifestEventFormat)
        {
        }

        /// <summary>
        /// Finds the caller to stamp on an event. StackTrace(1, true) already leaves out this
        /// method, so frame 0 is the Write overload that called it; the pre-increment makes index 1
        /// the first frame checked. The first frame whose module name does not begin with "AldeVik"
        /// is returned, and null when there are no frames to walk, in which case callers leave
        /// methodBase null.
        /// </summary>
        private StackFrame FindReleventFrame()
        {
            StackTrace st = new StackTrace(1, true);
            int i = 0;
            while (i < st.GetFrames().Length)
            {
                StackFrame stack = st.GetFrame(++i);
                if (!stack.GetMethod().Module.Name.StartsWith("AldeVik"))
                {
                    return stack;
                }
            }
            return null;
        }

        /// <summary>
        /// On Enable, this process's record is written at once, so every session that enables the
        /// source receives it.
        /// </summary>
        protected override void OnEventCommand(EventCommandEventArgs command)
        {
            if (command.Command == EventCommand.Enable)
            {
                WriteCurrentProcessInformation();
            }
        }

        /// <summary>
        /// Appends one process record as two separate serialized objects, Id then ProcessName, and
        /// readers must take them in that order.
        /// </summary>
        [NonEvent]
        public void WriteInformation(Stream ms, IFormatter formatter, Process process)
        {
            formatter.Serialize(ms, process.Id);
            formatter.Serialize(ms, process.ProcessName);
        }

        /// <summary>
        /// The payload is a count followed by that many Id/name pairs; three processes give 3, id,
        /// name, id, name, id, name. It is sent at LogAlways with no keywords under "$$processes".
        /// </summary>
        [NonEvent]
        public void WriteSystemProcessInformation()
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    Process[] processes = Process.GetProcesses();
                    IFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(ms, processes.Length);
                    foreach (var process in processes)
                    {
                        WriteInformation(ms, formatter, process);
                    }

                    EventSourceOptions opt = new EventSourceOptions()
                    {
                        Level = EventLevel.LogAlways,
                        Keywords = EventKeywords.None
                    };
                    LogSerialized data = new LogSerialized()
                    {
                        _0 = ms.ToArray(),
                    };

                    base.Write("$$processes", opt, data);
                }
            }
            catch (Exception)
            {
                // Ignore exceptions if any.
            }
        }

        /// <summary>
        /// Uses the same layout as the system-wide list with a count of 1, so both events named
        /// "$$processes" share one format.
        /// </summary>
        [NonEvent]
        public void WriteCurrentProcessInformation()
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    Process myprocess = Process.GetCurrentProcess();
                    IFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(ms, 1);
                    WriteInformation(ms, formatter, myprocess);

                    EventSourceOptions opt = new EventSourceOptions()
                    {
                        Level = EventLevel.LogAlways,
                        Keywords = EventKeywords.None
                    };
                    LogSerialized data = new LogSerialized()
                    {
                        _0 = ms.ToArray(),
                    };

                    base.Write("$$processes", opt, data);
                }
            }
            catch (Exception)
            {
                // Ignore exceptions if any.
            }
        }

        /// <summary>
        /// Logs a location-only "$3" event with no message text. A nonzero sourceLineNumber
        /// overrides the frame's line; with the default 0 the frame's line is used, which is 0 when
        /// no symbol information is found.
        /// </summary>
        [NonEvent]
        public void Write(EventLevel level, EventKeywords keywords, string subComponentName, uint sourceLineNumber = 0)
        {
            try
            {
                if (IsEnabled(level, keywords))
                {
                    MethodBase methodBase = null;
                    uint lineNum = sourceLineNumber;
                    StackFrame stack = FindReleventFrame();
                    if (stack != null)
                    {
                        methodBase = stack.GetMethod();
                        if (lineNum == 0)
                        {
                            lineNum = (uint)stack.GetFileLineNumber();
                        }
                    }

                    // A null methodBase yields null debug info, so the path is null and the GUID
                    // and age fall back to Guid.Empty and 0.
                    AssemblyDebugInfo dbi = Management.GetAssemblyInfo(methodBase);

                    EventSourceOptions opt = new EventSourceOptions()
                    {
                        Level = level,
                        Keywords = keywords
                    };
                    LogData3 data = new LogData3()
                    {
                        // Do this here so the EventSource bombs if unable to serialize into the required payload
                        _0 = dbi?.Path,
                        _1 = dbi?.Guid ?? Guid.Empty,
                        _2 = dbi?.Age ?? 0,
                        _3 = methodBase.MetadataToken,
                        _4 = stack.GetILOffset(),
                        _5 = lineNum,
                        _6 = subComponentName
                    };

                    base.Write("$3", opt, data);
                }
            }
            catch (Exception)
            {
                // Ignore exceptions if any.
            }
        }

        /// <summary>
        /// Sends the exception report as "$$expiece" pieces of at most 2000 bytes. A 4500-byte
        /// report gives pieces 1, 2 and 3 of length 2000, 2000 and 500. _3 holds the end offset of
        /// each piece (2000, 4000, 4500) and _5 the total 4500, so a reader can reassemble them and
        /// tell when the report is complete. A null exception or a null report sends nothing. There
        /// is no IsEnabled check here; callers make it.
        /// </summary>
        [NonEvent]
        private void WriteException(EventLevel level, EventKeywords keywords,
            string componentName, System.Exception ex, bool withStackTrace)
        {
            if (ex == null)
                return;
            byte[] extojson = ExceptionReporting.GetExceptionReport(ex, withStackTrace);
            if (extojson == null)
                return;
            try
            {
                uint subMessageCount = 0;
                int offSet = 0;
                int msgLength = extojson.Length;
                while (msgLength > 0)
                {
                    int len = msgLength <= 2000 ? msgLength : 2000;
                    byte[] slice = new byte[len];
                    Array.Copy(extojson, offSet, slice, 0, len);
                    msgLength -= len;
                    offSet += len;
                    ++subMessageCount;
                    EventSourceOptions opt = new EventSourceOptions()
                    {
                        Level = level,
                        Keywords = keywords,
                    };
                    LogData4 data = new LogData4()
                    {
                        _2 = subMessageCount,
                        _3 = offSet,
                        _4 = len,
                        _5 = (uint)extojson.Length,
                        _8 = slice,
                        _9 = componentName
                    };

                    base.Write("$$expiece", opt, data);
                }
            }
            catch (Exception)
            {
                // Ignore exceptions if any
            }
        }

        /// <summary>
        /// Logs a "$4" event with the message text and its arguments serialized one after another
        /// into one array. _7 holds the argument count, which is how many objects a reader must
        /// deserialize.
        /// </summary>
        [NonEvent]
        public void Write(EventLevel level, EventKeywords keywords, string subComponentName, 
            string message, params object[] args)
        {
            try
            {
                if (IsEnabled(level, keywords))
                {
                    // Unlike the other overloads, there is no line override here: the line comes
                    // only from the frame, or stays 0.
                    int lineNum = 0;
                    MethodBase methodBase = null;
                    StackFrame stack = FindReleventFrame();

                    if (stack != null)
                    {
                        lineNum = stack.GetFileLineNumber();
                        methodBase = stack.GetMethod();
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        IFormatter formatter = new BinaryFormatter();
                        // Each argument adds exactly one serialized object. That is "null" for
                        // null, the Message for an exception, the object itself when it is
                        // serializable, and otherwise its type name.
                        foreach (var arg in args)
                        {
                            if (arg == null)
                            {
                                formatter.Serialize(ms, "null");
                                continue;
                            }
                            if (arg is System.Exception)
                            {
                                // The exception's full report goes out as "$$expiece" pieces
                                // before this event. Stack traces are included only at Error or
                                // more severe, since LogAlways, Critical and Error are the lowest
                                // EventLevel values.
                                WriteException(level, keywords, subComponentName, arg as System.Exception, level <= EventLevel.Error);
                                formatter.Serialize(ms, (arg as System.Exception).Message);                             
                                continue;
                            }
                            if (arg.GetType().IsSerializable)
                            {
                                long start = ms.Position;
                                try
                                {
                                    formatter.Serialize(ms, arg);
                                }
                                catch (Exception)
                                {
                                    // Drop what was written of it and serialize its typename, so every argument keeps its place.
                                    ms.SetLength(start);
                                    formatter.Serialize(ms, arg.GetType().Name);
                                }
                            }
                            else
                            {
                                // Cannot serialize actual object, just serialize its typename.
                                formatter.Serialize(ms, arg.GetType().Name);
                            }
                        }

                        AssemblyDebugInfo dbi = Management.GetAssemblyInfo(methodBase);

                        EventSourceOptions opt = new EventSourceOptions()
                        {
                            Level = level,
                            Keywords = keywords
                        };
                        LogData4 data = new LogData4()
                        {
                            // Do this here so the EventSource bombs if unable to serialize into the required payload
                            _0 = dbi?.Path,
                            _1 = dbi?.Guid ?? Guid.Empty,
                            _2 = dbi?.Age ?? 0,
                            _3 = methodBase.MetadataToken,
                            _4 = stack.GetILOffset(),
                            _5 = (uint)lineNum,
                            _6 = message,
                            _7 = args.Length,
                            _8 = ms.ToArray(),
                            _9 = subComponentName
                        };

                        base.Write("$4", opt, data);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore exceptions if any.
            }
        }

        /// <summary>
        /// Sends the full report with stack trace as "$$expiece" pieces first, then a "$$exception"
        /// location event whose _6 holds the subcomponent name rather than a message. A nonzero
        /// sourceLineNumber overrides the frame's line.
        /// </summary>
        [NonEvent]
        public void Write(EventLevel level, EventKeywords keywords, string subComponentName, 
            System.Exception ex, uint sourceLineNumber = 0)
        {
            try
            {
                if (IsEnabled(level, keywords))
                {
                    uint lineNum = sourceLineNumber;
                    MethodBase methodBase = null;
                    StackFrame stack = FindReleventFrame();
                    if (stack != null)
                    {
                        if (lineNum == 0)
                        {
                            lineNum = (uint)stack.GetFileLineNumber();
                        }
                        methodBase = stack.GetMethod();
                    }

                    // Do this here so the EventSource bombs if unable to serialize into the required payload
                    WriteException(level, keywords, subComponentName, ex, true);

                    AssemblyDebugInfo dbi = Management.GetAssemblyInfo(methodBase);

                    EventSourceOptions opt = new EventSourceOptions()
                    {
                        Level = level,
                        Keywords = keywords
                    };
                    LogData4 data = new LogData4()
                    {                        
                        _0 = dbi?.Path,
                        _1 = dbi?.Guid ?? Guid.Empty,
                        _2 = dbi?.Age ?? 0,
                        _3 = methodBase.MetadataToken,
                        _4 = stack.GetILOffset(),
                        _5 = lineNum,
                        _6 = subComponentName
                    };

                    base.Write("$$exception", opt, data);
                }
            }
            catch (Exception)
            {
                // Ignore exceptions if any.
            }
        }

        [NonEvent]
        public bool IsLogEnabled(EventLevel level, EventKeywords keywords)
        {
            return (IsEnabled(level, keywords));
        }
    }
}
