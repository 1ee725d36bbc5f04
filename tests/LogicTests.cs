/*
 * Exercises the collector logic against machine-wide sessions: recording configured providers into
 * files that switch on request and reading them back, and a live session that raises only its own
 * providers' events. TraceEventSession.WriteEvent hands each event to every active session that
 * enabled its provider at that level.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using Siemens.Automation.Tracing.ETW.EventCollector.Logic;
using Xunit;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Tests
{
    public class LogicTests
    {
        [Fact]
        public void RecordsConfiguredProvidersAcrossFileSwitchAndReadsThemBack()
        {
            var configuration = new TestConfiguration("Test-A", "Test-B");
            string firstFile;
            using (ITraceEventFileCollectorLogic collector = TraceEventFIleCollectorLogicFactory.CreateEventCollectorLogic(configuration, new FileSystem()))
            {
                firstFile = configuration.EtlFiles().Single();
                TraceEventSession.WriteEvent("Test-A", "First", TraceEventLevel.Informational);
                // Not in the configuration, so no session records it.
                TraceEventSession.WriteEvent("Test-Other", "NotConfigured", TraceEventLevel.Informational);
                // Always passes the level check, so this is recorded; the read-back below still
                // lists only First and Second, so the reader drops events named ManifestData.
                TraceEventSession.WriteEvent("Test-A", "ManifestData", TraceEventLevel.Always);
                // File names carry the time to the millisecond.
                Thread.Sleep(10);

                // Asking for the folder switches recording to a new file, which the count of two
                // checks.
                Assert.Equal(configuration.TraceFilePath, collector.GetCollectedTraceFilesDirectoryPath());
                Assert.Equal(2, configuration.EtlFiles().Length);
                // Lands in the second file, which is recorded into until the collector is
                // disposed.
                TraceEventSession.WriteEvent("Test-B", "Second", TraceEventLevel.Verbose);
            }

            // Written after disposal, so it stays out of the read-back.
            TraceEventSession.WriteEvent("Test-A", "AfterDispose", TraceEventLevel.Informational);
            string secondFile = configuration.EtlFiles().Single(file => file != firstFile);
            using (var reader = new TraceEventFileReader(new[] { firstFile, secondFile }, new FileSystem()))
            {
                Assert.Equal(new[] { "Test-A/First", "Test-B/Second" },
                    reader.GetTraceEvents().Select(e => e.ProviderName + "/" + e.EventName));
                // Sorted before comparing, so the order the reader reports does not matter.
                Assert.Equal(new[] { "Test-A", "Test-B" }, reader.ContributingProviders.OrderBy(name => name));
            }
        }

        [Fact]
        public void ReaderRejectsMissingFile()
        {
            Assert.Throws<ArgumentException>(() => new TraceEventFileReader("missing.etl", new FileSystem()));
        }

        [Fact]
        public void LiveSessionRaisesEventsOfItsProvidersAndStopsOnDispose()
        {
            var received = new List<string>();
            var arrived = new ManualResetEventSlim();
            using (var live = new LiveCollectorSession(new[] { new TracingEventSource("Test-Live", TraceEventLevel.Warning) }))
            {
                live.TraceEventAddedEvent += (sender, e) =>
                {
                    received.Add(e.AddedTraceEvent.EventName);
                    arrived.Set();
                };
                // The session enabled Test-Live at Warning (3); Informational (4) is more verbose,
                // so this event is never written.
                TraceEventSession.WriteEvent("Test-Live", "TooVerbose", TraceEventLevel.Informational);
                TraceEventSession.WriteEvent("Test-Live", "ManifestData", TraceEventLevel.Always);
                TraceEventSession.WriteEvent("Test-Live", "Live", TraceEventLevel.Error);

                Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)));
                // ManifestData reaches the session file before Live, so its absence shows the live
                // session drops those events too.
                Assert.Equal(new[] { "Live" }, received);
            }

            // Disposal removed the live session's entry.
            Assert.DoesNotContain("Siemens.Automation.Diagnostics.Tracing.EventCollector.LiveSession", TraceEventSession.GetActiveSessionNames());
        }
    }
}
