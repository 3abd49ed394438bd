/*
 * Brings the GarleVan service or tray program back up on request. Each method catches every
 * exception and writes its message to the named log instead of throwing. RestartService goes
 * through Stop.StopService, which waits up to thirty seconds for the service to stop, before it
 * starts the service again.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace PridaNor.ProcessManagement
{
    public static class KeepAliveScripts
    {
        /// <summary>
        /// Stops the GarleVan service when it runs, then starts it. Failures are logged.
        /// </summary>
        public static void RestartService(string Reason, string Logname = "PridaNor.log")
        {
            try
            {
                // StopService throws rather than logging, so a stop that fails or times out skips
                // sc.Start and is caught and logged below.
                Stop.StopService("GarleVan", Reason, Logname);
                using (ServiceController sc = new ServiceController("GarleVan"))
                {
                    Log.WriteLine("Starting service GarleVan. Reason: " + Reason, false, 5, Logname);
                    sc.Start();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error RestartService: " + ex.Message, false, 5, Logname);
            }
        }

        /// <summary>
        /// Starts RDPath + GarleVan.exe when no GarleVan process runs. Failures are logged.
        /// </summary>
        public static void RestartTray(string Reason, string Logname = "PridaNor.log")
        {
            try
            {
                // When any GarleVan process already runs, nothing is started or logged.
                // GetProcessesByName takes the name without the .exe suffix.
                if (Process.GetProcessesByName("GarleVan").Length == 0)
                {
                    Log.WriteLine("Starting " + BasicInfo.RDPath + "GarleVan.exe. Reason: " + Reason, false, 5, Logname);
                    Process.Start(BasicInfo.RDPath + "GarleVan.exe");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error RestartTray: " + ex.Message, false, 5, Logname);
            }
        }
    }
}
