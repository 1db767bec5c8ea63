/*
 * Picks one of two log4net config files in the executable's folder based on the offline-mode
 * setting, logs the mode, and then runs the service. When started interactively, the service runs
 * in the console through its test harness; otherwise it is handed to the Windows Service Control
 * Manager. The logging setup method is public so the update loop can call it again when the
 * offline setting changes at runtime.
 */
using MelleVan;
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace SylaRenUpdaterService
{
    //https://stackoverflow.com/questions/3798808/running-wpf-project-as-a-windows-service
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Runs before the first logger is fetched, so the messages below already go to the
            // file chosen by the current offline setting.
            UpdateLogfileSourceBasedOnOfflineMode();
            var logger = Easy.Logger.Log4NetService.Instance.GetLogger("Main");
            logger.Info(MelleVan.Properties.Squirrel.Default.OfflineMode ? "HelperService Offline mode!" : "HelperService Online mode!");

            // Only whether a password is set is written to the log, never its value.
            logger.Info("AuthObj init. pw set: " + (BravilorAPIShared.AuthObj.password != null));

            // UserInteractive is true when the executable is launched from a console or debugger
            // rather than by the Service Control Manager.
            if (Environment.UserInteractive)
            {
                SylaRenUpdateService service1 = new SylaRenUpdateService(args);
                service1.TestStartupAndStop(args);
            }
            else
            {

                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                new SylaRenUpdateService(null)
                };
                // ServiceBase.Run blocks this thread until the service stops.
                ServiceBase.Run(ServicesToRun);
            }
        }

        public static void UpdateLogfileSourceBasedOnOfflineMode()
        {
            String path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\log4net4service.config";
            String pathOffline = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\log4net4serviceOffline.config";
            // Paths are joined with a backslash, so this assumes Windows paths; OfflineMode true
            // selects the Offline config file.
            FileInfo config = new FileInfo(MelleVan.Properties.Squirrel.Default.OfflineMode == true ? pathOffline : path); //log4net.config is inside the service install folder

            Easy.Logger.Log4NetService.Instance.Configure(config);
        }
    }
}
