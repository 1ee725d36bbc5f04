/*
 * Hands clients the collector logic's folder of collected trace files. A flag set atomically lets
 * at most one call run the logic at a time, and an overlapping call fails at once with a busy
 * fault instead of waiting. Failures are logged and sent back as typed faults: IO and access
 * errors by kind, and anything else with the log file's path.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Siemens.Automation.Tracing.ETW.EventCollector.Comm.SvcContract;
using Siemens.Automation.Tracing.ETW.EventCollector.Communication.Logging;
using Siemens.Automation.Tracing.ETW.EventCollector.Logic;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Communication.Hosting
{
    /// <summary>
    /// The one instance takes calls concurrently; a call that comes while another one switches
    /// files gets ServiceBusyFault.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class TraceEventCollector : ITraceEventCollectorV10
    {
        private readonly ITraceEventFileCollectorLogic m_CollectorLogic;
        private readonly ServiceLog m_Log;
        /// <summary>
        /// 1 while a call runs the collector logic, 0 otherwise; it is set only through
        /// CompareExchange and cleared in the finally block.
        /// </summary>
        private int m_IsBusy;

        internal TraceEventCollector(ITraceEventFileCollectorLogic collectorLogic, ServiceLog log)
        {
            m_CollectorLogic = collectorLogic;
            m_Log = log;
        }

        public string GetCollectedTraceFileName()
        {
            // A non-zero result means another call holds the flag. Throwing here, before the try,
            // leaves that call's flag untouched.
            if (Interlocked.CompareExchange(ref m_IsBusy, 1, 0) != 0)
            {
                m_Log.Error("GetCollectedTraceFileName was called while another call switched files.", null);
                throw new FaultException<ServiceBusyFault>(new ServiceBusyFault());
            }

            try
            {
                return m_CollectorLogic.GetCollectedTraceFilesDirectoryPath();
            }
            catch (Exception ex)
            {
                m_Log.Error("GetCollectedTraceFileName failed.", ex);
                if (ex is IOException)
                {
                    throw new FaultException<IoFault>(new IoFault(), ex.Message);
                }

                if (ex is UnauthorizedAccessException)
                {
                    throw new FaultException<UnauthorizedAccessFault>(new UnauthorizedAccessFault(), ex.Message);
                }

                // Only this fault carries the log path, so the client can find the logged
                // exception with its stack trace.
                throw new FaultException<UnknownFault>(new UnknownFault { LogFilePath = m_Log.FilePath }, ex.Message);
            }
            finally
            {
                m_IsBusy = 0;
            }
        }
    }
}
