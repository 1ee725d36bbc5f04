using System;

namespace Siemens.Automation.Tracing.ETW.EventCollector
{
    /// <summary>
    /// Static class that contains all constant values for the EventCollector
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Name of the Windows service
        /// </summary>
        internal static readonly string ServiceName = @"Siemens Diagnostics Data Collector Service";

        /// <summary>
        /// Sub-directory in Program Files which stores files specific to the Etw Event Collector Service
        /// </summary>
        internal static readonly string ETWEventCollectorPath = "\\Siemens\\ETWEventCollector";

        /// <summary>
        /// Location of the meta files
        /// </summary>
        internal static readonly string CommonProgramFilesETWEventCollectorMetaPath
            = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)
            + ETWEventCollectorPath + "\\Meta\\";

        /// <summary>
        /// Location of files written by Etw Event Collector Service
        /// </summary>
        internal static readonly string CommonApplicationDataETWEventCollectorPath
            = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + ETWEventCollectorPath;

        /// <summary>
        /// Namespacename for DiagnosticsEventSession.xsd
        /// </summary>
        internal static readonly string MetaNamespaceName
            = "http://www.siemens.com/Automation/2019/ETWEventCollectorService";

        /// <summary>
        /// Filename of Metafile for CircularFile definition
        /// </summary>
        internal static readonly string MetaXsdFileName =
            "Automation-Tracing-ETW-EventCollector-DiagnosticsEventSession.xsd";

        /// <summary>
        /// Default name of logfiles for the service
        /// </summary>
        internal static readonly string LogFileName = "Service";

        /// <summary>
        /// Maximum Filesize in Mb for Etl-Files of a SingleFile-EventSession
        /// </summary>
        internal static readonly int MaxEtlFileSize = 10;

        /// <summary>
        /// Default Search Filter for '*.Etl' files
        /// </summary>
        internal static readonly string EtlFileSearchFilter = "*.etl";
    }
}
