/*
 * Static helpers that start and stop Windows services and kill processes by name. They report the
 * outcome as a status string or a count instead of throwing, and log any exception. The update
 * checker relies on these return values: "OK", "Already running!", "Already stopped!" or
 * "Exception" from the service calls, and the number of killed processes from KillProcess.
 */
using Easy.Logger.Interfaces;
using System;
using System.Threading.Tasks;
using System.ServiceProcess;

namespace SylaRenUpdaterService
{
    static class ServiceManager
    {
        private static readonly ILogService logService;
        private static readonly IEasyLogger logger;

        static ServiceManager()
        {
            logService = Easy.Logger.Log4NetService.Instance;
            logger = logService.GetLogger("ServiceManager");
        }

        /// <summary>
        /// Any status other than Stopped, including StartPending or StopPending, returns "Already
        /// running!" without acting, so only a fully stopped service is started. If the service
        /// does not reach Running within the timeout, WaitForStatus throws, which is caught and
        /// returned as "Exception".
        /// </summary>
        public static string StartServiceIfStopped(string serviceName, int timeoutMilliseconds)
        {
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    logger.Warn(serviceName + " status was: " + Convert.ToString(service.Status));
                    return "Already running!";
                }
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                logger.Warn(serviceName + " started");
                return "OK";
            }
            catch (Exception ex)
            {
                logger.Error("Exception while starting service: " + serviceName + " " + ex);
                return "Exception";
            }
        }

        /// <summary>
        /// Calls Stop only when the service is Running or StartPending. Other states, such as
        /// StopPending or Paused, skip that step and still return "OK".
        /// </summary>
        public static string StopServiceIfRunningThenKillIfStillALive(string serviceName,string processname)
        {
            using (ServiceController service = new ServiceController(serviceName))
            try
            {

                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    logger.Warn(serviceName + " status was: " + Convert.ToString(service.Status));
                    return "Already stopped!";
                }
                if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                { 
                    service.Stop();
                    // Waits a fixed 30 seconds and blocks the calling thread for the whole time,
                    // even if the service stops sooner.
                    Task.Delay(30 * 1000).Wait();
                    // ServiceController caches Status, so Refresh is needed before the state is
                    // checked again.
                    service.Refresh();
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        KillProcess(processname);
                    }
                    
                    
                }
               return "OK";
            }
            catch (Exception ex)
            {
                logger.Error("Exception while stopping/killing service: " + serviceName + " " + ex);
                return "Exception";
            }
        }

        /// <summary>
        /// The process name is given without the extension. Every matching process is killed, and
        /// the number found is returned. If any Kill throws, the method logs the error and returns
        /// 0, even if some processes were already killed.
        /// </summary>
        public static int KillProcess(string process)
        {
            try
            {

                System.Diagnostics.Process[] running = System.Diagnostics.Process.GetProcessesByName(process);
                if (running.Length > 0)
                {
                    foreach(var proc in running)
                    {
                        proc.Kill();
                    }
                    return running.Length;
                       
                }
                else return 0;
            }catch(Exception ex)
            {
                logger.Error("Exception in Helper Service KillProcess: "+ex);
                return 0;
            }

        }
    }
}
