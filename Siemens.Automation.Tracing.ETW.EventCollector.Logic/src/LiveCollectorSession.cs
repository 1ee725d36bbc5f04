/*
 * Runs a live ETW session for a list of providers and republishes each incoming event, except
 * ManifestData, through TraceEventAddedEvent. The constructor attaches the handler, enables the
 * providers and then processes the session source on a thread-pool thread. Dispose disables the
 * same providers and detaches the handler.
 */
using Microsoft.Diagnostics.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    public sealed class LiveCollectorSession : CollectorSession, ITraceEventProvider
    {
        public LiveCollectorSession(IEnumerable<TracingEventSource> tracingEventProviders)
            :
            base("Siemens.Automation.Diagnostics.Tracing.EventCollector.LiveSession", null)
        {
            if (tracingEventProviders == null)
            {
                throw new ArgumentNullException(nameof(tracingEventProviders));
            }

            // Materialised once, so the caller's sequence is enumerated only a single time for
            // both the names and the enabling.
            var providers = tracingEventProviders.ToList();
            ContributingProviders = providers.Select(provider => provider.Name).ToList();
            // Attached before processing starts below, so the handler receives every event that is
            // delivered.
            Session.Source.Dynamic.All += OnDynamicAll;
            EnableProviders(providers);
            // Process blocks until the source stops, so it runs on a pool thread and the
            // constructor can return at once.
            ThreadPool.QueueUserWorkItem(_ => Session.Source.Process());
        }

        protected override void Dispose(
            bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Disables by name exactly the providers that were recorded at construction.
                    foreach (var provider in ContributingProviders)
                    {
                        Session.DisableProvider(provider);
                    }

                    Session.Source.Dynamic.All -= OnDynamicAll;
                }
            }

            base.Dispose(disposing);
        }

        public IReadOnlyCollection<string> ContributingProviders { get; private set; }

        public event EventHandler<TraceEventAddedEventArgs> TraceEventAddedEvent;

        /// <summary>
        /// Always empty, because live events arrive only through TraceEventAddedEvent.
        /// </summary>
        public IEnumerable<TraceEvent> GetTraceEvents()
        {
            yield break;
        }

        private void OnDynamicAll(
            TraceEvent traceEvent)
        {
            if (IsRelevantEvent(traceEvent) == false)
            {
                return;
            }

            // Clone is needed because the source reuses its TraceEvent object for the next event.
            TraceEventAddedEvent?.Invoke(this, new TraceEventAddedEventArgs(traceEvent.Clone()));
        }

        private bool IsRelevantEvent(
            TraceEvent traceEvent)
        {
            // ManifestData events carry provider manifests rather than traced data.
            return traceEvent.EventName != "ManifestData";
        }
    }
}
