/*
 * Static helpers that find Windows services by exact, case-sensitive name and wait on their
 * status. Each lookup enumerates all services again, and a missing service gives false or a silent
 * return.
 */
using System.ServiceProcess;

namespace PritaTia
{
  public class WinServices
  {
    public static ServiceController? GetService(string serviceName)
    {
      var services = ServiceController.GetServices();
      // string.Equals is ordinal here, so the name must match in case.
      return services.FirstOrDefault(s => s.ServiceName.Equals(serviceName));
    }

    public static bool IsServiceRunning(string serviceName)
    {
      ServiceControllerStatus serviceControllerStatus;
      // Polls at most 30 times, 100 ms apart (about 3 seconds), and fetches a fresh controller on
      // each pass. A pending state left after the last pass counts as not running.
      uint i = 0;
      do
      {
        var service = GetService(serviceName);
        if (service == null) return false;
        Thread.Sleep(100);
        serviceControllerStatus = service.Status;
        if (serviceControllerStatus == ServiceControllerStatus.Running || serviceControllerStatus == ServiceControllerStatus.Stopped)
        {
          break;
        }
      } while (++i < 30);
      return serviceControllerStatus == ServiceControllerStatus.Running;
    }

    public static bool IsServiceInstalled(string serviceName)
    {
      var serviceController = GetService(serviceName);
      return serviceController != null; ;
    }

    public static void StartService(string serviceName)
    {
      var service = GetService(serviceName);
      if (service == null) return;
      service.Start();
      // Refresh is needed because ServiceController caches Status. This loop has no time limit.
      do
      {
        Thread.Sleep(100);
        service.Refresh();
      } while (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.Stopped);
    }

    public static void StopService(string serviceName)
    {
      var service = GetService(serviceName);
      if (service == null) return;
      service.Stop();
      // Without a timeout, this blocks until the service reports Stopped.
      service.WaitForStatus(ServiceControllerStatus.Stopped);
    }
  }
}
