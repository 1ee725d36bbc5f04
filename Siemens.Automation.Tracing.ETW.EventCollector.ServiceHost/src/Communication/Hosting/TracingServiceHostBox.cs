/*
 * Hosts the trace collector over WCF: OpenHost builds the file collector logic from the
 * configuration and the real file system, wraps it with the log in one TraceEventCollector service
 * object, and opens a net.tcp endpoint for it. Dispose closes the host before disposing the
 * collector logic, so the endpoint stops taking calls before the logic it serves is released. Both
 * fields stay null until OpenHost runs and are null again after Dispose.
 */
using System;
using System.IO.Abstractions;
using System.ServiceModel;
using Siemens.Automation.Tracing.ETW.EventCollector.Comm.SvcContract;
using Siemens.Automation.Tracing.ETW.EventCollector.Communication.Logging;
using Siemens.Automation.Tracing.ETW.EventCollector.Logic;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Communication.Hosting
{
    /// <summary>
    /// Owns the file collector and the WCF host that hands its folder to clients.
    /// </summary>
    internal sealed class TracingServiceHostBox : IDisposable
    {
        private readonly ITraceConfiguration m_TraceConfiguration;
        private readonly ServiceLog m_Log;
        private ITraceEventFileCollectorLogic m_CollectorLogic;
        private System.ServiceModel.ServiceHost m_ServiceHost;

        internal TracingServiceHostBox(ITraceConfiguration traceConfiguration, ServiceLog log)
        {
            m_TraceConfiguration = traceConfiguration;
            m_Log = log;
        }

        /// <summary>
        /// Starts recording, then opens the endpoint at Constants.ServiceAddress.
        /// </summary>
        internal void OpenHost()
        {
            m_CollectorLogic = TraceEventFIleCollectorLogicFactory.CreateEventCollectorLogic(m_TraceConfiguration, new FileSystem());
            // The host is given a single service object, so every client shares this one collector
            // logic and log.
            m_ServiceHost = new System.ServiceModel.ServiceHost(new TraceEventCollector(m_CollectorLogic, m_Log));
            // Clients must reach the service through the ITraceEventCollectorV10 contract at this
            // exact address.
            m_ServiceHost.AddServiceEndpoint(typeof(ITraceEventCollectorV10), new NetTcpBinding(SecurityMode.None), Constants.ServiceAddress);
            m_ServiceHost.Open();
            m_Log.Info("Listening at " + Constants.ServiceAddress + ".");
        }

        /// <summary>
        /// Closes the host and stops recording; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_ServiceHost != null)
            {
                m_ServiceHost.Close();
                m_ServiceHost = null;
            }

            if (m_CollectorLogic != null)
            {
                m_CollectorLogic.Dispose();
                m_CollectorLogic = null;
            }
        }
    }
}
