// Stand-in for ETW (Event Tracing for Windows), which Mono on Linux does not have: the members of
// the TraceEvent package that this project calls, written from those callers. A recorded file
// holds one line per event, its provider and its name separated by a tab.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Session;

namespace Microsoft.Diagnostics.Tracing
{
    public enum TraceEventLevel
    {
        Always = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5
    }

    public enum EventFilterResponse
    {
        RejectEvent,
        AcceptEvent
    }

    public class TraceEvent
    {
        internal TraceEvent(string providerName, string eventName)
        {
            ProviderName = providerName;
            EventName = eventName;
        }

        public string ProviderName { get; }

        public string EventName { get; }

        public TraceEvent Clone()
        {
            return (TraceEvent)MemberwiseClone();
        }
    }

    /// <summary>
    /// An event without payload; its name is the task name followed by the opcode name.
    /// </summary>
    public class EmptyTraceData : TraceEvent
    {
        public EmptyTraceData(Action<EmptyTraceData> action, int eventID, int task, string taskName, Guid taskGuid,
            int opcode, string opcodeName, Guid providerGuid, string providerName)
            : base(providerName, taskName + opcodeName)
        {
        }
    }

    /// <summary>
    /// Base of the typed parsers of one provider's events.
    /// </summary>
    public abstract class TraceEventParser
    {
        protected TraceEventParser(TraceEventSource source, bool dontRegister)
        {
        }

        protected abstract string GetProviderName();

        protected abstract void EnumerateTemplates(Func<string, string, EventFilterResponse> eventsToObserve,
            Action<TraceEvent> callback);
    }

    /// <summary>
    /// Raises All for every event of its source, whatever the provider.
    /// </summary>
    public sealed class DynamicTraceEventParser
    {
        public event Action<TraceEvent> All;

        internal void Raise(string recordedLine)
        {
            string[] fields = recordedLine.Split(new[] { '\t' }, 2);
            All?.Invoke(new TraceEvent(fields[0], fields.Length > 1 ? fields[1] : string.Empty));
        }
    }

    public abstract class TraceEventSource
    {
    }

    public abstract class TraceEventDispatcher : TraceEventSource
    {
        public DynamicTraceEventParser Dynamic { get; } = new DynamicTraceEventParser();

        public abstract void Process();
    }

    /// <summary>
    /// Reads recorded files, or the events of a real-time session as they come.
    /// </summary>
    public sealed class ETWTraceEventSource : TraceEventDispatcher, IDisposable
    {
        private readonly List<string> m_FileNames;
        private readonly TraceEventSession m_Session;

        public ETWTraceEventSource(IEnumerable<string> fileNames)
        {
            m_FileNames = new List<string>(fileNames);
        }

        internal ETWTraceEventSource(TraceEventSession session)
        {
            m_Session = session;
        }

        /// <summary>
        /// Raises Dynamic.All for each recorded event in order; for a real-time session, for each
        /// event as it comes, until the session stops.
        /// </summary>
        public override void Process()
        {
            if (m_Session == null)
            {
                foreach (string fileName in m_FileNames)
                {
                    foreach (string line in File.ReadAllLines(fileName))
                    {
                        Dynamic.Raise(line);
                    }
                }

                return;
            }

            if (!m_Session.IsActive)
            {
                return;
            }

            using (var reader = new StreamReader(new FileStream(m_Session.EventFileName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete)))
            {
                bool isActive;
                do
                {
                    // Read before the last lines, so that events written before the stop still come.
                    isActive = m_Session.IsActive;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Dynamic.Raise(line);
                    }

                    Thread.Sleep(20);
                }
                while (isActive);
            }
        }

        public void Dispose()
        {
        }
    }
}
