using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Diagnostics.Tracing;
using Siemens.Automation.Tracing.ETW.EventCollector.Logic;
using Xunit;

// Sessions are machine-wide and the service closes every file session it finds, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Siemens.Automation.Tracing.ETW.EventCollector.Tests
{
    /// <summary>
    /// Records the named providers, at Verbose, into a new temporary folder.
    /// </summary>
    internal class TestConfiguration : ITraceConfiguration
    {
        private readonly List<TracingEventSource> m_Providers;

        internal TestConfiguration(params string[] providerNames)
        {
            TraceFilePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            m_Providers = providerNames.Select(name => new TracingEventSource(name, TraceEventLevel.Verbose)).ToList();
        }

        public string TraceFilePath { get; }

        public IEnumerable<TracingEventSource> GetTracingEventProviders()
        {
            return m_Providers;
        }

        internal string[] EtlFiles()
        {
            return Directory.GetFiles(TraceFilePath, "*.etl");
        }
    }
}
