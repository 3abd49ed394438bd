using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace PridaNor.ProcessManagement
{
    public static class Stop
    {
        /// <summary>
        /// Stops the Windows service and waits until it is stopped; failures reach the caller.
        /// </summary>
        public static void StopService(string ServiceName, string Reason, string Logname = "PridaNor.log")
        {
            Log.WriteLine("Stopping service " + ServiceName + ". Reason: " + Reason, false, 5, Logname);
            using (ServiceController sc = new ServiceController(ServiceName))
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
        }

        /// <summary>
        /// Kills every process of that name and waits for each to exit.
        /// </summary>
        public static void StopProcess(string ProcessName, string Reason, string Logname = "PridaNor.log")
        {
            Log.WriteLine("Stopping process " + ProcessName + ". Reason: " + Reason, false, 5, Logname);
            foreach (Process p in Process.GetProcessesByName(ProcessName))
            {
                p.Kill();
                p.WaitForExit();
            }
        }

        public static void Tray(string Reason, string Logname = "PridaNor.log")
        {
            StopProcess("GarleVan", Reason, Logname);
        }
    }
}
