/*
 * Wraps an ETW TraceEventSession that either logs to a file or runs in real time, as a disposable
 * base for derived collectors. Derived classes call EnableProviders after construction to start
 * receiving events. Disposing the object disposes the session.
 */
using System;
using System.Collections.Generic;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    public abstract class CollectorSession : IDisposable
    {
        public string FileName { get; protected set; }
        protected TraceEventSession Session { get; }

        protected CollectorSession(string sessionName, string fileName = null)
        {
            if (string.IsNullOrWhiteSpace(sessionName))
            {
                throw new ArgumentNullException(nameof(sessionName));
            }

            FileName = fileName;
            // A null or empty file name selects the real-time constructor; any other value logs
            // events to that file.
            Session = string.IsNullOrEmpty(fileName)
                ? new TraceEventSession(sessionName)
                : new TraceEventSession(sessionName, fileName);

            // With this flag set, disposing the wrapper also stops the named session.
            Session.StopOnDispose = true;
        }

        protected bool IsDisposed { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The IsDisposed guard makes repeated calls dispose the session only once; with disposing
        /// false, nothing is released and only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    Session.Dispose();
                }

                IsDisposed = true;
            }
        }

        protected void EnableProviders(IEnumerable<TracingEventSource> tracingEventProviders)
        {
            if (tracingEventProviders == null)
            {
                throw new ArgumentNullException(nameof(tracingEventProviders));
            }

            // Sources are enabled one at a time, in sequence order, by their Name and Level.
            foreach (var tracingEventSource in tracingEventProviders)
            {
                this.EnableProvider(tracingEventSource.Name, tracingEventSource.Level);
            }
        }

        private void EnableProvider(string provider, TraceEventLevel level)
        {
            Session.EnableProvider(provider, level);
        }
    }
}
