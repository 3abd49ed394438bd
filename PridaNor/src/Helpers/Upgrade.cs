/*
 * Stages an upgrade package for the EvviVex updater and hands off to it. DoUpgrade uses the age of
 * UpdatePath.txt to avoid overlapping runs, then refreshes EvviVex.exe when a newer file version
 * is available. It downloads the package zip into a new folder under UpdateStaging, extracts it,
 * and writes the folder and zip paths into UpdatePath.txt. After optional clearcustom calls for
 * each office, it sets a registry flag and makes sure the EvviVex service exists and is running.
 * The private helpers keep UpdateStaging pruned and give each run its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using PridaNor.ConfigFileManagement;
using PridaNor.ProcessManagement;

namespace PridaNor.Helpers
{
    public class Upgrade
    {
        /// <summary>
        /// This method downloads the latest EvviVex.exe and the upgrade zip,
        /// extracts the zip to a staging directory, records its path in UpdatePath.txt
        /// and starts the EvviVex service.
        /// </summary>
        /// <param name="upgradeUrl">path to the upgrade zip file</param>
        public static bool DoUpgrade(string upgradeUrl, bool clearCustom = false, string Logname = "PridaNor.log")
        {
            // A marker written less than 100 seconds ago counts as another run in progress. One
            // written 40 s ago makes this call return false; one written 150 s ago is deleted and
            // the upgrade continues.
            if (File.Exists(BasicInfo.RDPath + "UpdatePath.txt"))
            {
                var updatePathInfo = new FileInfo(BasicInfo.RDPath + "UpdatePath.txt");
                var secondsSinceUpdatePathWrote = DateTime.Now.Subtract(updatePathInfo.LastWriteTime).TotalSeconds;
                if (secondsSinceUpdatePathWrote < 100)
                {
                    Log.WriteLine("Another upgrade process already running. Returning without downloading.", false, 5, Logname);
                    return false;
                }

                // A failed delete is logged and is not fatal, because File.WriteAllLines later
                // overwrites the marker anyway.
                try
                {
                    File.Delete(BasicInfo.RDPath + "UpdatePath.txt");
                }
                catch (Exception deleteEx)
                {
                    Log.WriteLine($"Could not delete stale UpdatePath.txt before starting a new upgrade. Error: {deleteEx.Message}", false, 5, Logname);
                }
            }

            Log.WriteLine("Newer Version Available, starting upgrade process", false, 5, Logname);

            try
            {
                Log.WriteLine("Checking for newer update script", false, 5, Logname);

                var wc = new WebClient();
                Log.WriteLine("Time:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false, 5, Logname);

                var updaterPath = BasicInfo.RDPath + "EvviVex.exe";
                // When no EvviVex.exe exists yet, it is downloaded straight to its final path with
                // no version check.
                if (!File.Exists(BasicInfo.RDPath + "EvviVex.exe"))
                {
                    wc.DownloadFile("https://www.vendor.example/files/EvviVex.exe", updaterPath);
                    Thread.Sleep(2000);
                }
                else
                {
                    try
                    {
                        // An existing copy is replaced only through a .temp download compared by
                        // FileVersion. Any failure here is logged and the upgrade carries on with
                        // whatever EvviVex.exe is in place. This includes a missing or unparsable
                        // FileVersion that makes new Version throw.
                        wc.DownloadFile("https://www.vendor.example/files/EvviVex.exe", updaterPath + ".temp");
                        Thread.Sleep(2000);
                        var oldVersion = new Version(FileVersionInfo.GetVersionInfo(updaterPath).FileVersion);
                        var newestVersion = new Version(FileVersionInfo.GetVersionInfo(updaterPath + ".temp").FileVersion);

                        // Version.CompareTo is positive only when the downloaded file's version is
                        // higher in its first differing component. Equal or lower versions take
                        // the else branch, and the .temp file is discarded.
                        if (newestVersion.CompareTo(oldVersion) >= 1)
                        {
                            Log.WriteLine("Newer EvviVex version exists.", false, 5, Logname);
                            // The process list is read again after each round and 2-second pause,
                            // so instances that appear while others are being killed are stopped
                            // too. Only after that can the old file be deleted.
                            while (Process.GetProcessesByName("EvviVex").Length != 0)
                            {
                                foreach (var p in Process.GetProcessesByName("EvviVex"))
                                {
                                    Log.WriteLine("Forcing kill of process " + p.Id + ": " + p.ProcessName, false, 5,
                                        Logname);
                                    p.Kill();
                                    p.WaitForExit();
                                }
                                Thread.Sleep(2000);
                            }
                            // File.Move throws when the destination exists, so the old executable
                            // is deleted first.
                            File.Delete(updaterPath);
                            Thread.Sleep(2000);
                            File.Move(updaterPath + ".temp", updaterPath);
                        }
                        else
                        {
                            Log.WriteLine("You already have latest copy of EvviVex.", false, 5, Logname);
                            Thread.Sleep(2000);
                            File.Delete(updaterPath + ".temp");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine("Failed wc.DownloadFile : " + ex.Message, false, 5, Logname);
                    }
                }

                try
                {
                    // Pruning runs before the new folder is created, so it can only remove folders
                    // from earlier runs that are older than three days.
                    CleanupOldUpgradeStaging(Logname);
                    var zipDir = CreateUpgradeStagingDirectory();
                    // zipDir is a child of UpdateStaging, so the zip lands at the top level of
                    // UpdateStaging beside its folder. That is where the *.zip pass in
                    // CleanupOldUpgradeStaging finds it.
                    var zipFilePath = zipDir + ".zip";

                    using (var wc2 = new WebClient())
                    {
                        Log.WriteLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false, 5, Logname);
                        Log.WriteLine("Downloading: " + upgradeUrl + "=>" + zipFilePath, false, 5, Logname);
                        wc2.DownloadFile(upgradeUrl, zipFilePath);
                    }

                    Log.WriteLine("Extracting: " + zipFilePath + "=>" + zipDir, false, 5, Logname);
                    ZipFile.ExtractToDirectory(zipFilePath, zipDir);

                    Log.WriteLine("Saving zipDir to UpdatePath.txt", false, 5, Logname);
                    // Writes two lines: the extraction folder, then the zip path. This happens
                    // only after extraction succeeds, and the fresh write time is what makes a
                    // second DoUpgrade within 100 seconds back off.
                    File.WriteAllLines(BasicInfo.RDPath + "UpdatePath.txt", new[] { zipDir, zipFilePath });

                    // For each office, clearcustom is called with that office's bearer token and,
                    // if that fails, once more without the Authorization header. Both errors go to
                    // PridaNor.log and the loop moves on, so these failures never stop the
                    // upgrade.
                    if (clearCustom)
                    {
                        var offices = ConfigurationINI.GetOffices();
                        for (int i = 0; i <= offices.Count - 1; i++)
                        {
                            try
                            {       // REM-1517, adding Authorization header to http.                             
                                SimpleGet.Get("https://www.vendor.example/api/connector/clearcustom", "PridaNor.log", offices[i].BearerToken);
                            }
                            catch (Exception ex)
                            {       // retry without authorization header.                            
                                try
                                {
                                    SimpleGet.Get("https://www.vendor.example/api/connector/clearcustom", "PridaNor.log");
                                }
                                catch (Exception ex2)
                                {
                                    Log.WriteLine("Error clearCustom retry on clinic " + i + ". Error: " + ex2.Message, false, 1);
                                }
                                Log.WriteLine("Error clearCustom on clinic " + i + ". Error: " + ex.Message, false, 1);
                                Log.WriteLine("Stacktrace:\n " + ex.StackTrace, false, 1);
                            }
                        }
                    }

                    Log.WriteLine("Everything is prepared, waiting for EvviVex to complete", false, 5, Logname);
                }
                catch (Exception e)
                {
                    // With Verbose set to true, the line also goes to the console, and it is
                    // written to PridaNor.log at level 1 rather than to Logname. Any download,
                    // extraction or marker-write failure returns false before the registry flag is
                    // set.
                    Log.WriteLine("Error Downloading and Unzipping new version: " + e.Message, true);
                    return false;
                }

                // Reached only after staging has succeeded. It records "true" under
                // "API"/"Upgrade" through RegistryUtils before the service is checked.
                RegistryUtils.SetValue("API", "Upgrade", "true", false);

                // CheckService logs its own failures instead of throwing, so DoUpgrade still
                // returns true when the service cannot be created or started.
                CreateServices.CheckService("EvviVex", "Helpers.DoUpgrade");
            }
            catch (Exception ex)
            {
                Log.WriteLine("Failed DoUpgrade : " + ex.Message, false, 5, Logname);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a new folder named from the local time as 14 digits, a hyphen, and the first 8
        /// hex digits of a new GUID, so two runs in the same second still get distinct folders.
        /// Creating the root is a no-op when it already exists.
        /// </summary>
        private static string CreateUpgradeStagingDirectory()
        {
            var stagingRoot = Path.Combine(BasicInfo.RDPath, "UpdateStaging");
            Directory.CreateDirectory(stagingRoot);

            var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            var unique = Guid.NewGuid().ToString("N").Substring(0, 8);
            var zipDir = Path.Combine(stagingRoot, stamp + "-" + unique);
            Directory.CreateDirectory(zipDir);
            return zipDir;
        }

        /// <summary>
        /// Deletes subfolders and top-level zips under UpdateStaging whose last write time is more
        /// than three days old. Each item has its own try, so one locked entry is logged and
        /// skipped without stopping the rest. The outer catch covers enumeration failures, and
        /// nothing is thrown to DoUpgrade.
        /// </summary>
        private static void CleanupOldUpgradeStaging(string Logname)
        {
            try
            {
                var stagingRoot = Path.Combine(BasicInfo.RDPath, "UpdateStaging");
                if (!Directory.Exists(stagingRoot))
                {
                    return;
                }

                foreach (var directory in Directory.GetDirectories(stagingRoot))
                {
                    try
                    {
                        if (Directory.GetLastWriteTime(directory) < DateTime.Now.AddDays(-3))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine($"Could not delete old upgrade staging directory {directory}. Error: {ex.Message}", false, 5, Logname);
                    }
                }

                foreach (var zipFile in Directory.GetFiles(stagingRoot, "*.zip", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (File.GetLastWriteTime(zipFile) < DateTime.Now.AddDays(-3))
                        {
                            File.Delete(zipFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine($"Could not delete old upgrade zip {zipFile}. Error: {ex.Message}", false, 5, Logname);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Could not clean upgrade staging directory. Error: {ex.Message}", false, 5, Logname);
            }
        }
    }
}
