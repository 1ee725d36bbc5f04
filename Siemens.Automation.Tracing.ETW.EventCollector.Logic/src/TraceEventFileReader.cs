/*
 * Reads the recorded events from one or more .etl files and returns them as cloned TraceEvent
 * objects, leaving out ManifestData. Each constructor stores the file list and then reads every
 * file in full once to collect the distinct provider names. Each later GetTraceEvents call reads
 * all the files again. TraceEventAddedEvent is never raised, and Dispose does nothing.
 */
using Microsoft.Diagnostics.Tracing;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    public sealed class TraceEventFileReader : ITraceEventProvider
    {
        public TraceEventFileReader(
            string etlFileName,
            IFileSystem fileSystem)
        {
            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            if (string.IsNullOrEmpty(etlFileName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(etlFileName));
            }

            // Only this constructor checks that the file exists; the list constructor accepts any
            // names it is given.
            if (!fileSystem.File.Exists(etlFileName))
            {
                throw new ArgumentException("File must exist.", nameof(etlFileName));
            }

            // Appends to the empty list created by the field initializer.
            m_EtlFileNames.Add(etlFileName);
            // This reads the whole file here, so construction costs one full pass over it.
            ContributingProviders = GetContributingProviderNames();
        }

        public TraceEventFileReader(
            IEnumerable<string> etlFileNames,
            IFileSystem fileSystem)
        {
            if (etlFileNames == null)
            {
                throw new ArgumentNullException(nameof(etlFileNames));
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            // ToList copies the names, so later changes to the caller's collection do not affect
            // reading.
            m_EtlFileNames = etlFileNames.ToList();
            ContributingProviders = GetContributingProviderNames();
        }

        public IReadOnlyCollection<string> ContributingProviders { get; }

        public event EventHandler<TraceEventAddedEventArgs> TraceEventAddedEvent;

        public IEnumerable<TraceEvent> GetTraceEvents()
        {
            return ReadRecordedEvents();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The HashSet removes duplicates, so for example 500 events from two providers yield two
        /// names.
        /// </summary>
        private IReadOnlyCollection<string> GetContributingProviderNames()
        {
            var providerNames = new HashSet<string>();

            foreach (var traceEvent in GetTraceEvents())
            {
                providerNames.Add(traceEvent.ProviderName);
            }

            return providerNames.ToList();
        }

        private IEnumerable<TraceEvent> ReadRecordedEvents()
        {
            // One source reads all the files, and Process runs through all of them before
            // returning, so the list is complete when it is returned.
            using (var traceEventSource = new ETWTraceEventSource(m_EtlFileNames))
            {
                IList<TraceEvent> traceEventList = new List<TraceEvent>();

                traceEventSource.Dynamic.All += delegate(TraceEvent data)
                {
                    if (IsRelevantEvent(data))
                    {
                        // Cloned because the source reuses its event object and is disposed when
                        // the using block ends.
                        traceEventList.Add(data.Clone());
                    }
                };
                traceEventSource.Process();

                return traceEventList;
            }
        }

        private bool IsRelevantEvent(
            TraceEvent traceEvent)
        {
            return traceEvent.EventName != "ManifestData";
        }

        /// <summary>
        /// Initialized here so the single-file constructor can add to it; the list constructor
        /// replaces it with its own list.
        /// </summary>
        private IList<string> m_EtlFileNames = new List<string>();
    }
}
