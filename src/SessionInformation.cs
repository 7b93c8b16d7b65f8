/*
 * Declares a LogComponent under a fixed ETW provider name and GUID, with one shared static
 * instance, General.
 */
using System;
using System.Diagnostics.Tracing;
using System.Runtime.Serialization.Formatters.Binary;
using SyraRex;

namespace SyraRex
{
    [EventSource(Name = "FSI/Internal/HeaderInformation", Guid = "C01B5713-0DAF-47EF-9894-380AF57EB291")]
    class SessionInformation : LogComponent
    {
        public static SessionInformation General = new SessionInformation();
    };
}
