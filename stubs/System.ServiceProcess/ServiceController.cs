// Stand-in for the Windows service control manager, which can't be had on Linux (Mono's
// ServiceController throws NotImplementedException). Only the test project references it:
// Mono loads this System.ServiceProcess.dll beside the tests before its own, while the
// program builds against the real one. Each service's status is kept in memory.
namespace System.ServiceProcess
{
    using System.Collections.Generic;
    using System.Threading;

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private static readonly Dictionary<string, ServiceControllerStatus> statuses = new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        public string MachineName { get; set; }

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (statuses)
                    return statuses.TryGetValue(ServiceName, out ServiceControllerStatus status) ? status : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            lock (statuses)
                statuses[ServiceName] = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            lock (statuses)
                statuses[ServiceName] = ServiceControllerStatus.Stopped;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + ".");
                Thread.Sleep(100);
            }
        }
    }
}
