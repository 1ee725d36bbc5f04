/*
 * Declares a WCF service contract with one operation that returns a collected trace file name,
 * plus data-contract fault types the service can report as typed faults. Only UnknownFault carries
 * a value, a log file path.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Siemens.Automation.Tracing.ETW.EventCollector.Comm.SvcContract
{
    [DataContract]
    public class IoFault
    {
    }

    [DataContract]
    public class ServiceBusyFault
    {
    }

    [DataContract]
    public class UnauthorizedAccessFault
    {
    }

    [DataContract]
    public class UnknownFault
    {
        [DataMember]
        public string LogFilePath { get; set; }
    }

    [ServiceContract]
    public interface ITraceEventCollectorV10
    {
        /// <summary>
        /// Callers may receive FaultException&lt;T&gt; for any of these four fault types instead of
        /// a file name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(UnknownFault))]
        [FaultContract(typeof(IoFault))]
        [FaultContract(typeof(UnauthorizedAccessFault))]
        [FaultContract(typeof(ServiceBusyFault))]

        string GetCollectedTraceFileName();
    }
}
