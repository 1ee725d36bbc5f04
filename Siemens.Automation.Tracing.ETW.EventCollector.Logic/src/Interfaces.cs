using Microsoft.Diagnostics.Tracing.Session;
using System;
using System.IO.Abstractions;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    /// <summary>
    /// Provides an interface for collecting Traces and storing them in .etl-Files
    /// </summary>
    public interface ITraceEventFileCollectorLogic : IDisposable
    {
        /// <summary>
        /// Returns path to the directory, which contains the .etl-files
        /// </summary>
        /// <returns>absolute path</returns>
        string GetCollectedTraceFilesDirectoryPath();
    }

    public interface ITraceConfiguration
    {
        /// <summary>
        /// Path that the file collector writes trace files to.
        /// </summary>
        string TraceFilePath { get; }
        /// <summary>
        /// Gets a list of  providers
        /// </summary>
        /// <returns>An object that represents the providers</returns>
        System.Collections.Generic.IEnumerable<TracingEventSource> GetTracingEventProviders();
    }

    /// <summary>
    /// Common shape for live sessions and file readers: live sources raise TraceEventAddedEvent,
    /// file readers return events from GetTraceEvents.
    /// </summary>
    public interface ITraceEventProvider : IDisposable
    {
        event EventHandler<TraceEventAddedEventArgs> TraceEventAddedEvent;
        /// <summary>
        /// Names of the providers whose events this source can deliver.
        /// </summary>
        System.Collections.Generic.IReadOnlyCollection<string> ContributingProviders { get; }
        System.Collections.Generic.IEnumerable<Microsoft.Diagnostics.Tracing.TraceEvent> GetTraceEvents();
    }
}
