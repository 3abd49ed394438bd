/*
 * Health checks for the connector's processes and a server poll. ServerResponse reports this
 * machine's name, processor count and memory to the trayapp endpoint for an office. Depending on
 * the reply, it may set uninstall mode, run Updater.Update, or upgrade and exit the process.
 * Service, Tray and Updater each find a named process and compare registry timestamps in
 * yyyy-MM-dd HH:mm:ss form against minute thresholds, returning false when the process is missing,
 * a timestamp is stale or anything throws. Data is the JSON reply shape, which Post also uses to
 * test response bodies.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PridaNor.ConfigFileManagement;
using PridaNor.Helpers;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;

namespace PridaNor.ProcessManagement
{
    public class WelfareCheck
    {
         /// <summary>
         /// Returns true only for a body that is exactly "true" after lowercasing, and false
         /// otherwise, including for JSON replies and when OperatingMode is "stop". Exceptions from
         /// GetResponse are not caught and reach the caller.
         /// </summary>
         public static bool ServerResponse(string OfficeId, string Logname = "PridaNor.log")
        {
            string operatingMode = RegistryUtils.GetValue("Settings", "OperatingMode", "PridaNor.log");
            if (operatingMode == "stop")
            {
                return false;
            }

            try
            {
                // The values read here are discarded. The try only logs a failure, for example
                // when the key is missing and GetValue returns null.
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "").ToString();
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "").ToString();
            }
            catch (Exception ex)
            {
                Log.WriteLine("PridaNor Error ServerResponse: " + ex.Message, true, 3, "GarleVanService.log");
            }

            // The figures go into the query string of a GET request. For example, machine PC01
            // with 8 processors produces ?computer_name=PC01&ProcessorCount=8&TotalMemory=…
            // followed by the available memory.
            string requestData = "?computer_name=" + Environment.MachineName +
                                 "&ProcessorCount=" + Environment.ProcessorCount +
                                 "&TotalMemory=" + PerformanceInfo.GetTotalMemoryInMiB() +
                                 "&AvailableMemory=" + PerformanceInfo.GetPhysicalAvailableMemoryInMiB();

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.garlevan.com/api/trayapp/" + OfficeId + requestData);
            httpWebRequest.ContentType = "application/json; charset=utf-8";
            // 100000 ms gives GetResponse a 100-second timeout.
            httpWebRequest.Timeout = 100000;

            ServicePointManager.Expect100Continue = true;
            // These ServicePointManager settings are process-wide and apply to later connections
            // made anywhere in the process, not only to this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                   SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                string result;

                using (var stream = httpResponse.GetResponseStream())
                {
                    // The body is lowercased, so "True" matches below. The JSON is also parsed
                    // from the lowercased text, so values such as custom_connector arrive in lower
                    // case.
                    result = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd().ToLower();
                }

                if (result == "true")
                {
                    Log.WriteLine("Restart Requested using SystrayApp", true, 3, "GarleVanService.log");
                    return true;
                }

                if (result == "false")
                {
                    // Both branches write the same log line, and only the return value differs.
                    Log.WriteLine("Restart Requested using SystrayApp", true, 3, "GarleVanService.log");
                    return false;
                }

                try
                {
                    // Any other reply is parsed as Data. A body such as "null" deserializes to
                    // null, and the member access below then throws into the catch.
                    Data deserializedResponse = JsonConvert.DeserializeObject<Data>(result);

                    if (deserializedResponse.sync == "uninstall")
                    {
                        // Uninstall mode is stored before Updater.Update runs, and processing then
                        // continues to the custom_connector check.
                        RegistryUtils.SetValue("Settings", "OperatingMode", "uninstall");
                        PridaNor.Helpers.Updater.Update();
                    }

                    if (!string.IsNullOrEmpty(deserializedResponse.custom_connector))
                    {
                        PridaNor.Helpers.Updater.Update();

                        if (PridaNor.Helpers.Upgrade.DoUpgrade(deserializedResponse.custom_connector, true, "PridaNor.log"))
                        {
                            // Environment.Exit(0) ends the whole process when DoUpgrade succeeds,
                            // so neither this method nor its caller continues.
                            Environment.Exit(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Unexpected error occurred while processing response from WelfareCheck.ServerResponse: \n" + ex.Message, true, 3, "GarleVanService.log");
                }
            }

            return false;
        }

        /// <summary>
        /// JsonConvert fills these properties by matching JSON keys to the names as written.
        /// server_load is the only non-string property, so a non-numeric value there makes
        /// deserialization throw.
        /// </summary>
        public class Data
        {
            public string id { get; set; }
            public string title { get; set; }
            public string host { get; set; }
            public string pagination_limit { get; set; }
            public string minimum_record_date { get; set; }
            public string minimum_appointment_data { get; set; }
            public string sync_check { get; set; }
            public string sync_interval_write { get; set; }
            public string sync_interval_read { get; set; }
            public float server_load { get; set; }
            public string sync { get; set; }
            public string url { get; set; }
            public string office_id { get; set; }
            public string custom_connector { get; set; }
            public string tray_command { get; set; }
            public string service_command { get; set; }
            public string extra { get; set; }
            public string service_url { get; set; }
            public string tray_url { get; set; }
            public string updater_url { get; set; }
            public string apird_token { get; set; }
            public string operating_mode { get; set; }
            public string ignore_locations { get; set; }
        }

        /// <summary>
        /// Returns true when OperatingMode is "stop", or when the service process exists and is
        /// either 10 minutes old or younger or has both timestamps fresh. Returns false when the
        /// process is missing, a timestamp is stale, or any step throws, such as a missing or
        /// malformed registry value. Minute values are rounded by Convert.ToInt32, so a 15.4-minute
        /// query gap rounds to 15 and passes, while 15.6 rounds to 16 and fails.
        /// </summary>
        public static bool Service(string Logname = "PridaNor.log", int OfficeId = 1)
        {
            try
            {
                string operatingMode = RegistryUtils.GetValue("Settings", "OperatingMode", "PridaNor.log");
                if (operatingMode == "stop")
                {
                    return true;
                }

                DateTime currentTime = DateTime.Now;
                // When several matching processes exist, only the first one returned is checked.
                Process[] localByNameService = Process.GetProcessesByName("GarleVan_Service");

                if (localByNameService.Length >= 1)
                {
                    // For the first 10 minutes after the process starts, neither timestamp is
                    // checked.
                    if (Convert.ToInt32(currentTime.Subtract(localByNameService.First().StartTime).TotalMinutes) > 10)
                    {
                        // The registry keys are per office, so OfficeId 1 reads Clinic-1. A value
                        // not in exactly yyyy-MM-dd HH:mm:ss form makes ParseExact throw, and the
                        // catch returns false.
                        DateTime lastQueryTime = DateTime.ParseExact(PridaNor.Helpers.RegistryUtils.GetValue("Clinic-" + OfficeId, "DatabaseLastQuery", "PridaNor.log"), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        if (Convert.ToInt32(currentTime.Subtract(lastQueryTime).TotalMinutes) > 15)
                        {
                            Log.WriteLine("Welfare check found it was over 15 minutes since last DB Query.", true, 3, Logname);
                            return false;
                        }

                        DateTime lastPostJSON = DateTime.ParseExact(PridaNor.Helpers.RegistryUtils.GetValue("Clinic-" + OfficeId, "LastPostJSON", "PridaNor.log"), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        if (Convert.ToInt32(currentTime.Subtract(lastPostJSON).TotalMinutes) > 120)
                        {
                            Log.WriteLine("Welfare check found it was over 120 minutes since LastPostJSON.", true, 3, Logname);
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error checking Service status: " + ex.Message, true, 3, Logname);
                return false;
            }
        }

        /// <summary>
        /// Unlike Service, this returns false for a "stop" OperatingMode. It also returns false
        /// when the named process is missing or its last check is stale, and true otherwise.
        /// </summary>
        public static bool Tray(string Logname = "PridaNor.log")
        {
            try
            {
                string operatingMode = RegistryUtils.GetValue("Settings", "OperatingMode", "PridaNor.log");
                if (operatingMode == "stop")
                {
                    return false;
                }

                DateTime currentTime = DateTime.Now;
                Process[] localByNameTray = Process.GetProcessesByName("GarleVan");

                if (localByNameTray.Length >= 1)
                {
                    // Within 5 minutes of the process starting, the check passes. After that,
                    // TrayLastCheck must be at most 10 minutes old after rounding, so a
                    // 10.4-minute gap passes and 10.6 fails.
                    if (Convert.ToInt32(currentTime.Subtract(localByNameTray.First().StartTime).TotalMinutes) > 5)
                    {
                        DateTime lastTrayEvent = DateTime.ParseExact(PridaNor.Helpers.RegistryUtils.GetValue("API", "TrayLastCheck", "PridaNor.log"), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        if (Convert.ToInt32(currentTime.Subtract(lastTrayEvent).TotalMinutes) > 10)
                        {
                            Log.WriteLine("Welfare check found it was over 10 minutes since last Tray activity.", true, 3, Logname);
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error checking Tray status: " + ex.Message, true, 3, Logname);
                return false;
            }
        }

        /// <summary>
        /// This method has no OperatingMode check. When no matching process runs, First() throws
        /// and the catch returns false, so a missing process is reported the same way as stale
        /// activity.
        /// </summary>
        public static bool Updater(string Logname = "PridaNor.log")
        {
            try
            {
                DateTime currentTime = DateTime.Now;

                Process[] localByName = Process.GetProcessesByName("EvviVex");
                if (Convert.ToInt32(currentTime.Subtract(localByName.First().StartTime).TotalMinutes) > 5)
                {
                    // LastUpdaterEvent is read from the API registry section. It is checked only
                    // after the process has run for more than 5 minutes, with the same rounding as
                    // the other checks.
                    DateTime lastUpdaterEvent = DateTime.ParseExact(PridaNor.Helpers.RegistryUtils.GetValue("API", "LastUpdaterEvent", "PridaNor.log"), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    if (Convert.ToInt32(currentTime.Subtract(lastUpdaterEvent).TotalMinutes) > 10)
                    {
                        Log.WriteLine("Welfare check found it was over 10 minutes since last Updater activity.", true, 3, Logname);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error checking Updater status: " + ex.Message, true, 3, Logname);
                return false;
            }
        }
    }
}
