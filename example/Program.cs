/*
 * Shows the two ways to consume events. With the first argument "live", it opens a live session
 * for the remaining provider names at Verbose and prints each raised event until Enter is pressed.
 * Otherwise it asks the service over unsecured net.tcp for its folder, reads every file there that
 * matches the filter, and prints the contributing providers, then each event.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.ServiceModel;
using Microsoft.Diagnostics.Tracing;
using Siemens.Automation.Tracing.ETW.EventCollector.Comm.SvcContract;
using Siemens.Automation.Tracing.ETW.EventCollector.Logic;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Example
{
    /// <summary>
    /// With no argument: asks the running service for its folder and prints the events recorded
    /// there. With "live" and provider names: prints those providers' events as they come, until
    /// Enter.
    /// </summary>
    internal static class Program
    {
        internal static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "live")
            {
                using (var liveSession = new LiveCollectorSession(args.Skip(1).Select(name => new TracingEventSource(name, TraceEventLevel.Verbose))))
                {
                    liveSession.TraceEventAddedEvent += (sender, e) => Print(e.AddedTraceEvent);
                    Console.WriteLine("Listening to " + string.Join(", ", liveSession.ContributingProviders) + "; Enter stops.");
                    Console.ReadLine();
                }

                return;
            }

            var factory = new ChannelFactory<ITraceEventCollectorV10>(new NetTcpBinding(SecurityMode.None), Constants.ServiceAddress);
            try
            {
                string folder = factory.CreateChannel().GetCollectedTraceFileName();
                Console.WriteLine("Folder: " + folder);
                using (var reader = new TraceEventFileReader(Directory.GetFiles(folder, Constants.EtlFileSearchFilter), new FileSystem()))
                {
                    Console.WriteLine("Providers: " + string.Join(", ", reader.ContributingProviders));
                    foreach (TraceEvent traceEvent in reader.GetTraceEvents())
                    {
                        Print(traceEvent);
                    }
                }
            }
            catch (FaultException<UnknownFault> ex)
            {
                // Caught before the general FaultException so that the log path in its detail can
                // be shown.
                Console.WriteLine("UnknownFault: " + ex.Message + "; see " + ex.Detail.LogFilePath);
            }
            catch (FaultException ex)
            {
                // For a typed fault, the generic argument's name is the fault kind, for example
                // IoFault. A plain FaultException has none, so the name is null and the line
                // starts with ": ".
                Console.WriteLine(ex.GetType().GetGenericArguments().FirstOrDefault()?.Name + ": " + ex.Message);
            }
            finally
            {
                // Abort tears the channels down without a closing handshake and does not throw,
                // even when the service has faulted.
                factory.Abort();
            }
        }

        private static void Print(TraceEvent traceEvent)
        {
            Console.WriteLine(traceEvent.ProviderName + ": " + traceEvent.EventName);
        }
    }
}
