/*
 * Keeps one file-backed collector session writing events to an .etl file in the configured trace
 * directory, named with a fixed prefix and a UTC timestamp. The constructor opens the first
 * session. Each call to GetCollectedTraceFilesDirectoryPath rolls over to a fresh file: it creates
 * a new session before disposing the current one, then returns the directory so the earlier files
 * can be handled. Disposal releases the current session and clears the field.
 */
using System;
using System.IO.Abstractions;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Logic
{
    internal class TraceEventFileCollectorLogic : ITraceEventFileCollectorLogic, IDisposable
    {
        private const string s_FileNameExtension = ".etl";
        private FileCollectorSession m_FileCollectorSession;
        private readonly ITraceConfiguration m_TraceConfiguration;
        private readonly IFileSystem m_FileSystem;

        internal TraceEventFileCollectorLogic(ITraceConfiguration traceConfiguration, IFileSystem fileSystem)
        {
            if (traceConfiguration == null)
            {
                throw new ArgumentNullException(nameof(traceConfiguration));
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            m_TraceConfiguration = traceConfiguration;
            m_FileSystem = fileSystem;
            m_FileCollectorSession = CreateFileCollectorSession(traceConfiguration);
        }

        string ITraceEventFileCollectorLogic.GetCollectedTraceFilesDirectoryPath()
        {
            // A caller may use the returned directory path to delete log files, so logging continues in a new FileCollectorSession.
            var newFileCollectorSession = CreateFileCollectorSession(m_TraceConfiguration);
            // After the new FileCollectorSession has been created the current session should be stopped
            this.DisposeFileCollectorSession();
            m_FileCollectorSession = newFileCollectorSession;
            // This is the directory, not a single file; by this point the previous file's session
            // has already been disposed.
            return m_TraceConfiguration.TraceFilePath;
        }

        internal FileCollectorSession CreateFileCollectorSession(ITraceConfiguration traceConfiguration)
        {
            // The file name is the prefix, the timestamp and the extension, joined to
            // TraceFilePath through the injected file system.
            string outputFilePath = m_FileSystem.Path.Combine(traceConfiguration.TraceFilePath,
                "TIA_ADiag_" + GetDateTimeString() + s_FileNameExtension);
            return new FileCollectorSession(traceConfiguration, outputFilePath);
        }

        private string GetDateTimeString()
        {
            var now = DateTime.UtcNow;
            // Each part is zero-padded and the parts are joined without separators; a millisecond
            // value of 7 becomes 07, while 123 keeps three digits.
            return now.Year.ToString("0000") +
                now.Month.ToString("00") +
                now.Day.ToString("00") +
                now.Hour.ToString("00") +
                now.Minute.ToString("00") +
                now.Second.ToString("00") +
                now.Millisecond.ToString("00");
        }

        internal void DisposeFileCollectorSession()
        {
            // The field is null only after Dispose. This method does not clear the reference, so
            // its callers either replace it or null it.
            if (m_FileCollectorSession != null)
            {
                m_FileCollectorSession.Dispose();
            }
        }

        #region IDisposable
        private bool m_IsDisposed;

        protected virtual void Dispose(bool disposing)
        {
            if (!m_IsDisposed)
            {
                if (disposing)
                {
                    this.DisposeFileCollectorSession();
                    // Clearing the field makes any later DisposeFileCollectorSession call do
                    // nothing.
                    m_FileCollectorSession = null;
                }

                m_IsDisposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
