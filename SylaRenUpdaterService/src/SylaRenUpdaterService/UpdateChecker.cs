using MelleVan;
using Easy.Logger.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;

using MelleVan.Properties;

using System.Diagnostics;
using System.Net.Http;

namespace SylaRenUpdaterService
{
    /// <summary>
    /// Returns the server's result string, or null when no response was received.
    /// </summary>
    class UpdateChecker
    {  
        public async Task<string> DoCheckAndUpdateAsync(IEasyLogger logger,PipeServer pipeServer,PipeServer SylaRenSetupHelperPipeServer, SylaRenUpdateService serviceInstance)
        {
            CheckVersion ClientVersionChecker = new CheckVersion();
           
            string dotnetVersion = BravilorAPIShared.GetDotNetFrameworkVersion();
            logger.Trace("Checking on server: " + Squirrel.Default.wsdl_url);
            // resp is null when the server cannot be reached.
            BravilorAPIShared.UpdateClientResponse resp = await MelleVan.BravilorAPIShared.UpdateClientAsync(ClientVersionChecker.SylaRenVersion, dotnetVersion);

            // Every download goes to this same path, overwriting the previous installer.
            var installerPath = System.Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData)+"\\Belbenor\\SylaRenSetup.msi";
            if (resp!=null && resp.result == "OK") // this is null if connection cannot be made, check error messages
            {// result: "OK" -SHOULD be: online, there is a server to check against - maybe no response to reslt OK but server replyes weird ->look  to log4net warn(...)
                // An update runs only when the server enables it and offers a strictly newer
                // version. A malformed version string throws here and is caught by the checker
                // loop.
                if (resp.update && new System.Version(resp.version) > ClientVersionChecker.SylaRenVersion)
                {
                    logger.Info("Local Version: " + ClientVersionChecker.SylaRenVersion.ToString(3) + " Framework: " + dotnetVersion + " Version offered by the server:" + resp.version + " Update enabled so downloading installer from server: " + resp.downloadUrl);
                    try
                    {   // download can throw exception, no matter whether server responds or not -> separate try-catch for updater of dir programz x86
                        // A failed download returns "EXCEPTION", which the checker loop treats as
                        // a non-authentication result and so resets its back-off.
                        using (HttpResponseMessage NewResponse = await WebRequestFactory.GetAsync(resp.downloadUrl))
                        using (var content = NewResponse.Content)
                        using (var file = File.Create(installerPath))
                        {
                            logger.Debug("path: " + file.Name);
                            using (Stream contentStream = await content.ReadAsStreamAsync())
                                await contentStream.CopyToAsync(file);
                            await file.FlushAsync();
                            logger.Info("Installer downloaded.");
                        }
                        // If everying is downloaded sucessfully or we have the file already ready
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Exception while trying to download msi. Message: " + e.Message);
                        return ("EXCEPTION");
                    }
                   
                    // The order matters. First the UI is asked to shut down. Then keep-alive is
                    // cancelled so it cannot restart the main service mid-install. After a 6 s
                    // wait the main service is stopped, which can take 30 s more. Then the UI is
                    // killed, and only then does msiexec run.
                    try
                    {
                            // Send Message to the Controller App to shutdown gracefully(BASE UI app is a View, its logic runs in SylaRenSvc.exe "NOTE: the same logic as the Compact control's without dinamic changing on Text" )
                            await pipeServer.SendMessage("ShutdownSylaRen");// Shutdown MainService? or UI?
                            serviceInstance.CancelMainServiceKeepAliveLoop();
                            await Task.Delay(6 * 1000);
                            
                        // I has to stop the main service because the msi will try to stop it,this will be called blocking from msiexec,then:
                        // Stop it
                        logger.Info("Stopping MainService: " + ServiceManager.StopServiceIfRunningThenKillIfStillALive("SylaRenService","SylaRenSvc"));

                        // Kill UI if it is still running
                        logger.Info("Killing UI: " + ServiceManager.KillProcess("SylaRen").ToString());

                        logger.Info("Trying to run installer ...");
                        Process qProcess = new Process { StartInfo = { FileName = "msiexec.exe" } };
                        var msipath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor" + "\\serviceLogs" + "\\msi.log";
                        // /qn runs silently, /norestart suppresses reboots, and /l*v writes a
                        // verbose log to msipath.
                        qProcess.StartInfo.Arguments = String.Format(" /i \"{0}\" /qn /norestart /l*v \"{1}\" ALLUSERS=1", installerPath, msipath);
                        qProcess.Start();
                        // This blocks until msiexec exits, which can take as long as the install
                        // runs.
                        qProcess.WaitForExit();

                        await SylaRenSetupHelperPipeServer.SendMessage("InstallReady");// run by sylaRenSetupHelper
                        
                        await Task.Delay(3 * 1000);
                        // we do not reach here when finished normally because it is blockking with qProcess.WaitForExit(); msi stops the main service. If there is a desired reconnection then msi rolls back
                        logger.Info("Installer finished with errors, check msi log for further info. This log message should not display!!!!!");

                        // try to run main again, if there were not connection problems
                        ServiceManager.StartServiceIfStopped("SylaRenService",60000);
                        await BravilorAPIShared.notificationFromControllerAsync("Installer finished with errors. HelperService tries to run the old MainService");
                        // Recreates the keep-alive task cancelled before the install, so the main
                        // service is watched again.
                        serviceInstance.CreateKeepAliveMainServiceTask();
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Exception while trying to run msi. Message: " + e.Message);
                    }
                }
            else if (!resp.update){// !update --> update is the notifier we use to tell user (swithced off)
                // Reached when the server reports update as false.
                logger.Debug("Local Version: " + ClientVersionChecker.SylaRenVersion.ToString(3) + " Framework: " + dotnetVersion + " Version offered by the server:" + resp.version + " Update enabled: " + resp.update);
                }
                else
                {
                    // Reached when update is enabled but the offered version is not newer.
                    logger.Debug("Version: " + ClientVersionChecker.SylaRenVersion.ToString(3) + " Framework: " + dotnetVersion + " is the same or newer than the version offered by the server - " + resp.version);
                }
            }
            else if (resp!=null && resp.result != "OK")
            {
                logger.Warn("Error in updateClientResponse: result:"+resp.result+" badresult: "+resp.badresult+" error: "+resp.error); 
            }// Only result: ="OK" returns license as well , if there is no error it is NULL

            // badresult is logged whenever present, whatever the result value.
            if (resp != null && resp.badresult != null)
            {
                logger.Warn("Extra error message in updateClientResponse: badresult:" + resp.badresult); 
            }
            return resp != null ? resp.result : null;
        }
        private Version GetCurrentUIVersion()
        {
            // SylaRenUI
            CheckVersion ClientUIVersionChecker = new CheckVersion();
            return ClientUIVersionChecker.SylaRenVersion;

        }
    }
}
