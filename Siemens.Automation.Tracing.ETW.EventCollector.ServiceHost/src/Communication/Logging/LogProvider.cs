using System;
using System.IO;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Communication.Logging
{
    /// <summary>
    /// Holds the service's log, a file in the folder that clients get the trace files from.
    /// </summary>
    internal static class LogProvider
    {
        internal static readonly ServiceLog Log = new ServiceLog(
            Path.Combine(Constants.CommonApplicationDataETWEventCollectorPath, Constants.LogFileName + ".log"));
    }

    /// <summary>
    /// Appends timestamped lines to one file; calls from several threads are written one at a time.
    /// </summary>
    internal class ServiceLog
    {
        private readonly object m_Lock = new object();

        internal ServiceLog(string filePath)
        {
            FilePath = filePath;
        }

        internal string FilePath { get; }

        internal void Info(string message)
        {
            Write("INFO", message);
        }

        internal void Error(string message, Exception exception)
        {
            Write("ERROR", message + Environment.NewLine + exception);
        }

        private void Write(string level, string message)
        {
            lock (m_Lock)
            {
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
