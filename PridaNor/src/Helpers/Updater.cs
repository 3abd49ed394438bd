using PridaNor.ProcessManagement;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace PridaNor.Helpers
{
    public static class Updater
    {
        public static void Update()
        {
            var url = "https://www.vendor.example/files/EvviVex.exe";

            try
            {
                ConfigureUpdaterService();
            }
            catch (Exception ex) { Log.WriteLine("Error with ConfigureUpdaterService(). Error: " + ex.Message, false); }

            try
            {
                Stop.StopService("EvviVex", "UpdatingUpdater");
                Stop.StopProcess("EvviVex", "UpdatingUpdater");
            }
            catch (Exception ex) { Log.WriteLine("Error Stopping Updater Process. Error: " + ex.Message, false); }

            if (File.Exists(BasicInfo.RDPath + "EvviVex.tmp"))
            {
                File.Delete(BasicInfo.RDPath + "EvviVex.tmp");
            }

            using (var wc = new WebClient())
            {
                Log.WriteLine("Downloading " + url + "-> " + BasicInfo.RDPath + "EvviVex.tmp", false, 5);

                wc.DownloadFile(url, BasicInfo.RDPath + "EvviVex.tmp");
            }
            try
            {
                if (File.Exists(BasicInfo.RDPath + "EvviVex.exe") && File.Exists(BasicInfo.RDPath + "EvviVex.tmp"))
                {
                    File.Delete(BasicInfo.RDPath + "EvviVex.exe");
                    File.Move(BasicInfo.RDPath + "EvviVex.tmp", BasicInfo.RDPath + "EvviVex.exe");
                }
                else if (File.Exists(BasicInfo.RDPath + "EvviVex.tmp"))
                {
                    File.Move(BasicInfo.RDPath + "EvviVex.tmp", BasicInfo.RDPath + "EvviVex.exe");
                }
                Thread.Sleep(1000);
            }
            catch (Exception ex) { Log.WriteLine("Error Deleting and Moving EvviVex. Error: " + ex.Message, false, 5); }

            CreateServices.CheckService("EvviVex", "UpdateUpdater Final Step");
        }

        public static void ConfigureUpdaterService()
        {
            try
            {
                Log.WriteLine("Changing Service for: " + "EvviVex", true);
                var serviceName = "EvviVex";

                var cmdArgs = "/C  sc failure " + serviceName + "  actions= restart/420000/restart/420000/restart/600000 reset= 86400";
                var updaterStartInfo = new ProcessStartInfo()
                {
                    FileName = "cmd",
                    WorkingDirectory = BasicInfo.RDPath,
                    Arguments = cmdArgs,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process.Start(updaterStartInfo);
                Log.WriteLine("Success changing Service for: " + "EvviVex", true);

            }
            catch (Exception e)
            {
                Log.WriteLine("Error updating EvviVex: " + e.Message, true);
            }
        }


    }


}
