/*
 * Replaces one installed executable from a given URL: the GarleVan service binary, the GarleVan
 * tray program, or the EvviVex updater. Each method downloads to a .tmp file in RDPath, stops the
 * running copy, swaps the .tmp file in for the .exe, restarts it, and then calls the clearcustom
 * endpoint for every configured office. A failure while stopping or swapping is logged and the
 * same method is called again, which downloads afresh. The static attempts counter, shared by all
 * three methods, caps one such chain at five tries.
 */
using PridaNor.ConfigFileManagement;
using PridaNor.ProcessManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace PridaNor.Http
{
    public static class Upgrade
    {
        /// <summary>
        /// Shared by Service, Tray and Updater. It is reset to 0 after a successful swap or when
        /// the cap is hit. A download exception leaves it incremented, so the next call to any of
        /// the three methods starts from that count.
        /// </summary>
        public static int attempts = 0;
        public static void Service(string url, string Logname = "PridaNor.log")
        {
            // Starting from 0, the calls run with counts 1 to 5. The sixth call sees 5 > 4, resets
            // the counter and returns without doing anything.
            if (attempts > 4)
            {
                attempts = 0;
                return;
            }
            attempts += 1;
            // A leftover .tmp file from an earlier run is removed, so the download writes to an
            // empty target.
            if (File.Exists(PridaNor.BasicInfo.RDPath + "GarleVan_Service.tmp"))
            {
                File.Delete(PridaNor.BasicInfo.RDPath + "GarleVan_Service.tmp");
            }
            using (WebClient client = new WebClient())
            {
                Log.WriteLine("Downloading " + url + "-> " + PridaNor.BasicInfo.RDPath + "GarleVan_Service.tmp", false, 5, Logname);
                // The download sits outside any try, so a failed download throws to the caller and
                // is not retried here.
                client.DownloadFile(url, PridaNor.BasicInfo.RDPath + "GarleVan_Service.tmp");
            }
            List<ConfigurationINI.Office> offices;
            try
            {
                ProcessManagement.Stop.StopService("GarleVan", "Individual Update", Logname);
                ServiceController sc = new ServiceController("GarleVan");
                // Processes are killed only if the service still does not report Stopped after
                // StopService.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    Process[] prs = Process.GetProcessesByName("GarleVan_Service");
                    foreach (Process pr in prs)
                    {
                        pr.Kill();
                        pr.WaitForExit();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Error Closing Service: " + e.Message, false, 1, Logname);
                // The retry downloads the file again. Returning right after it keeps this outer
                // call from also running the restart and clearcustom steps, which the nested call
                // performs itself when it succeeds.
                Service(url, Logname);
                return;
            }
            try
            {
                if (File.Exists(PridaNor.BasicInfo.RDPath + "GarleVan_Service.tmp"))
                {
                    // File.Delete must run first because File.Move throws if the destination
                    // exists. If the .tmp file has vanished, the swap is skipped and the method
                    // still counts as successful.
                    File.Delete(PridaNor.BasicInfo.RDPath + "GarleVan_Service.exe");
                    File.Move(PridaNor.BasicInfo.RDPath + "GarleVan_Service.tmp", PridaNor.BasicInfo.RDPath + "GarleVan_Service.exe");
                }
                Thread.Sleep(1000);
                // Success ends the retry chain, so the next call starts a fresh count of five.
                attempts = 0;
            }
            catch (Exception e)
            {
                Log.WriteLine("Error Deleting and Moving Service. Error: " + e.Message, false, 5, Logname);
                Service(url, Logname);
                return;
            }
            KeepAliveScripts.RestartService("KeepAliveScripts");
            offices = ConfigurationINI.GetOffices();
            // Each office is tried with its bearer token, then once more without an Authorization
            // header. Both errors go to PridaNor.log at level 1 whatever Logname is, and the loop
            // continues with the next office.
            for (int i = 0; i < offices.Count; i++)
            {
                try
                {
                    Helpers.SimpleGet.Get("https://www.clinic-service.example/api/connector/clearcustom", "PridaNor.log", offices[i].BearerToken);
                }
                catch (Exception ex)
                {
                    try
                    {
                        Helpers.SimpleGet.Get("https://www.clinic-service.example/api/connector/clearcustom", "PridaNor.log");
                    }
                    catch (Exception ex2)
                    {
                        Log.WriteLine("Error clearCustom retry on clinic " + i + ". Error: " + ex2.Message, false, 1, "PridaNor.log");
                    }
                    Log.WriteLine("Error clearCustom on clinic " + i + ". Error: " + ex.Message, false, 1, "PridaNor.log");
                    Log.WriteLine("Stacktrace:\n " + ex.StackTrace, false, 1, "PridaNor.log");
                }
            }
        }
        /// <summary>
        /// Follows the same sequence as Service, but for GarleVan.exe and GarleVan.tmp, with
        /// Stop.Tray in place of stopping a service.
        /// </summary>
        public static void Tray(string url, string Logname = "PridaNor.log")
        {
            if (attempts > 4)
            {
                attempts = 0;
                return;
            }
            attempts += 1;
            if (File.Exists(PridaNor.BasicInfo.RDPath + "GarleVan.tmp"))
            {
                File.Delete(PridaNor.BasicInfo.RDPath + "GarleVan.tmp");
            }
            using (WebClient client = new WebClient())
            {
                Log.WriteLine("Downloading " + url + "-> " + PridaNor.BasicInfo.RDPath + "GarleVan.tmp", false, 5, Logname);
                client.DownloadFile(url, PridaNor.BasicInfo.RDPath + "GarleVan.tmp");
            }
            List<ConfigurationINI.Office> offices;
            try
            {
                ProcessManagement.Stop.Tray("Individual Update", Logname);
                ServiceController sc = new ServiceController("GarleVan");
                // These processes are killed unconditionally after Stop.Tray. GetProcessesByName
                // matches the exact name, so GarleVan_Service processes are not touched.
                Process[] prs = Process.GetProcessesByName("GarleVan");
                foreach (Process pr in prs)
                {
                    pr.Kill();
                    pr.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Error Closing Tray: " + e.Message, false, 5, Logname);
                Tray(url, Logname);
                return;
            }
            try
            {
                if (File.Exists(PridaNor.BasicInfo.RDPath + "GarleVan.tmp"))
                {
                    File.Delete(PridaNor.BasicInfo.RDPath + "GarleVan.exe");
                    File.Move(PridaNor.BasicInfo.RDPath + "GarleVan.tmp", PridaNor.BasicInfo.RDPath + "GarleVan.exe");
                }
                Thread.Sleep(1000);
                attempts = 0;
            }
            catch (Exception e)
            {
                Log.WriteLine("Error Deleting and Moving Tray. Error: " + e.Message, false, 5, Logname);
                Tray(url, Logname);
                return;
            }
            KeepAliveScripts.RestartTray("KeepAliveScripts");
            offices = ConfigurationINI.GetOffices();
            for (int i = 0; i < offices.Count; i++)
            {
                try
                {
                    Helpers.SimpleGet.Get("https://www.clinic-service.example/api/connector/clearcustom", "PridaNor.log", offices[i].BearerToken);
                }
                catch (Exception ex)
                {
                    try
                    {
                        Helpers.SimpleGet.Get("https://www.clinic-service.example/api/connector/clearcustom", "PridaNor.log");
                    }
                    catch (Exception ex2)
                    {
                        Log.WriteLine("Error clearCustom retry on clinic " + i + ". Error: " + ex2.Message, false, 1, "PridaNor.log");
                    }
                    Log.WriteLine("Error clearCustom on clinic " + i + ". Error: " + ex.Message, false, 1, "PridaNor.log");
                    Log.WriteLine("Stacktrace:\n " + ex.StackTrace, false, 1, "PridaNor.log");
                }
            }
        }
        /// <summary>
        /// Follows the same sequence as Service, but for EvviVex.exe, stopping the EvviVex service.
        /// </summary>
        public static void Updater(string url, string Logname = "PridaNor.log")
        {
            if (attempts > 4)
            {
                attempts = 0;
                return;
            }
            attempts += 1;
            if (File.Exists(PridaNor.BasicInfo.RDPath + "EvviVex.tmp"))
            {
                File.Delete(PridaNor.BasicInfo.RDPath + "EvviVex.tmp");
            }
            using (WebClient client = new WebClient())
            {
                Log.WriteLine("Downloading " + url + "-> " + PridaNor.BasicInfo.RDPath + "EvviVex.tmp", false, 5, Logname);
                client.DownloadFile(url, PridaNor.BasicInfo.RDPath + "EvviVex.tmp");
            }
            List<ConfigurationINI.Office> offices;
            try
            {
                ProcessManagement.Stop.StopService("EvviVex", "Individual Update", Logname);
                ServiceController sc = new ServiceController("EvviVex");
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    Process[] prs = Process.GetProcessesByName("EvviVex");
                    foreach (Process pr in prs)
                    {
                        pr.Kill();
                        pr.WaitForExit();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Error Closing Service: " + e.Message, false, 5, Logname);
                Updater(url, Logname);
                return;
            }
            try
            {
                if (File.Exists(PridaNor.BasicInfo.RDPath + "EvviVex.tmp"))
                {
                    File.Delete(PridaNor.BasicInfo.RDPath + "EvviVex.exe");
                    File.Move(PridaNor.BasicInfo.RDPath + "EvviVex.tmp", PridaNor.BasicInfo.RDPath + "EvviVex.exe");
                }
                Thread.Sleep(1000);
                attempts = 0;
            }
            catch (Exception e)
            {
                Log.WriteLine("Error Deleting and Moving EvviVex. Error: " + e.Message, false, 5, Logname);
                Updater(url, Logname);
                return;
            }
            // Unlike the other two methods, the restart goes through CheckService, which also
            // creates the EvviVex service from RDPath if it is missing.
            CreateServices.CheckService("EvviVex", "Http.Upgrade.Service");
            offices = ConfigurationINI.GetOffices();
            for (int i = 0; i < offices.Count; i++)
            {
                try
                {
                    Helpers.SimpleGet.Get("https://www.clinic-service.example/api/connector/clearcustom", "PridaNor.log", offices[i].BearerToken);
                }
                catch (Exception ex)
                {
                    try
                    {
                        Helpers.SimpleGet.Get("https://www.clinic-service.example/api/connector/clearcustom", "PridaNor.log");
                    }
                    catch (Exception ex2)
                    {
                        Log.WriteLine("Error clearCustom retry on clinic " + i + ". Error: " + ex2.Message, false, 1, "PridaNor.log");
                    }
                    Log.WriteLine("Error clearCustom on clinic " + i + ". Error: " + ex.Message, false, 1, "PridaNor.log");
                    Log.WriteLine("Stacktrace:\n " + ex.StackTrace, false, 1, "PridaNor.log");
                }
            }
        }
    }
}
