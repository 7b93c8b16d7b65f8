/*
 * Logged exceptions arrive as a JSON report in pieces, ahead of the event that logs them.
 */
using System;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using SyraRex;
using Xunit;
using static Tests.TestListener;

namespace Tests
{
    public class ExceptionReportingTests
    {
        /// <summary>
        /// Throwing and catching gives the exception a stack trace that names this method, and the
        /// tests look for that name. An exception that is only constructed has a null StackTrace.
        /// </summary>
        static Exception Thrown(string message, Exception inner = null)
        {
            try
            {
                throw new InvalidOperationException(message, inner);
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Field _8 of each piece is concatenated in the given order and parsed as one JSON
        /// document, so the pieces must be passed in piece order.
        /// </summary>
        static JsonElement Report(IEnumerable<EventWrittenEventArgs> pieces)
        {
            return JsonDocument.Parse(pieces.SelectMany(piece => (byte[])piece.Payload[8]).ToArray()).RootElement;
        }

        [Fact]
        public void ExceptionIsReportedWithStackTraceThenLogged()
        {
            using var listener = new TestListener();
            Exception ex = Thrown("outer", new TimeoutException("inner"));
            // Line() returns the source line it is called from, so adding one gives the line of
            // the first logging call. Call i sits i lines lower.
            uint first = Line() + 1;
            Logging.SoldaTorError(TestLog.Component, ex);
            Logging.SoldaTorError(TestLog.Sub, ex);
            Logging.SoldaTorFatal(TestLog.Component, ex);
            Logging.SoldaTorFatal(TestLog.Sub, ex);
            Logging.SoldaTorInformation(TestLog.Sub, ex);

            // Information is included, and the loop expects a stack trace at every one of these
            // levels. When the exception is the logged object and not an argument, the report
            // keeps its stack trace.
            EventLevel[] levels = { EventLevel.Error, EventLevel.Error, EventLevel.Critical, EventLevel.Critical, EventLevel.Informational };
            var events = listener.Named("$$expiece", "$$exception");
            Assert.Equal(10, events.Count);
            for (int i = 0; i < levels.Length; i++)
            {
                // Each short report fits in one piece, which is written just before the event that
                // logs it, so the events alternate piece, logged.
                EventWrittenEventArgs piece = events[2 * i], logged = events[2 * i + 1];
                Assert.Equal("$$expiece", piece.EventName);
                Assert.Equal("$$exception", logged.EventName);
                Assert.Equal(levels[i], piece.Level);
                Assert.Equal(levels[i], logged.Level);
                // Payload field _5 is the caller's source line.
                Assert.Equal(first + (uint)i, logged.Payload[5]);

                JsonElement report = Report(new[] { piece });
                Assert.Equal(typeof(InvalidOperationException).FullName, report.GetProperty("Type").GetString());
                Assert.Equal("outer", report.GetProperty("Message").GetString());
                Assert.Contains(nameof(Thrown), report.GetProperty("StackTrace").GetString());
                Assert.Equal("inner", report.GetProperty("InnerException").GetProperty("Message").GetString());
            }
        }

        [Fact]
        public void ExceptionArgumentHasStackTraceOnlyAtErrorAndAbove()
        {
            using var listener = new TestListener();
            Exception ex = Thrown("argument");
            // An exception passed as a format argument produces a report piece ahead of its $4
            // event, just as a logged exception does.
            Logging.SoldaTorWarning(TestLog.Component, "failed: {0}", ex);
            Logging.SoldaTorError(TestLog.Component, "failed: {0}", ex);

            var events = listener.Named("$$expiece", "$4");
            Assert.Equal(new[] { "$$expiece", "$4", "$$expiece", "$4" }, events.Select(e => e.EventName));
            // Warning is below Error, so the report written for it carries no StackTrace property
            // at all.
            Assert.False(Report(new[] { events[0] }).TryGetProperty("StackTrace", out _));
            Assert.Contains(nameof(Thrown), Report(new[] { events[2] }).GetProperty("StackTrace").GetString());
            // The serialized argument holds only the exception's message; the full report went out
            // in the preceding piece.
            Assert.Equal(new object[] { "argument" }, Deserialize((byte[])events[1].Payload[8]));
        }

        [Fact]
        public void LongReportArrivesInPieces()
        {
            using var listener = new TestListener();
            // A 4500-character message makes the report longer than 4000 bytes, so it needs three
            // pieces of at most 2000 bytes each.
            string message = new string('x', 4500);
            Logging.SoldaTorError(TestLog.Component, Thrown(message));

            var pieces = listener.Named("$$expiece");
            Assert.Equal(3, pieces.Count);
            // Each piece repeats the total length, and the last piece ends exactly at it. With a
            // total of 4600, the pieces would end at 2000, 4000 and 4600, with lengths 2000, 2000
            // and 600.
            uint total = (uint)pieces[2].Payload[5];
            Assert.Equal(new object[] { 1u, 2u, 3u }, pieces.Select(p => p.Payload[2]));
            Assert.Equal(new object[] { 2000, 4000, (int)total }, pieces.Select(p => p.Payload[3]));
            Assert.Equal(new object[] { 2000, 2000, (int)total - 4000 }, pieces.Select(p => p.Payload[4]));
            Assert.All(pieces, p => Assert.Equal(total, p.Payload[5]));
            Assert.Equal(message, Report(pieces).GetProperty("Message").GetString());
        }
    }
}
