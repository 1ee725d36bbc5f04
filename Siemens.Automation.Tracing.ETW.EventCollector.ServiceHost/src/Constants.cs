/*
 * Holds the names, folders and limits that the service host shares. These are the service name
 * used by both the service and its installer, the folder of XML meta files and their schema
 * namespace, the trace output folder, and the search pattern for trace files.
 */
using System;

namespace Siemens.Automation.Tracing.ETW.EventCollector
{
    static class Constants
    {
        internal static readonly string ServiceName = "Siemens Diagnostics Data Collector Service";
        internal static readonly string ETWEventCollectorPath = @"\Siemens\ETWEventCollector";
        /// <summary>
        /// Ends in a separator, so file names can be appended directly. Both folder paths are
        /// resolved once, when the class is first used.
        /// </summary>
        internal static readonly string CommonProgramFilesETWEventCollectorMetaPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + ETWEventCollectorPath + @"\Meta\";
        internal static readonly string CommonApplicationDataETWEventCollectorPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + ETWEventCollectorPath;
        internal static readonly string MetaNamespaceName = "http://www.siemens.com/Automation/2019/ETWEventCollectorService";
        internal static readonly string MetaXsdFileName = "Automation-Tracing-ETW-EventCollector-DiagnosticsEventSession.xsd";
        internal static readonly string LogFileName = "Service";
        internal static readonly int MaxEtlFileSize = 10; //MB
        internal static readonly string EtlFileSearchFilter = "*.etl";
        /// <summary>
        /// Endpoint of ITraceEventCollectorV10 on this machine.
        /// </summary>
        internal static readonly string ServiceAddress = "net.tcp://localhost:8733/Siemens/ETWEventCollector";
    }
}
