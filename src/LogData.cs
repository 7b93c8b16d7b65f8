/*
 * Payloads that LogEventSource writes as self-describing events. Only public properties become
 * event fields, so each field _0 to _9 is a property; the events name their meaning.
 */
using System;
using System.Diagnostics.Tracing;

namespace SyraRex
{
    /// <summary>
    /// $$processes: the serialized process list.
    /// </summary>
    [EventData]
    public class LogSerialized
    {
        public byte[] _0 { get; set; }
    }

    /// <summary>
    /// $3: a bare call site, with the caller's PDB path, GUID and age, method token, IL offset,
    /// line and subcomponent name.
    /// </summary>
    [EventData]
    public class LogData3
    {
        public string _0 { get; set; }
        public Guid _1 { get; set; }
        public uint _2 { get; set; }
        public int _3 { get; set; }
        public int _4 { get; set; }
        public uint _5 { get; set; }
        public string _6 { get; set; }
    }

    /// <summary>
    /// $4, $$exception and $$expiece: the fields of $3, then the message, argument count,
    /// serialized arguments (or a piece of the exception report) and subcomponent name.
    /// $$expiece reuses _2 to _5 for piece number, end offset, length and total length.
    /// </summary>
    [EventData]
    public class LogData4
    {
        public string _0 { get; set; }
        public Guid _1 { get; set; }
        public uint _2 { get; set; }
        public int _3 { get; set; }
        public int _4 { get; set; }
        public uint _5 { get; set; }
        public string _6 { get; set; }
        public int _7 { get; set; }
        public byte[] _8 { get; set; }
        public string _9 { get; set; }
    }
}
