/*
 * Returns the file collector logic behind its interface, so that callers depend only on
 * ITraceEventFileCollectorLogic, the configuration and an injected file system.
 */
using System.IO.Abstractions;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    public static class TraceEventFIleCollectorLogicFactory
    {
        public static ITraceEventFileCollectorLogic CreateEventCollectorLogic(
            ITraceConfiguration configuration,
            IFileSystem fileSystem)
        {
            return new TraceEventFileCollectorLogic(
                configuration,
                fileSystem);
        }
    }
}
