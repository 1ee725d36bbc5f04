// Stand-in for ETW (Event Tracing for Windows), which Mono on Linux does not have: its sessions.
// As in ETW they are machine-wide: each active session is one file in a folder under the temp
// path, naming the session's output file (an empty line for a real-time session) and then its
// enabled providers with their levels, so that every process sees and reaches it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public sealed class TraceEventSession : IDisposable
    {
        private static readonly string s_SessionsFolder = Path.Combine(Path.GetTempPath(), "TraceEventSessions");
        private readonly string m_SessionName;
        private readonly string m_FileName;
        private readonly Dictionary<string, TraceEventLevel> m_Providers = new Dictionary<string, TraceEventLevel>();
        private ETWTraceEventSource m_Source;
        private bool m_IsStarted;

        /// <summary>
        /// A real-time session: its events go to Source.
        /// </summary>
        public TraceEventSession(string sessionName)
            : this(sessionName, null)
        {
        }

        /// <summary>
        /// A session that records its events to fileName.
        /// </summary>
        public TraceEventSession(string sessionName, string fileName)
        {
            m_SessionName = sessionName;
            m_FileName = fileName;
        }

        public bool StopOnDispose { get; set; }

        public int MultiFileMB { get; set; }

        public ETWTraceEventSource Source
        {
            get { return m_Source ?? (m_Source = new ETWTraceEventSource(this)); }
        }

        /// <summary>
        /// The file that events of this session are appended to; for a real-time session, a file
        /// beside its entry that its Source reads.
        /// </summary>
        internal string EventFileName
        {
            get { return m_FileName ?? EntryPath(m_SessionName) + ".events"; }
        }

        internal bool IsActive
        {
            get { return File.Exists(EntryPath(m_SessionName)); }
        }

        public static List<string> GetActiveSessionNames()
        {
            var sessionNames = new List<string>();
            if (Directory.Exists(s_SessionsFolder))
            {
                foreach (string path in Directory.GetFiles(s_SessionsFolder, "*.session"))
                {
                    sessionNames.Add(Path.GetFileNameWithoutExtension(path));
                }
            }

            return sessionNames;
        }

        /// <summary>
        /// The active session of that name; disposing it stops the session.
        /// </summary>
        public static TraceEventSession GetActiveSession(string sessionName)
        {
            string[] lines = File.ReadAllLines(EntryPath(sessionName));
            var session = new TraceEventSession(sessionName, lines[0].Length == 0 ? null : lines[0])
            {
                StopOnDispose = true,
                m_IsStarted = true
            };
            for (int index = 1; index < lines.Length; index++)
            {
                string[] fields = lines[index].Split('\t');
                session.m_Providers[fields[0]] = (TraceEventLevel)Enum.Parse(typeof(TraceEventLevel), fields[1]);
            }

            return session;
        }

        /// <summary>
        /// Plays an instrumented component writing an event: every active session that enabled the
        /// provider at this level or a more verbose one gets it.
        /// </summary>
        public static void WriteEvent(string providerName, string eventName, TraceEventLevel level)
        {
            foreach (string sessionName in GetActiveSessionNames())
            {
                TraceEventSession session = GetActiveSession(sessionName);
                if (session.m_Providers.TryGetValue(providerName, out TraceEventLevel enabledLevel) && level <= enabledLevel)
                {
                    using (var writer = new StreamWriter(new FileStream(session.EventFileName, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete)))
                    {
                        writer.Write(providerName + "\t" + eventName + "\n");
                    }
                }
            }
        }

        /// <summary>
        /// The first call starts the session with an empty event file, replacing an active session
        /// of the same name.
        /// </summary>
        public void EnableProvider(string providerName, TraceEventLevel providerLevel)
        {
            if (!m_IsStarted)
            {
                Directory.CreateDirectory(s_SessionsFolder);
                File.WriteAllText(EventFileName, string.Empty);
                m_IsStarted = true;
            }

            m_Providers[providerName] = providerLevel;
            WriteEntry();
        }

        public void DisableProvider(string providerName)
        {
            if (m_Providers.Remove(providerName))
            {
                WriteEntry();
            }
        }

        public void Dispose()
        {
            if (StopOnDispose && m_IsStarted)
            {
                File.Delete(EntryPath(m_SessionName));
                if (m_FileName == null)
                {
                    File.Delete(EventFileName);
                }

                m_IsStarted = false;
            }
        }

        private static string EntryPath(string sessionName)
        {
            return Path.Combine(s_SessionsFolder, sessionName + ".session");
        }

        private void WriteEntry()
        {
            var lines = new List<string> { m_FileName ?? string.Empty };
            foreach (KeyValuePair<string, TraceEventLevel> provider in m_Providers)
            {
                lines.Add(provider.Key + "\t" + provider.Value);
            }

            File.WriteAllLines(EntryPath(m_SessionName), lines);
        }
    }
}
