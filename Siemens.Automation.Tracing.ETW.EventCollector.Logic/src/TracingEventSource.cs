using System;
using Microsoft.Diagnostics.Tracing;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    /// <summary>
    /// Describes a set of 1 ETW event source which the EventCollector should subscribe to.
    /// </summary>
    public class TracingEventSource
    {
        public string Name { get; }

        public TraceEventLevel Level { get; }

        /// <summary>
        /// Rejects null, empty or whitespace-only provider names with ArgumentNullException, so
        /// Name is never blank for session enabling or provider filtering.
        /// </summary>
        public TracingEventSource(string providerName, TraceEventLevel level)
        {
            if (string.IsNullOrWhiteSpace(providerName))
            {
                throw new ArgumentNullException(nameof(providerName));
            }

            Name = providerName;
            Level = level;
        }
    }
}
