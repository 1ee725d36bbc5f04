/*
 * Starts an ETW session that writes the events of the providers listed in a trace configuration
 * into size-limited .etl output.
 */
using System;
using Siemens.Automation.Tracing.ETW.EventCollector;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    public sealed class FileCollectorSession : CollectorSession
    {
        /// <summary>
        /// A new GUID suffix gives each file session its own name, unlike the fixed name used by
        /// the live session.
        /// </summary>
        public FileCollectorSession(ITraceConfiguration traceConfiguration, string outputFileName)
            : base(
                string.Format(
                    "Siemens.Automation.Diagnostics.Tracing.EventCollector.FileSession.{0}",
                    Guid.NewGuid()),
                outputFileName)
        {
            // The base constructor has already run with these arguments before these checks
            // execute.
            if (traceConfiguration == null)
            {
                throw new ArgumentNullException(nameof(traceConfiguration));
            }

            if (string.IsNullOrWhiteSpace(outputFileName))
            {
                throw new ArgumentNullException(nameof(outputFileName));
            }

            // Caps each output file at Constants.MaxEtlFileSize, which is 10 MB, using the
            // session's multi-file mode.
            Session.MultiFileMB = Constants.MaxEtlFileSize;
            EnableProviders(traceConfiguration.GetTracingEventProviders());
        }
    }
}
