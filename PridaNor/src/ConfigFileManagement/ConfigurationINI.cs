/*
 * Keeps the settings file and the registry under HKLM in step, and holds the parsed file in the
 * shared INIConfig model. ValidateConfig is the entry point. It makes sure the file exists, parses
 * it, then runs ValidateSettings, SyncOptions, ValidateAbout and ValidateAPI in that order. Each
 * of those fills gaps through CheckSection and CheckSetting, which write changes back through
 * WriteConfig and may reload them through GetConfig. GetOffices and ChangeConfigOption read the
 * file on disk rather than INIConfig, so they see only what has been written.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IniParser.Model;
using Newtonsoft.Json;
using PridaNor.Helpers;
using PridaNor.Http;
using System.IO;
using System.Threading;
namespace PridaNor.ConfigFileManagement
{
    /// <summary>
    /// Static, so INIConfig and ValueChanged are one shared state for every caller in the process;
    /// nothing here locks around them.
    /// </summary>
    public static class ConfigurationINI
    {
        /// <summary>
        /// Null until ValidateConfig or GetConfig parses the file. CheckSection, CheckSetting and
        /// WriteConfig all read it, and GetConfig replaces it wholesale, so a reference held across
        /// those calls can go stale.
        /// </summary>
        public static IniData INIConfig;
        /// <summary>
        /// Only ValidateAbout sets this and nothing here clears it. Once set, it stays true, and
        /// every later ValidateSettings or ValidateAbout call ends with a full write.
        /// </summary>
        public static bool ValueChanged;
        /// <summary>
        /// The order of the validators matters: ValidateSettings runs first because CheckSetting
        /// reads Settings/IgnoreRegistry on every call, and that key must exist before the other
        /// sections are checked.
        /// </summary>
        public static void ValidateConfig()
        {
            // The path is built by plain concatenation, so RDPath must already end with a
            // backslash, as GetConfig sets it. A missing file is created empty; the sharing flags
            // let other processes keep it open while it is created.
            var settingsFile = BasicInfo.RDPath + @"Configuration.ini";
            //Create the file if it's not there
            if (!File.Exists(settingsFile))
            {
                // Create a file to write to.
                File.Open(settingsFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete).Close();
            }
            
            //Check the File
            IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();
            // This runs on the file, now known to exist, before it is parsed.
            Test.CheckFile(settingsFile);
            
            //INI File is good, continue
            try
            {
                // A freshly created empty file parses to a model with no sections, which is why
                // every later validator starts with CheckSection.
                INIConfig = parser.ReadFile(settingsFile);
            }
            catch (Exception ex)
            {
                // Any read error stops validation; a parse error whose message contains this text
                // is reported as a damaged file.
                if (ex.Message.Contains("Unknown file format"))
                {
                    Log.WriteLine("Configuration File is Damaged", false, 1);
                    // Returning here skips all default-filling and writing, so the damaged file on
                    // disk is left as it is.
                    return;
                }
                Log.WriteLine("Configuration File could not be read. Error: " + ex.Message, false, 1);
                return;
            }
            //END - Check the File

            ValidateSettings();
            // By this point ValidateSettings has already ensured Settings/IgnoreRegistry, which
            // CheckSetting needs for each of these sections.
            SyncOptions();
            ValidateAbout();
            ValidateAPI();
        }

        /// <summary>
        /// Parses the file on disk afresh instead of using INIConfig, so it reflects the last
        /// write. Clinics run 1..TotalClinics, and only those whose ClinicEnabled is exactly
        /// lowercase "true" are kept. Example: TotalClinics=3 with Clinic-2 set to "false" gives
        /// offices with id 1 and 3. Each Office gets only id, BearerToken and ReferenceId; its
        /// other fields keep their initial values.
        /// </summary>
        public static List<Office> GetOffices()
        {
            List<Office> OfficeList = new List<Office>();
            try
            {
                IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();
                IniData data = parser.ReadFile(BasicInfo.RDPath + @"Configuration.ini");
                // Convert.ToInt32 of a missing (null) value gives 0, so the loop does not run and
                // an empty list is returned. Non-numeric text throws a FormatException, which the
                // outer handler logs, also returning an empty list.
                for (var idx = 1; idx <= Convert.ToInt32(data["Settings"]["TotalClinics"]); idx++)
                {
                    // MultiClinic
                    try
                    {
                        // A failure while reading one clinic is logged by the inner handler and
                        // the loop moves on to the next number, so one bad section does not drop
                        // the others.
                        if (data["Clinic-" + idx]["ClinicEnabled"] != "true")
                            continue;

                        Office OfficeData = new Office();
                        // id is the section number N from "Clinic-N", not the clinic's
                        // ReferenceId.
                        OfficeData.id = idx;
                        OfficeData.BearerToken = data["Clinic-" + idx]["BearerToken"];
                        OfficeData.ReferenceId = data["Clinic-" + idx]["ReferenceId"];

                        OfficeList.Add(OfficeData);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine("Error building <List>Office on clinic " + idx.ToString() + ". Error: " + ex.Message, false, 1);
                        Log.WriteLine("Stacktrace:\n " + ex.StackTrace, false, 1);
                    }
                }


            }
            catch (Exception ex)
            {
                Log.WriteLine("Error building <List>Office on clinics outer loop. Error: " + ex.Message, false, 1);
                Log.WriteLine("Stacktrace:\n " + ex.StackTrace, false, 1);
            }

            return OfficeList;
        }

        /// <summary>
        /// Makes sure the base registry key exists before any CheckSetting touches the registry.
        /// Opening HKLM for writing needs administrative rights. The registry entries are populated
        /// only when the key had to be created.
        /// </summary>
        public static void ValidateSettings()
        {
            string regPath = "SOFTWARE\\GarleVan";
            using (var baseKey = Registry.LocalMachine.OpenSubKey(regPath, true))
            {
                if (baseKey == null)
                {
                    Registry.LocalMachine.CreateSubKey(regPath)?.Close();
                    RegistryUtils.CreateRegistryEntries();
                }
            }

            CheckSection("Settings");
            // IgnoreRegistry is set directly instead of through CheckSetting because CheckSetting
            // itself reads this key. When the key is absent, CheckSetting's ToLower call would
            // throw and the setting would not be checked. The write and reload make INIConfig
            // match the saved file.
            if (!INIConfig["Settings"].ContainsKey("IgnoreRegistry") || string.IsNullOrEmpty(INIConfig["Settings"]["IgnoreRegistry"]))
            {
                INIConfig["Settings"]["IgnoreRegistry"] = "false";
                RegistryUtils.SetValue("Settings", "IgnoreRegistry", "false");
                WriteConfig();
                GetConfig();
            }
            CheckSetting("Settings", "RemoteSupport", "true");
            CheckSetting("Settings", "Unattended", "true");
            CheckSetting("Settings", "IgnoreUpdates", "false");

            // debug settings
            CheckSetting("Settings", "DebugMode", "false");

            CheckSetting("Settings", "DebugLevel", "2");
            CheckSetting("Settings", "DebugLevel", "1");
            // END - debug settings

            CheckSetting("Settings", "MultiClinic", "false");
            // TotalClinics is settled here, before BuildMultiClinics reads it as the number of
            // Clinic-N sections to build.
            CheckSetting("Settings", "TotalClinics", "1");
            // For everyone:
            CheckSetting("Settings", "OperatingMode", "normal");

            // validate and build the clinics
            BuildMultiClinics();
            // end multiclinic settings

            if (ValueChanged) WriteConfig();
        }

        /// <summary>
        /// Copies single-office values from Settings, the per-product section named by
        /// SoftwareName, SyncOptions, API and Callpop into a new Clinic-1 section. It returns true
        /// only after a migration. It returns false when Clinic-1 already exists or when an
        /// exception is caught. Once BuildMultiClinics has created Clinic-1 with plain defaults,
        /// this method copies nothing.
        /// </summary>
        public static bool MigrateClinics()
        {

            try
            {
                if (!INIConfig.Sections.ContainsSection("Clinic-1"))
                {
                    Log.WriteLine("Moving settings into Clinics", true, 1);
                    // CheckSetting uses each legacy value only as a default. Where the registry
                    // already holds a value for a Clinic-1 key, that value is handled by
                    // CheckSetting's registry branches instead.
                    CheckSection("Clinic-1");

                    // Building clinic info and database values from INI file.
                    CheckSetting("Clinic-1", "ReferenceId", "1");
                    CheckSetting("Clinic-1", "ClinicName", "Default Clinic");
                    CheckSetting("Clinic-1", "BearerToken", INIConfig["Settings"]["BearerToken"]);
                    CheckSetting("Clinic-1", "SoftwareName", INIConfig["Settings"]["SoftwareName"]);
                    CheckSetting("Clinic-1", "ClinicEnabled", "true");

                    // Building PMSVersionLong
                    string RegPMSVersion = RegistryUtils.GetValue("Clinic-1", "PMSVersion");
                    CheckSetting("Clinic-1", "PMSVersion", (string.IsNullOrEmpty(INIConfig["Settings"]["PMSVersionSub"])) ? "1" : INIConfig["Settings"]["PMSVersionSub"]);
                    // The old names cross over here: the old Settings/PMSVersionSub becomes the
                    // clinic's PMSVersion and the old Settings/PMSVersion becomes PMSVersionLong.
                    // Empty values fall back to "1" and "1.0".
                    CheckSetting("Clinic-1", "PMSVersionLong", (string.IsNullOrEmpty(INIConfig["Settings"]["PMSVersion"])) ? "1.0" : INIConfig["Settings"]["PMSVersion"]);

                    CheckSetting("Clinic-1", "RawDataPath", INIConfig["Settings"]["RawDataPath"]);
                    CheckSetting("Clinic-1", "APIToken", INIConfig["Settings"]["APIToken"]);

                    // Database Settings.
                    string SoftwareName = INIConfig["Settings"]["SoftwareName"];
                    // SoftwareName is compared in lowercase, so any casing in the file matches. If
                    // Settings has no SoftwareName, ToLower throws and the outer handler returns
                    // false. Any Clinic-1 keys already added stay in the file, because each
                    // CheckSetting that adds a key writes at once.
                    if (SoftwareName.ToLower() == "opendental")
                    {
                        CheckSetting("Clinic-1", "DbUserName", INIConfig["OpenDental"]["DbUsername"]);
                        CheckSetting("Clinic-1", "DbPassword", INIConfig["OpenDental"]["DbPassword"]);
                        // An empty legacy hostname becomes "localhost" rather than an empty value.
                        CheckSetting("Clinic-1", "DbHostname", (string.IsNullOrEmpty(INIConfig["OpenDental"]["DbHostname"])) ? "localhost" : INIConfig["OpenDental"]["DbHostname"]);
                        CheckSetting("Clinic-1", "DbName", INIConfig["OpenDental"]["DbDatabase"]);
                        CheckSetting("Clinic-1", "DbPort", INIConfig["OpenDental"]["DbPort"]);
                        CheckSetting("Clinic-1", "DbDSN", "");
                    }
                    else if (SoftwareName.ToLower() == "dentrix")
                    {
                        // Dentrix takes its PMSVersion from the old Settings/PMSVersion instead.
                        INIConfig["Clinic-1"].RemoveKey("PMSVersion");
                        RegistryUtils.SetValue("Clinic-1", "PMSVersion", RegPMSVersion);
                        CheckSetting("Clinic-1", "PMSVersion", (string.IsNullOrEmpty(INIConfig["Settings"]["PMSVersion"])) ? "1" : INIConfig["Settings"]["PMSVersion"]);
                        CheckSetting("Clinic-1", "DbUserName", INIConfig["Dentrix"]["UID"]);
                        CheckSetting("Clinic-1", "DbPassword", INIConfig["Dentrix"]["PWD"]);
                        CheckSetting("Clinic-1", "DbHostname", INIConfig["Dentrix"]["host"]);
                        CheckSetting("Clinic-1", "DbName", INIConfig["Dentrix"]["Database"]);
                        CheckSetting("Clinic-1", "DbPort", INIConfig["Dentrix"]["port"]);
                        CheckSetting("Clinic-1", "DbDSN", INIConfig["Dentrix"]["DSN"]);
                    }
                    else if (SoftwareName.ToLower() == "eaglesoft")
                    {
                        CheckSetting("Clinic-1", "DbUserName", INIConfig["Eaglesoft"]["UID"]);
                        CheckSetting("Clinic-1", "DbPassword", INIConfig["Eaglesoft"]["PWD"]);
                        CheckSetting("Clinic-1", "DbHostname", INIConfig["Eaglesoft"]["host"]);
                        CheckSetting("Clinic-1", "DbName", (string.IsNullOrEmpty(INIConfig["Eaglesoft"]["Database"])) ? "DENTSERV" : INIConfig["Eaglesoft"]["Database"]);
                        CheckSetting("Clinic-1", "DbPort", INIConfig["Eaglesoft"]["port"]);
                        CheckSetting("Clinic-1", "DbDSN", INIConfig["Eaglesoft"]["DSN"]);
                    }
                    else if (SoftwareName.ToLower() == "practiceworks")
                    {
                        // Nothing for Practice Works
                    }
                    else if (SoftwareName.ToLower() == "ezdental")
                    {
                        // Nothing for EZ Dental
                    }

                    // SyncOptions
                    CheckSetting("Clinic-1", "InitialSyncCompleted", INIConfig["SyncOptions"]["InitialSyncCompleted"]);


                    // Creating Data Entries for API
                    CheckSetting("Clinic-1", "LastFullUpdate", INIConfig["API"]["LastFullUpdate"]);
                    CheckSetting("Clinic-1", "LastUpdate", INIConfig["API"]["LastUpdate"]);
                    CheckSetting("Clinic-1", "LastHistoricalUpdate", INIConfig["API"]["LastHistoricalUpdate"]);
                    CheckSetting("Clinic-1", "LastInsuranceUpdate", INIConfig["API"]["LastInsuranceUpdate"]);
                    CheckSetting("Clinic-1", "LastPostJSON", INIConfig["API"]["LastPostJSON"]);
                    CheckSetting("Clinic-1", "DatabaseLastQuery", INIConfig["API"]["DatabaseLastQuery"]);

                    // Callpop
                    CheckSetting("Clinic-1", "CallpopEnabled", INIConfig["Callpop"]["EnableCallpop"]);
                    // The account and key are copied only when the old EnableCallpop is exactly
                    // "true". Otherwise Clinic-1 has no CallpopAccountID or CallpopIntegrationKey,
                    // and BuildMultiClinics does not add them either.
                    if (INIConfig["Callpop"]["EnableCallpop"] == "true")
                    {
                        CheckSetting("Clinic-1", "CallpopAccountID", INIConfig["Callpop"]["AccountID"]);
                        CheckSetting("Clinic-1", "CallpopIntegrationKey", INIConfig["Callpop"]["IntegrationKey"]);
                        CheckSetting("Clinic-1", "CallpopInitialSyncCompleted", INIConfig["Callpop"]["InitialSyncCompleted"]);
                    }

                    Log.WriteLine("Done Moving settings into Clinics", true, 1);
                    // The final write and reload leave INIConfig equal to the file on disk before
                    // the method reports success.
                    WriteConfig();
                    GetConfig();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error with MigrateClinics: " + ex.Message, true, 1);
            }

            return false;

        }
        /// <summary>
        /// Makes sure Clinic-1 through Clinic-TotalClinics exist and fills their missing keys with
        /// defaults, with CheckSetting choosing between file and registry. Example: TotalClinics=2
        /// with only Clinic-1 present creates Clinic-2 with ReferenceId "2". Each key CheckSetting
        /// adds triggers its own WriteConfig, so a new clinic rewrites the file many times.
        /// Non-numeric TotalClinics throws, is logged, and no clinic is built.
        /// </summary>
        public static void BuildMultiClinics()
        {
            Log.WriteLine("Checking Clinics Settings", true, 1);
            int TotalClinics = 1;
            try
            {
                // This value is the loop bound, so raising TotalClinics in the file is enough to
                // have new clinic sections created on the next validation.
                TotalClinics = Convert.ToInt32(INIConfig["Settings"]["TotalClinics"]);
                for (var idx = 1; idx <= TotalClinics; idx++)
                {
                    CheckSection("Clinic-" + idx);

                    // Building clinic info and database values from INI file.
                    CheckSetting("Clinic-" + idx, "ReferenceId", idx.ToString());
                    CheckSetting("Clinic-" + idx, "ClinicName", "Default Clinic");
                    CheckSetting("Clinic-" + idx, "BearerToken", "");
                    CheckSetting("Clinic-" + idx, "SoftwareName", "OpenDental");
                    CheckSetting("Clinic-" + idx, "ClinicEnabled", "true");

                    // Database Settings.
                    CheckSetting("Clinic-" + idx, "DbUserName", "root");
                    CheckSetting("Clinic-" + idx, "DbPassword", "");
                    CheckSetting("Clinic-" + idx, "DbHostname", "localhost");
                    CheckSetting("Clinic-" + idx, "DbName", "opendental");
                    CheckSetting("Clinic-" + idx, "DbPort", "");
                    CheckSetting("Clinic-" + idx, "DbDSN", "");

                    // SyncOptions
                    CheckSetting("Clinic-" + idx, "InitialSyncCompleted", "false");


                    // Creating Data Entries for API
                    CheckSetting("Clinic-" + idx, "LastFullUpdate", "2019-05-01 12:00:00");
                    CheckSetting("Clinic-" + idx, "LastUpdate", "2019-05-01 12:00:00");
                    CheckSetting("Clinic-" + idx, "LastHistoricalUpdate", "2019-05-01 12:00:00");
                    CheckSetting("Clinic-" + idx, "LastInsuranceUpdate", "2019-05-01 12:00:00");
                    CheckSetting("Clinic-" + idx, "LastPostJSON", "2019-05-01 12:00:00");
                    CheckSetting("Clinic-" + idx, "DatabaseLastQuery", "2019-05-01 12:00:00");

                    // Callpop
                    CheckSetting("Clinic-" + idx, "CallpopEnabled", "false");

                    // Building PMSVersionLong
                    CheckSetting("Clinic-" + idx, "PMSVersion", "1");
                    CheckSetting("Clinic-" + idx, "PMSVersionLong", "1.0");

                    CheckSetting("Clinic-" + idx, "RawDataPath", "");
                    CheckSetting("Clinic-" + idx, "APIToken", "");
                    CheckSetting("Clinic-" + idx, "CallpopEnabled", "false");

                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("ValidateSettings could not check settings for multi practice" + ex.Message, true, 1);
            }
        }


        /// <summary>
        /// Holds one clinic's settings as plain mutable fields. Strings hold the file's text values
        /// as they are, including "true"/"false" flags. The two int counters start at zero.
        /// </summary>
        public class Office
        {
            public int id;
            public string RdOfficeId = "0";
            public string ReferenceId;
            public string ClinicName;
            public string ClinicEnabled;
            public string BearerToken;
            public string APIToken;
            public string SoftwareName;
            public int PMSVersion;
            /// <summary>
            /// "0.0.1" parses to Major 0, Minor 0, Build 1, with Revision left at -1.
            /// </summary>
            public Version PMSVersionLong = new Version("0.0.1");
            public int ErrorCount;
            public string DbUserName;
            public string DbPassword;
            public string DbPort;
            public string DbHostname;
            public string DbName;
            public string DbDSN;
            public string RawDataPath;
            public string LastFullUpdate="";
            public string LastUpdate="";
            public string LastHistoricalUpdate="";
            public string LastInsuranceUpdate="";
            public string LastPostJSON="";
            public string DatabaseLastQuery="";
            public string CallpopEnabled="false";
            public string CallpopAccountID="";
            public string CallpopIntegrationKey="";
            public string CallpopInitialSyncCompleted="";
            public int SyncCounter;
            public string OldTLS = "false";

        }

        /// <summary>
        /// Adds the SyncOptions section and its defaults; every value is stored as text, for
        /// example "10" for the yield setting. MigrateClinics copies InitialSyncCompleted from this
        /// section into Clinic-1.
        /// </summary>
        public static void SyncOptions()
        {
            CheckSection("SyncOptions");
            CheckSetting("SyncOptions", "OverrideWriteFrequency", "false");
            CheckSetting("SyncOptions", "OverrideReadFrequency", "false");
            CheckSetting("SyncOptions", "PostCompressed", "false");
            CheckSetting("SyncOptions", "InitialSyncCompleted", "false");
            CheckSetting("SyncOptions", "SkipSection", "false");
            CheckSetting("SyncOptions", "IgnorePreferredNames", "false");
            CheckSetting("SyncOptions", "DentrixG4YieldMs", "10");
            CheckSetting("SyncOptions", "WriteDiagnosticTables", "false");
        }
        /// <summary>
        /// Sets missing About keys straight on INIConfig instead of going through CheckSetting, so
        /// none of these values is read from or copied to the registry by this method. A key that
        /// is present but empty is kept, because only ContainsKey is tested.
        /// </summary>
        public static void ValidateAbout()
        {
            CheckSection("About");
            //Check About
            if (!INIConfig.Sections.ContainsSection("About"))
            {
                // CheckSection has just added the section if it was missing, so this branch is
                // reached only when that call failed.
                ValueChanged = true;
                INIConfig.Sections.AddSection("About");
            }
            if (!INIConfig["About"].ContainsKey("account_id"))
            {
                ValueChanged = true;
                INIConfig["About"]["account_id"] = "2";
            }
            if (!INIConfig["About"].ContainsKey("service_website"))
            {
                ValueChanged = true;
                INIConfig["About"]["service_website"] = "https://www.garlevan.example";
            }
            if (!INIConfig["About"].ContainsKey("support_email"))
            {
                ValueChanged = true;
                INIConfig["About"]["support_email"] = "support@garlevan.example";
            }
            if (!INIConfig["About"].ContainsKey("service_name"))
            {
                ValueChanged = true;
                INIConfig["About"]["service_name"] = "GarleVan";
            }
            if (!INIConfig["About"].ContainsKey("account_number"))
            {
                ValueChanged = true;
                INIConfig["About"]["account_number"] = "";
            }
            if (!INIConfig["About"].ContainsKey("office_name"))
            {
                ValueChanged = true;
                INIConfig["About"]["office_name"] = "";
            }
            if (!INIConfig["About"].ContainsKey("contact_phone"))
            {
                ValueChanged = true;
                INIConfig["About"]["contact_phone"] = "555-555-0100";
            }
            if (!INIConfig["About"].ContainsKey("subscription_status"))
            {
                ValueChanged = true;
                INIConfig["About"]["subscription_status"] = "";
            }
            // One write covers all the keys added above, unlike CheckSetting, which writes per
            // key.
            if (ValueChanged) WriteConfig();
        }

        /// <summary>
        /// Fills the API section with defaults through CheckSetting; each added key is written at
        /// once, so no final write is needed. TrayLastCheck defaults to one month before the
        /// current local time, in "yyyy-MM-dd HH:mm:ss" form.
        /// </summary>
        public static void ValidateAPI()
        {
            CheckSection("API");
            // Validate API
            CheckSetting("API", "RestartService", "false");
            CheckSetting("API", "RestartTray", "false");
            CheckSetting("API", "Upgrade", "false");
            CheckSetting("API", "OfficeID", "3");
            CheckSetting("API", "TrayLastCheck", DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss"));
            CheckSetting("API", "Job", "");
        }


        /// <summary>
        /// Adds a missing section, writes the file, then reloads it through GetConfig. That
        /// replaces INIConfig and resets RDPath to the fixed install folder. It returns false only
        /// when an exception is caught, for example when INIConfig is still null.
        /// </summary>
        public static bool CheckSection(string Category, string Logname = "PridaNor.log")
        {
            try
            {
                if (!INIConfig.Sections.ContainsSection(Category))
                {
                    INIConfig.Sections.AddSection(Category);
                    WriteConfig();
                    GetConfig();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error AddSection: " + Category + ", " + ex.Message, true, 1);
                return false;
            }
        }
        /// <summary>
        /// Removes the section from INIConfig first, then deletes the matching registry subtree,
        /// posts the outcome with the clinic's bearer token, and writes the file last. If the base
        /// key cannot be opened, baseKey is null and the catch block reports the error. In that
        /// case WriteConfig is skipped, so the section is gone from memory but still present in the
        /// file.
        /// </summary>
        public static void RemoveSectionFromFile(string sectionToRemove, string BearerToken)
        {
            try
            {
                INIConfig.Sections.RemoveSection(sectionToRemove);
                string regPath = "SOFTWARE\\GarleVan\\";
                using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(regPath, true))
                {
                    RegistryKey sectionKey = baseKey.OpenSubKey(sectionToRemove);
                    sectionKey?.Close();
                    if (sectionKey != null)
                    {
                        // DeleteSubKeyTree removes the subkey and everything beneath it, so every
                        // value stored for that section goes.
                        baseKey.DeleteSubKeyTree(sectionToRemove);
                        Post.PostMessage("https://www.garlevan.example/api/connector/officeinfo", "{\"data\": [{ \"Message\":\"DeleteSubKeyTree Success\",\"type\":\"Error\"}]}", BearerToken);
                    }
                    else
                    {
                        Post.PostMessage("https://www.garlevan.example/api/connector/officeinfo", "{\"data\": [{ \"Message\":\"OpenSubKey didn't find key\",\"type\":\"Error\"}]}", BearerToken);
                    }
                }

                WriteConfig();
            }
            catch (Exception ex)
            {
                Post.PostMessage("https://www.garlevan.example/api/connector/officeinfo", "{\"data\": [{ \"Message\":" + JsonConvert.ToString("Sections.RemoveSection Catch: " + ex.Message) + ",\"type\":\"Error\"}]}", BearerToken);
                Log.WriteLine("Error RemoveSectionFromFile: " + sectionToRemove + ", " + ex.Message, true, 1);
            }
        }
        /// <summary>
        /// Reconciles one key between the registry and the file, assuming the section already
        /// exists in INIConfig. With no registry value, a missing file key gets DefaultValue in
        /// both places, and an existing file value is copied to the registry. With a registry value
        /// and an empty file value, the file takes the registry value. With both set, the file
        /// value is pushed to the registry and the method falls through to return false. Example:
        /// registry "x" and file "" gives file "x" and returns true.
        /// </summary>
        public static bool CheckSetting(string Category, string Setting, string DefaultValue = "", string Logname = "PridaNor.log")
        {
            try
            {
                // Keys in this list always take the branch at the IgnoreRegistry check below,
                // whatever IgnoreRegistry holds.
                string[] ignoreSettings = new string[] { "DebugMode", "DebugLevel", "RawDataPath", "PMSVersion", "RemoteSupport", "CallpopEnabled", "SoftwareName", "CallpopAccountID", "CallpopIntegrationKey" };

                string RegValue = "";
                try
                {
                    // A failed registry read is only logged; RegValue stays empty, so the method
                    // treats the key as having no registry value.
                    RegValue = RegistryUtils.GetValue(Category, Setting);
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Error RegToken: " + Setting + ", " + ex.Message, false, 5, Logname);
                }
                // If there is NO registry value
                try
                {
                    switch (string.IsNullOrEmpty(RegValue))
                    {
                        case true:

                            //create and set default value
                            if (!INIConfig[Category].ContainsKey(Setting))
                            {
                                // This is the only place a default reaches the file, so a default
                                // applies only when the registry and the file both lack the key.
                                INIConfig[Category].AddKey(Setting);
                                INIConfig[Category][Setting] = DefaultValue;
                                RegistryUtils.SetValue(Category, Setting, DefaultValue);
                                WriteConfig();
                                return true;
                            }

                            // otherwise just set registry value from ini file
                            RegistryUtils.SetValue(Category, Setting, INIConfig[Category][Setting]);
                            return true;

                        case false:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Error Setting default: " + Setting + ", " + ex.Message, false, 5, Logname);
                    return false;
                }

                // Registry settings override
                try
                {
                    // A missing IgnoreRegistry value makes ToLower throw; the handler logs it and
                    // returns false before the generic branch runs.
                    if (INIConfig["Settings"]["IgnoreRegistry"].ToLower() == "true" || ignoreSettings.Contains(Setting))
                    {
                        if (INIConfig[Category].ContainsKey(Setting))
                        {
                            RegistryUtils.SetValue(Category, Setting, INIConfig[Category][Setting], false);
                        }
                        INIConfig[Category].AddKey(Setting);
                        INIConfig[Category][Setting] = RegValue;
                        WriteConfig();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Error IgnoreRegistry Check: " + Setting + ", " + ex.Message, false, 5, Logname);
                    return false;
                }


                // Add generic key if it's missing in file, and write it from Registry entry
                try
                {
                    // A key may be added with no value here and stay empty when the registry is
                    // empty too.
                    if (!INIConfig[Category].ContainsKey(Setting))
                    {
                        INIConfig[Category].AddKey(Setting);
                    }
                    if (!string.IsNullOrEmpty(RegValue) && string.IsNullOrEmpty(INIConfig[Category][Setting]))
                    {
                        INIConfig[Category][Setting] = RegValue;
                        WriteConfig();
                        return true;
                    }

                    // Set the registry value if the INI file has something
                    if (!string.IsNullOrEmpty(INIConfig[Category][Setting]))
                    {
                        RegistryUtils.SetValue(Category, Setting, INIConfig[Category][Setting], false);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Error INI file has value: " + Setting + ", " + ex.Message, false, 5, Logname);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error CheckSetting: " + Setting + ", " + ex.Message, false, 5, Logname);
            }
            return false;
        }
        /// <summary>
        /// Resets RDPath to a fixed install folder, choosing the x86 Program Files folder on a
        /// 64-bit OS, then rereads the file into INIConfig. On a read failure the error is logged
        /// and INIConfig keeps its previous model.
        /// </summary>
        public static void GetConfig()
        {
            if (Environment.Is64BitOperatingSystem == true)
                BasicInfo.RDPath = "C:\\Program Files (x86)\\GarleVan\\";
            else
                BasicInfo.RDPath = "C:\\Program Files\\GarleVan\\";

            try
            {
                IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();
                Test.CheckFile(BasicInfo.RDPath + @"Configuration.ini");
                INIConfig = parser.ReadFile(BasicInfo.RDPath + @"Configuration.ini");
            }
            catch (Exception ex)
            {
                Log.WriteLine("GetConfig() could not parser.ReadFile. Error: " + ex.Message, false, 1);
            }
        }

        /// <summary>
        /// Writes the whole in-memory model as UTF-8 without a byte-order mark, then recreates the
        /// registry entries. Any exception leads to a single retry after 500 ms, for example when
        /// another process briefly holds the file. A second failure is only logged. If the write
        /// succeeded but the registry step threw, the retry writes the file again.
        /// </summary>
        public static void WriteConfig()
        {
            try
            {
                IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();
                parser.WriteFile(BasicInfo.RDPath + "Configuration.ini", INIConfig, new UTF8Encoding(false));
                RegistryUtils.CreateRegistryEntries();
            }
            catch (Exception)
            {
                try
                {
                    Thread.Sleep(500);
                    IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();
                    parser.WriteFile(BasicInfo.RDPath + "Configuration.ini", INIConfig, new UTF8Encoding(false));
                    RegistryUtils.CreateRegistryEntries();
                }
                catch (Exception ex2)
                {
                    Log.WriteLine("Error after retry writing Configuration.ini for WriteConfig: " + ex2.Message, false, 1);
                }
            }
        }

        /// <summary>
        /// Changes one option in the file on disk by reading, editing and writing it, without
        /// touching INIConfig. Call GetConfig before relying on INIConfig afterwards, because a
        /// WriteConfig of the older model replaces the file with its own values.
        /// </summary>
        public static void ChangeConfigOption(string category, string option, string value, string Logname = "PridaNor.log", bool SkipSetValue = false)
        {
            try
            {
                // The registry is updated before the file, so a failure in the file steps still
                // leaves the registry change in place, and the retry does not repeat it.
                if (!SkipSetValue)
                    RegistryUtils.SetValue(category, option, value, true);
                IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();
                Test.CheckFile(BasicInfo.RDPath + "Configuration.ini");
                IniData data = parser.ReadFile(BasicInfo.RDPath + "Configuration.ini");
                data[category][option] = value;
                parser.WriteFile(BasicInfo.RDPath + "Configuration.ini", data, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                try
                {
                    // The retry repeats only the file steps and adds CreateRegistryEntries, which
                    // the first attempt does not call.
                    Thread.Sleep(500);
                    IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();
                    Test.CheckFile(BasicInfo.RDPath + "Configuration.ini");
                    IniData data = parser.ReadFile(BasicInfo.RDPath + "Configuration.ini");
                    data[category][option] = value;
                    parser.WriteFile(BasicInfo.RDPath + "Configuration.ini", data, new UTF8Encoding(false));
                    RegistryUtils.CreateRegistryEntries();
                }
                catch (Exception ex2)
                {
                    Log.WriteLine("Error after retry writing Configuration.ini for: " + category + ", " + option + ". Error: " + ex2.Message, false, 5, Logname);
                }
            }
        }
    }


}
