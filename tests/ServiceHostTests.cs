/*
 * Tests the host layer: merging XML configuration files, the WCF endpoint and its fault mapping,
 * the busy guard, the size cap on the trace folder, and the service's life cycle through
 * construction, start and stop. Most tests work in fresh temporary folders. The life-cycle test
 * uses the service's fixed folders and real machine-wide sessions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using Siemens.Automation.Tracing.ETW.EventCollector.Comm.SvcContract;
using Siemens.Automation.Tracing.ETW.EventCollector.Communication.Hosting;
using Siemens.Automation.Tracing.ETW.EventCollector.Communication.Logging;
using Siemens.Automation.Tracing.ETW.EventCollector.Logic;
using Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost;
using Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost.Configuration;
using Xunit;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Tests
{
    public class ServiceHostTests
    {
        /// <summary>
        /// One temporary log file, shared by every test that builds a collector directly.
        /// </summary>
        private static readonly ServiceLog s_Log = new ServiceLog(Path.GetTempFileName());

        [Fact]
        public void ConfigurationReadsAllFilesKeepsFirstLevelAndRejectsInvalidXml()
        {
            string folder = new TestConfiguration().TraceFilePath;
            // Places the schema next to the configuration files that TraceConfiguration reads.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.MetaXsdFileName), Path.Combine(folder, Constants.MetaXsdFileName));
            string first = WriteConfiguration(folder, "First.Xml", "<EventSource name='A' eventLevel='Error'/><EventSource name='B'/>");
            string second = WriteConfiguration(folder, "Second.Xml", "<EventSource name='A' eventLevel='Warning'/><EventSource name='C' eventLevel='Unknown'/>");
            string invalid = WriteConfiguration(folder, "Invalid.Xml", "<EventSource eventLevel='Error'/>");

            ITraceConfiguration configuration = new TraceConfiguration(new[] { first, second });

            // A appears in both files and keeps the first file's Error. B has no level, and C has
            // Unknown, and both end up Verbose.
            Assert.Equal(new[] { "A:Error", "B:Verbose", "C:Verbose" },
                configuration.GetTracingEventProviders().Select(source => source.Name + ":" + source.Level));
            // The EventSource without a name invalidates the file, and the constructor throws.
            Assert.Throws<InvalidOperationException>(() => new TraceConfiguration(new[] { invalid }));
        }

        [Fact]
        public void ClientGetsFolderOverWcfAndIoFailureAsIoFault()
        {
            var configuration = new TestConfiguration("Test-A");
            using (var hostBox = new TracingServiceHostBox(configuration, s_Log))
            {
                // Listens at the fixed service address, which is why tests that host the service
                // cannot overlap.
                hostBox.OpenHost();
                var factory = new ChannelFactory<ITraceEventCollectorV10>(new NetTcpBinding(SecurityMode.None), Constants.ServiceAddress);
                ITraceEventCollectorV10 client = factory.CreateChannel();

                // The call switches recording files, leaving the first file and a new one in the
                // folder.
                Assert.Equal(configuration.TraceFilePath, client.GetCollectedTraceFileName());
                Assert.Equal(2, configuration.EtlFiles().Length);

                // With the folder gone, the next switch fails with an IO error, which reaches the
                // client as IoFault.
                Directory.Delete(configuration.TraceFilePath, true);
                Assert.Throws<FaultException<IoFault>>(() => client.GetCollectedTraceFileName());
                factory.Abort();
            }
        }

        [Fact]
        public void FailuresBecomeTypedFaultsAndConcurrentCallIsBusy()
        {
            var unauthorized = new TraceEventCollector(new FailingCollectorLogic(new UnauthorizedAccessException()), s_Log);
            Assert.Throws<FaultException<UnauthorizedAccessFault>>(() => unauthorized.GetCollectedTraceFileName());

            var unknown = new TraceEventCollector(new FailingCollectorLogic(new InvalidOperationException()), s_Log);
            // An exception that is neither IO nor access becomes UnknownFault, whose detail
            // carries this log's path.
            Assert.Equal(s_Log.FilePath, Assert.Throws<FaultException<UnknownFault>>(() => unknown.GetCollectedTraceFileName()).Detail.LogFilePath);

            // Without an exception, the logic blocks until Release is set, so the call keeps
            // holding the busy flag.
            var blocking = new FailingCollectorLogic(null);
            var busy = new TraceEventCollector(blocking, s_Log);
            var firstCall = new Thread(() => busy.GetCollectedTraceFileName());
            firstCall.Start();
            // Entered is set only inside the logic, so once it fires, the first call holds the
            // flag.
            Assert.True(blocking.Entered.Wait(TimeSpan.FromSeconds(10)));
            // The second call fails at once instead of waiting for the first.
            Assert.Throws<FaultException<ServiceBusyFault>>(() => busy.GetCollectedTraceFileName());
            blocking.Release.Set();
            firstCall.Join();
            // With the first call finished, the flag is clear again and a call goes through.
            Assert.Equal("done", busy.GetCollectedTraceFileName());
        }

        [Fact]
        public void FolderCapDeletesOldestFilesBeyondLimit()
        {
            string folder = new TestConfiguration().TraceFilePath;
            // Write times rise with the index, so 0.etl is the oldest file.
            int[] sizes = { 100, 200, 200 };
            for (int index = 0; index < sizes.Length; index++)
            {
                string path = Path.Combine(folder, index + ".etl");
                File.WriteAllBytes(path, new byte[sizes[index]]);
                File.SetLastWriteTime(path, DateTime.Now.AddMinutes(index));
            }

            // Does not match *.etl, so it neither counts toward the limit nor gets deleted.
            File.WriteAllBytes(Path.Combine(folder, "other.log"), new byte[500]);

            // The three files total 500 bytes, over the 450 limit. Deleting the oldest, 0.etl,
            // leaves 400, so 1.etl and 2.etl stay.
            FileIoUtilities.DeleteOldFilesInDirectoryExceedingGivenSize(folder, "*.etl", 450);

            Assert.Equal(new[] { "1.etl", "2.etl", "other.log" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        /// <summary>
        /// Runs as root: the service works in its fixed folders; the start creates the data folder
        /// first, since Mono has no ACLs.
        /// </summary>
        [Fact]
        public void ServiceClosesLeftoversThenStartsAndStopsHostAndRecording()
        {
            Directory.CreateDirectory(Constants.CommonApplicationDataETWEventCollectorPath);
            string leftoverFile = Path.Combine(Constants.CommonApplicationDataETWEventCollectorPath, "leftover.etl");
            // A file session with the name prefix the service looks for, left active as if from an
            // earlier run.
            var leftover = new TraceEventSession("Siemens.Automation.Diagnostics.Tracing.EventCollector.FileSession.leftover", leftoverFile);
            leftover.EnableProvider("Test-A", TraceEventLevel.Verbose);
            string metaFile = WriteConfiguration(Directory.CreateDirectory(Constants.CommonProgramFilesETWEventCollectorMetaPath).FullName, "Test.Xml", "<EventSource name='Test-A'/>");
            try
            {
                // Construction alone stops every active session, removes the leftover's recorded
                // file and logs its initialization.
                var service = new EventCollectorService();
                Assert.Empty(TraceEventSession.GetActiveSessionNames());
                Assert.False(File.Exists(leftoverFile));
                Assert.Contains("Initializing", File.ReadAllText(LogProvider.Log.FilePath));

                // OnStart opens the host and starts one file session from the meta folder's
                // configuration.
                InvokeServiceBase("OnStart", service, new object[] { new string[0] });
                Assert.Single(TraceEventSession.GetActiveSessionNames());
                var factory = new ChannelFactory<ITraceEventCollectorV10>(new NetTcpBinding(SecurityMode.None), Constants.ServiceAddress);
                ITraceEventCollectorV10 client = factory.CreateChannel();
                // The call's file switch leaves two .etl files in the fixed data folder.
                Assert.Equal(Constants.CommonApplicationDataETWEventCollectorPath, client.GetCollectedTraceFileName());
                Assert.Equal(2, Directory.GetFiles(Constants.CommonApplicationDataETWEventCollectorPath, "*.etl").Length);
                // OnStop ends the recording and closes the host, so the next call cannot reach the
                // service.
                InvokeServiceBase("OnStop", service, null);

                Assert.Empty(TraceEventSession.GetActiveSessionNames());
                // Any exception type is accepted, since a closed endpoint can fail in more than
                // one way.
                Assert.ThrowsAny<Exception>(() => client.GetCollectedTraceFileName());
                factory.Abort();
            }
            finally
            {
                File.Delete(metaFile);
            }
        }

        private static void InvokeServiceBase(string methodName, EventCollectorService service, object[] arguments)
        {
            // OnStart and OnStop are protected on ServiceBase, so they are reached through
            // reflection.
            typeof(ServiceBase).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, arguments);
        }

        private static string WriteConfiguration(string folder, string fileName, string eventSources)
        {
            string path = Path.Combine(folder, fileName);
            // Wraps the given EventSource elements in the root and EventSources elements of the
            // configuration namespace.
            File.WriteAllText(path, "<DiagnosticsEventSession xmlns='" + Constants.MetaNamespaceName + "'><EventSources>" + eventSources + "</EventSources></DiagnosticsEventSession>");
            return path;
        }

        /// <summary>
        /// Throws the given exception; without one, blocks until released and returns "done".
        /// </summary>
        private class FailingCollectorLogic : ITraceEventFileCollectorLogic
        {
            private readonly Exception m_Exception;

            internal FailingCollectorLogic(Exception exception)
            {
                m_Exception = exception;
            }

            internal ManualResetEventSlim Entered { get; } = new ManualResetEventSlim();

            internal ManualResetEventSlim Release { get; } = new ManualResetEventSlim();

            public string GetCollectedTraceFilesDirectoryPath()
            {
                if (m_Exception != null)
                {
                    throw m_Exception;
                }

                Entered.Set();
                Release.Wait();
                return "done";
            }

            public void Dispose()
            {
            }
        }
    }
}
