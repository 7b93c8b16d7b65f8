/*
 * The logging calls as a caller makes them, read off a listener of the source.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Threading;
using SyraRex;
using Xunit;
using static Tests.TestListener;

namespace Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// This type has no Serializable attribute; the test expects it to arrive as its type name
        /// in place of its value.
        /// </summary>
        class NotSerializable
        {
        }

        [Fact]
        public void MessageAtEachLevelCarriesCallSiteAndArguments()
        {
            using var listener = new TestListener();
            uint first = Line() + 1;
            // Every level is called once on the base component and once on Sub. Event i therefore
            // has level i / 2, and odd values of i are Sub.
            Logging.SoldaTor(TestLog.Component, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTor(TestLog.Sub, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorInformation(TestLog.Component, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorInformation(TestLog.Sub, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorWarning(TestLog.Component, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorWarning(TestLog.Sub, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorError(TestLog.Component, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorError(TestLog.Sub, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorFatal(TestLog.Component, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());
            Logging.SoldaTorFatal(TestLog.Sub, "{0} {1} {2} {3}", "text", 7, null, new NotSerializable());

            EventLevel[] levels = { EventLevel.Verbose, EventLevel.Informational, EventLevel.Warning, EventLevel.Error, EventLevel.Critical };
            var events = listener.Named("$4");
            Assert.Equal(10, events.Count);
            for (int i = 0; i < events.Count; i++)
            {
                bool sub = i % 2 == 1;
                Assert.Equal(levels[i / 2], events[i].Level);
                // The base component carries keyword 1, and Sub, built with 4, carries 1 << 4,
                // which is 16.
                Assert.Equal(sub ? (EventKeywords)(1 << 4) : (EventKeywords)1, events[i].Keywords);
                // Payload field _3 must be this test method's metadata token, which shows that the
                // recorded call site is the caller and not the logging library.
                Assert.Equal(MethodBase.GetCurrentMethod().MetadataToken, events[i].Payload[3]);
                Assert.Equal(first + (uint)i, events[i].Payload[5]);
                Assert.Equal("{0} {1} {2} {3}", events[i].Payload[6]);
                Assert.Equal(4, events[i].Payload[7]);
                // Null arrives as the string "null", and an unserializable value arrives as its
                // type name; the other arguments keep their values and types.
                Assert.Equal(new object[] { "text", 7, "null", "NotSerializable" }, Deserialize((byte[])events[i].Payload[8]));
                // Payload field _9 holds the subcomponent name: "Base" for the component itself
                // and "Sub" for Sub.
                Assert.Equal(sub ? "Sub" : "Base", events[i].Payload[9]);
            }
        }

        [Fact]
        public void BareCallWritesVerboseCallSite()
        {
            using var listener = new TestListener();
            uint first = Line() + 1;
            // A call with no message writes a $3 event at Verbose level that carries only the call
            // site, with the subcomponent name in field _6.
            Logging.SoldaTor(TestLog.Component);
            Logging.SoldaTor(TestLog.Sub);

            var events = listener.Named("$3");
            Assert.Equal(2, events.Count);
            Assert.All(events, e => Assert.Equal(EventLevel.Verbose, e.Level));
            Assert.Equal(new object[] { first, first + 1 }, events.Select(e => e.Payload[5]));
            Assert.Equal(new object[] { "Base", "Sub" }, events.Select(e => e.Payload[6]));
            Assert.Equal(new[] { (EventKeywords)1, (EventKeywords)(1 << 4) }, events.Select(e => e.Keywords));
        }

        [Fact]
        public void LevelsAndKeywordsNotEnabledWriteNothing()
        {
            // Only Warning and above on Sub's keyword pass. Information and Verbose on Sub fall
            // below the level, and Error on Component has keyword 1, which is not enabled.
            using (var listener = new TestListener(EventLevel.Warning, TestLog.Sub.Flag))
            {
                Assert.False(Logging.IsSoldaTorInformationEnabled(TestLog.Sub));
                Assert.False(Logging.IsSoldaTorVerboseEnabled(TestLog.Sub));
                Logging.SoldaTorInformation(TestLog.Sub, "below the level");
                Logging.SoldaTorError(TestLog.Component, "other keyword");
                Logging.SoldaTor(TestLog.Sub);
                Logging.SoldaTorWarning(TestLog.Sub, "written");

                // Field _6 is the message in a $4 event but the subcomponent name in a $3 event,
                // so a $3 event that slipped through would show up here as "Sub".
                Assert.Equal(new object[] { "written" }, listener.Named("$3", "$4").Select(e => e.Payload[6]));
            }
            // At Informational level, Information is reported as enabled but Verbose is not.
            using (new TestListener(EventLevel.Informational))
            {
                Assert.True(Logging.IsSoldaTorInformationEnabled(TestLog.Sub));
                Assert.False(Logging.IsSoldaTorVerboseEnabled(TestLog.Sub));
            }
            // Bit 40 lies past the range of an int; this checks that keywords above 32 bits
            // survive from the subcomponent to the event.
            var high = new LogSubcomponent(TestLog.Component, 40, "High");
            using (var listener = new TestListener(EventLevel.Verbose, (EventKeywords)(1L << 40)))
            {
                Logging.SoldaTorWarning(high, "high flag");

                var written = Assert.Single(listener.Named("$4"));
                Assert.Equal((EventKeywords)(1L << 40), written.Keywords);
            }
        }

        [Fact]
        public void PerfLogWritesOnlyWhenOverItsTime()
        {
            // With only Warning enabled, the Informational perf event cannot be written even with
            // a zero threshold. This listener is disposed before the listener whose events are
            // counted is created.
            using (new TestListener(EventLevel.Warning))
            using (new FSPerfLog(TimeSpan.Zero, TestLog.Sub, "not enabled"))
            {
            }
            using var listener = new TestListener();
            using (new FSPerfLog(TimeSpan.FromMilliseconds(20), TestLog.Sub, "slow {0}", "work"))
            {
                // Sleeping 50 ms against a 20 ms threshold makes sure the threshold is exceeded.
                Thread.Sleep(50);
            }
            using (new FSPerfLog(TimeSpan.FromHours(1), TestLog.Sub, "fast"))
            {
            }

            // Exactly one event is expected, because the one-hour case stays under its time and
            // writes nothing.
            var perf = Assert.Single(listener.Named("$4"));
            Assert.Equal(EventLevel.Informational, perf.Level);
            Assert.Equal("PerfLog {0}ms > {1}ms: {2}", perf.Payload[6]);
            var args = Deserialize((byte[])perf.Payload[8]);
            // The arguments are the elapsed milliseconds, at least the threshold, then the
            // threshold itself, then the caller's message already formatted with its own
            // arguments.
            Assert.InRange((int)args[0], 20, int.MaxValue);
            Assert.Equal(new object[] { 20, "slow work" }, args.Skip(1));
        }

        [Fact]
        public void ProcessInformationOnEnableAndOnRequest()
        {
            using var listener = new TestListener();
            Process current = Process.GetCurrentProcess();
            // Enabling the source writes one $$processes event at LogAlways level, holding a count
            // of 1 followed by this process's id and name.
            var onEnable = Assert.Single(listener.Named("$$processes"));
            Assert.Equal(EventLevel.LogAlways, onEnable.Level);
            Assert.Equal(new object[] { 1, current.Id, current.ProcessName }, Deserialize((byte[])onEnable.Payload[0]));

            TestLog.Component.WriteSystemProcessInformation();
            // Index 1 is the event written on request, since index 0 is the one written when the
            // listener enabled the source.
            var all = Deserialize((byte[])listener.Named("$$processes")[1].Payload[0]);
            // The layout is a count followed by an id and name for each process, so three
            // processes give seven values and (7 - 1) / 2 = 3.
            Assert.Equal((int)all[0], (all.Count - 1) / 2);
            Assert.True(all.Count > 3);
            // After the count is skipped, the ids sit at even positions and the names at odd
            // positions.
            Assert.Contains(current.Id, all.Skip(1).Where((value, i) => i % 2 == 0));
        }
    }
}
