/*
 * Example: a log component with one subcomponent, read by an EventListener that prints each event.
 */
using System;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;
using SyraRex;

namespace Example
{
    /// <summary>
    /// The name given here is the one PrintingListener compares against, so the two strings must
    /// stay equal or nothing is printed.
    /// </summary>
    [EventSource(Name = "Example-Log")]
    class ExampleLog : LogComponent
    {
        public static ExampleLog General = new ExampleLog();
        /// <summary>
        /// The tests show the number picking the keyword bit: a subcomponent built with 4 carries
        /// keyword 1 &lt;&lt; 4. Network's events should therefore carry 1 &lt;&lt; 3, which is 8,
        /// while General's carry 1.
        /// </summary>
        public static LogSubcomponent Network = new LogSubcomponent(General, 3);
    }

    class PrintingListener : EventListener
    {
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name == "Example-Log")
            {
                // Verbose with all keywords lets every level through, for both General and
                // Network.
                EnableEvents(eventSource, EventLevel.Verbose, EventKeywords.All);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventSource.Name != "Example-Log")
                return;
            // Byte arrays, such as the serialized arguments and exception pieces, are shown only
            // by their length. A null payload value prints as nothing.
            string payload = string.Join(", ", e.Payload.Select(v => v is byte[] bytes ? $"byte[{bytes.Length}]" : $"{v}"));
            Console.WriteLine($"{e.EventName} {e.Level} keywords={(long)e.Keywords}: {payload}");
        }
    }

    class Program
    {
        static void Main()
        {
            // The listener has to exist before the first call, because a source writes only while
            // some listener has it enabled.
            using (new PrintingListener())
            {
                Logging.SoldaTor(ExampleLog.General);
                Logging.SoldaTor(ExampleLog.Network, "Verbose {0}", 1);
                Logging.SoldaTorInformation(ExampleLog.General, "Information {0} {1}", "text", null);
                Logging.SoldaTorWarning(ExampleLog.Network, "Warning {0}", 2.5);
                Logging.SoldaTorError(ExampleLog.General, "Error {0}", new InvalidOperationException("argument"));
                // The tests show that an exception logged this way arrives as a JSON report piece,
                // then a $$exception event at Critical level. The report nests the inner exception
                // inside the outer one.
                Logging.SoldaTorFatal(ExampleLog.Network, new ApplicationException("outer", new TimeoutException("inner")));
                Console.WriteLine($"Information enabled: {Logging.IsSoldaTorInformationEnabled(ExampleLog.Network)}, " +
                    $"Verbose enabled: {Logging.IsSoldaTorVerboseEnabled(ExampleLog.Network)}");
                // When disposed, this writes one Informational event, and only if the block took
                // longer than 10 ms. The 20 ms sleep makes sure it does.
                using (new FSPerfLog(TimeSpan.FromMilliseconds(10), ExampleLog.Network, "Slow {0}", "work"))
                {
                    Thread.Sleep(20);
                }
                // This lists every process, in addition to the $$processes event the source
                // already wrote when the listener enabled it.
                ExampleLog.General.WriteSystemProcessInformation();
            }
        }
    }
}
