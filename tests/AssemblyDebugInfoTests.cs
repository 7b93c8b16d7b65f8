/*
 * Each event names the caller's PDB as the caller's assembly file records it.
 */
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using SyraRex;
using Xunit;

namespace Tests
{
    public class AssemblyDebugInfoTests
    {
        [Fact]
        public void EventCarriesTheCallersPdb()
        {
            using var listener = new TestListener();
            Logging.SoldaTorInformation(TestLog.Component, "from the test assembly");

            // A message with no arguments arrives as a $4 event. Exactly one is expected, because
            // this listener sees only this test's call.
            var logged = Assert.Single(listener.Named("$4"));
            using var pe = new PEReader(File.OpenRead(typeof(AssemblyDebugInfoTests).Assembly.Location));
            // The expected values come from the test assembly's own first CodeView entry, read
            // with System.Reflection.Metadata rather than with the library's own reader.
            CodeViewDebugDirectoryData codeView = pe.ReadCodeViewDebugDirectoryData(
                pe.ReadDebugDirectory().First(entry => entry.Type == DebugDirectoryEntryType.CodeView));
            Assert.Equal(codeView.Path, logged.Payload[0]);
            Assert.Equal(codeView.Guid, logged.Payload[1]);
            // The cast is needed because the payload's age field is a uint, while
            // CodeViewDebugDirectoryData.Age is an int.
            Assert.Equal((uint)codeView.Age, logged.Payload[2]);
        }
    }
}
