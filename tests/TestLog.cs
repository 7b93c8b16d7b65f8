/*
 * The one log component that the tests share, and a listener that keeps its events.
 */
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using SyraRex;
using Xunit;

// One source is shared, and a source's level is that of every listener at once: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// TestListener compares the source object itself, not this name, when it keeps events.
    /// </summary>
    [EventSource(Name = "Tests-Log")]
    class TestLog : LogComponent
    {
        public static readonly TestLog Component = new TestLog();
        /// <summary>
        /// Sub is built with 4, so its events carry keyword 1 &lt;&lt; 4, while the component's own
        /// events carry 1.
        /// </summary>
        public static readonly LogSubcomponent Sub = new LogSubcomponent(Component, 4);
    }

    class TestListener : EventListener
    {
        readonly List<EventWrittenEventArgs> events = new List<EventWrittenEventArgs>();

        /// <summary>
        /// The shared source is enabled directly at construction, with all levels and keywords by
        /// default, so tests narrow the filter through these arguments.
        /// </summary>
        public TestListener(EventLevel level = EventLevel.Verbose, EventKeywords keywords = EventKeywords.All)
        {
            EnableEvents(TestLog.Component, level, keywords);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // A listener also receives events from other sources in the process, so only this one
            // source's events are kept.
            if (e.EventSource == TestLog.Component)
            {
                // Events can be written from other threads while Named is reading, so both sides
                // take the same lock.
                lock (events)
                    events.Add(e);
            }
        }

        public List<EventWrittenEventArgs> Named(params string[] names)
        {
            // A copy is returned, taken under the lock and kept in write order, so callers can
            // index it freely.
            lock (events)
                return events.Where(e => names.Contains(e.EventName)).ToList();
        }

        /// <summary>
        /// The arguments are serialized one after another, so objects are read until the stream
        /// runs out.
        /// </summary>
        public static List<object> Deserialize(byte[] data)
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream(data);
            var values = new List<object>();
            while (stream.Position < stream.Length)
                values.Add(formatter.Deserialize(stream));
            return values;
        }

        /// <summary>
        /// The compiler fills in the caller's source line, so a call to Line() returns the line it
        /// is written on.
        /// </summary>
        public static uint Line([CallerLineNumber] uint line = 0)
        {
            return line;
        }
    }
}
