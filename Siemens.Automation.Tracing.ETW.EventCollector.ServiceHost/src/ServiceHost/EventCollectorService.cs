/*
 * Runs as the Windows service that hosts the trace collector. Its constructor ends active trace
 * sessions whose names contain the session prefix, empties the trace folder or creates it, and
 * sets up a watcher on .etl file sizes. It then builds the host box from the XML trace
 * configuration. OnStart opens that host and throws when construction left no host box. Each size
 * change of a trace file triggers a pass that deletes the oldest .etl files beyond the folder
 * limit.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Diagnostics.Tracing.Session;
using Siemens.Automation.Tracing.ETW.EventCollector.Communication.Hosting;
using Siemens.Automation.Tracing.ETW.EventCollector.Communication.Logging;
using Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost.Configuration;

namespace Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost
{
    internal class EventCollectorService : ServiceBase
    {
        public EventCollectorService()
        {
            try
            {
                CloseRedundantTracingSessions();
                CleanupTracingDirectory();
                // The folder must exist before InitializeComponent, because the FileSystemWatcher
                // constructor throws for a missing directory.
                CreateTracingDirectory();
                InitializeComponent();
                LogProvider.Log.Info("Initializing " + ServiceName + ".");
                m_HostBox = new TracingServiceHostBox(new TraceConfiguration(), LogProvider.Log);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException, as raised for bad XML meta files, is caught
                // here; m_HostBox then stays null and OnStart reports the failure with the log
                // path. Other exceptions leave the constructor.
                LogProvider.Log.Error("Could not host " + ServiceName + "!", ex);
            }
        }

        private IContainer components;
        private FileSystemWatcher m_FileSystemWatcher;
        private TracingServiceHostBox m_HostBox;
        private const string s_SessionNamePattern = "Siemens.Automation.Diagnostics.Tracing.EventCollector.FileSession.";
        /// <summary>
        /// 450 MB in total for *.etl files.
        /// </summary>
        private const int MaximumTracingFolderSize = 450 * 1024 * 1024;

        protected override void OnStart(string[] args)
        {
            if (m_HostBox == null)
            {
                throw new InvalidOperationException("Could not host " + ServiceName + "! See " + LogProvider.Log.FilePath + ".");
            }
            m_HostBox.OpenHost();
        }

        protected override void OnStop()
        {
            m_HostBox.Dispose();
        }

        private void CloseRedundantTracingSessions()
        {
            foreach (string sessionName in TraceEventSession.GetActiveSessionNames().FindAll(x => x.Contains(s_SessionNamePattern)))
            {
                TraceEventSession traceSession = TraceEventSession.GetActiveSession(sessionName);
                traceSession.Dispose();
            }
        }

        private static void CleanupTracingDirectory()
        {
            if (Directory.Exists(Constants.CommonApplicationDataETWEventCollectorPath))
            {
                // Deletes every file directly in the folder, not only .etl files; subfolders and
                // their contents are kept.
                string[] filePaths = Directory.GetFiles(Constants.CommonApplicationDataETWEventCollectorPath);
                foreach (string path in filePaths)
                {
                    FileInfo fileInfo = new FileInfo(path);
                    fileInfo.Delete();
                }
            }
        }

        private static void CreateTracingDirectory()
        {
            if (!Directory.Exists(Constants.CommonApplicationDataETWEventCollectorPath))
            {
                // Gives the LocalService account, which the installer sets as the service account,
                // full control over the new folder.
                FileIoUtilities.CreateDirectoryWithFullAccessControl(Constants.CommonApplicationDataETWEventCollectorPath, System.Security.Principal.WellKnownSidType.LocalServiceSid);
            }
        }

        private static void OnFileSizeChanged(object sender, FileSystemEventArgs e)
        {
            DeleteEtlFilesIfExceedsLimit();
        }

        private static void DeleteEtlFilesIfExceedsLimit()
        {
            // The 450 MB limit is 471,859,200 bytes, passed as a total for all matching files
            // rather than per file.
            FileIoUtilities.DeleteOldFilesInDirectoryExceedingGivenSize(Constants.CommonApplicationDataETWEventCollectorPath, Constants.EtlFileSearchFilter, MaximumTracingFolderSize);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
                components = null;
                // The watcher is unhooked and disposed only when components is set, which
                // InitializeComponent does in the same pass that creates the watcher.
                m_FileSystemWatcher.Changed -= OnFileSizeChanged;
                m_FileSystemWatcher.Dispose();
                m_FileSystemWatcher = null;
                if (m_HostBox != null) m_HostBox.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = Constants.ServiceName;
            m_FileSystemWatcher = new FileSystemWatcher(Constants.CommonApplicationDataETWEventCollectorPath, Constants.EtlFileSearchFilter);
            m_FileSystemWatcher.Changed += OnFileSizeChanged;
            m_FileSystemWatcher.NotifyFilter = NotifyFilters.Size;
            m_FileSystemWatcher.EnableRaisingEvents = true;

        }
    }
}
