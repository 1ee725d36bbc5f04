/*
 * Registers two payload-less event templates under the CommandProcessor provider name so a
 * TraceEvent source can recognise those events: event ID 1 as start and event ID 2 as stop.
 * EnumerateTemplates builds the shared template array once and passes each template that the
 * optional filter accepts to the callback.
 */
using System;
using Microsoft.Diagnostics.Tracing;
#pragma warning disable 1591

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic.EventParsers
{
    internal class CommandProcessorEventParser : TraceEventParser
    {
        public static readonly string ProviderName =
            "Siemens-Automation-CommonServices-CommandProcessor";

        public static readonly Guid ProviderGuid = Guid.Empty;
        /// <summary>
        /// Shared by all instances and built lazily on the first enumeration; volatile makes the
        /// finished array visible to other threads.
        /// </summary>
        static volatile TraceEvent[] s_Templates;

        protected override string GetProviderName()
        {
            return ProviderName;
        }

        public CommandProcessorEventParser(
            TraceEventSource source)
            : base(source, false)
        {
        }

        protected override void EnumerateTemplates(
            Func<string, string, EventFilterResponse> eventsToObserve,
            Action<TraceEvent> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            if (s_Templates == null)
            {
                s_Templates = new TraceEvent[] {CommandStartTemplate(null), CommandStopTemplate(null)};
            }

            foreach (var template in s_Templates)
            {
                // A null filter accepts every template; otherwise only an AcceptEvent answer
                // passes, and any other answer skips that template.
                if (eventsToObserve == null || eventsToObserve(template.ProviderName, template.EventName)
                    == EventFilterResponse.AcceptEvent)
                {
                    callback(template);
                }
            }
        }

        /// <summary>
        /// Event ID 1, task 1, opcode 1; the shown code passes a null action because the template
        /// is only enumerated, not used to dispatch events.
        /// </summary>
        private static EmptyTraceData CommandStartTemplate(
            Action<EmptyTraceData> action)
        {
            return new EmptyTraceData(action, 1, 1, "",
                Guid.Empty, 1, "", ProviderGuid, ProviderName);
        }

        /// <summary>
        /// Same task as the start template, but event ID 2 and opcode 2 mark it as the stop event.
        /// </summary>
        private static EmptyTraceData CommandStopTemplate(
            Action<EmptyTraceData> action)
        {
            return new EmptyTraceData(action, 2, 1, "",
                Guid.Empty, 2, "", ProviderGuid, ProviderName);
        }
    }
}
