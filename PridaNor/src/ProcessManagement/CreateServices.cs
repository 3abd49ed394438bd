/*
 * Makes sure a Windows service backed by an executable in RDPath exists and is running.
 * CheckService registers a missing service through sc create with automatic start and waits for
 * that command to finish. It then starts the service if its status is anything other than Running.
 * Errors are logged under the given Logname and swallowed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace PridaNor.ProcessManagement
{
    public static class CreateServices
    {
        /// <summary>
        /// Installs the service from RDPath when it is missing and starts it when it is not
        /// running. Every failure is logged and swallowed.
        /// </summary>
        public static void CheckService(string ServiceName, string Reason, string Logname = "PridaNor.log")
        {
            try
            {
                Log.WriteLine("Checking service " + ServiceName + ". Reason: " + Reason, false, 5, Logname);
                // The match is an exact, case-sensitive comparison of ServiceName with each
                // installed service's name.
                if (!ServiceController.GetServices().Any(s => s.ServiceName == ServiceName))
                {
                    Log.WriteLine("Creating service " + ServiceName, false, 5, Logname);
                    // The executable is expected at RDPath + ServiceName + ".exe". sc needs the
                    // space after "binPath=" and "start=", and the path is quoted because RDPath
                    // contains spaces.
                    var createStartInfo = new ProcessStartInfo()
                    {
                        FileName = "cmd",
                        WorkingDirectory = BasicInfo.RDPath,
                        Arguments = "/C sc create " + ServiceName + " binPath= \"" + BasicInfo.RDPath + ServiceName + ".exe\" start= auto",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    // Waiting for sc to exit lets the ServiceController below find the newly
                    // created service.
                    Process.Start(createStartInfo).WaitForExit();
                }

                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    // Any status other than Running, such as Stopped or StopPending, leads to
                    // Start. An exception from Start is caught and logged below.
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        Log.WriteLine("Starting service " + ServiceName, false, 5, Logname);
                        sc.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error CheckService " + ServiceName + ": " + ex.Message, false, 5, Logname);
            }
        }
    }
}
