/*
 * Carries one trace event to TraceEventAddedEvent subscribers; null is rejected here, so
 * AddedTraceEvent is never null.
 */
using System;
using Microsoft.Diagnostics.Tracing;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    /// <summary>
    /// Eventargs for AddedTraceEvent
    /// </summary>
    public class TraceEventAddedEventArgs : EventArgs
    {
        public TraceEvent AddedTraceEvent { get; }

        public TraceEventAddedEventArgs(TraceEvent traceEvent)
        {
            if (traceEvent == null)
            {
                throw new ArgumentNullException(nameof(traceEvent));
            }

            AddedTraceEvent = traceEvent;
        }
    }
}
