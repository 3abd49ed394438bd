/*
 * Checks how ConfigurationINI handles the settings file and the GarleVan registry key, which
 * Fixture empties before each test. The tests cover filling defaults into an empty install, taking
 * a registry value over an empty file value, leaving files that fail to parse untouched, turning
 * clinics off, and moving the older single-office layout into Clinic-1. Each test reads the file
 * back with the IniParser library rather than through ConfigurationINI, so it sees what was
 * actually stored on disk.
 */
using System.IO;
using Microsoft.Win32;
using PridaNor.ConfigFileManagement;
using PridaNor.Helpers;
using Xunit;

namespace PridaNor.Tests
{
    public class ConfigurationTests : Fixture
    {
        // The Windows install folder holds backslashes that Linux keeps in one file name, so the
        // settings file lands in the working folder under a name that begins with that text.
        private static string IniFile => InstallPath + "Configuration.ini";

        public ConfigurationTests()
        {
            // Fixture had pointed RDPath at its own folder. Pointing it back at InstallPath makes
            // the code under test use the same file that ReadIni opens.
            BasicInfo.RDPath = InstallPath;
        }

        private static IniParser.Model.IniData ReadIni()
        {
            return new IniParser.FileIniDataParser().ReadFile(IniFile);
        }

        [Fact]
        public void ValidateConfig_FillsEmptyInstallFolder()
        {
            ConfigurationINI.ValidateConfig();

            var data = ReadIni();
            foreach (var section in new[] { "Settings", "Clinic-1", "SyncOptions", "About", "API" })
                Assert.True(data.Sections.ContainsSection(section), section);
            Assert.False(data.Sections.ContainsSection("Clinic-2"));
            Assert.Equal("1", data["Settings"]["TotalClinics"]);
            Assert.Equal("opendental", data["Clinic-1"]["DbName"]);
            Assert.Equal("false", data["SyncOptions"]["PostCompressed"]);
            Assert.Equal("GarleVan", data["About"]["service_name"]);
            Assert.Equal("false", data["API"]["Upgrade"]);
            // The same defaults must appear in the registry, so values are checked on both sides.
            Assert.Equal("normal", RegistryUtils.GetValue("Settings", "OperatingMode"));
            Assert.Equal("opendental", RegistryUtils.GetValue("Clinic-1", "DbName"));
            Assert.Equal("GarleVan", RegistryUtils.GetValue("About", "service_name"));
        }

        [Fact]
        public void ValidateConfig_RegistryValueFillsEmptyFileValue_AndDamagedFileIsLeft()
        {
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\GarleVan\\Clinic-1"))
                key.SetValue("BearerToken", "from-registry");
            // The file sets IgnoreRegistry to false and leaves BearerToken empty. This is the case
            // in which the registry value is expected to be copied into the file.
            File.WriteAllText(IniFile, "[Settings]\nIgnoreRegistry = false\n[Clinic-1]\nBearerToken =\n");

            ConfigurationINI.ValidateConfig();

            Assert.Equal("from-registry", ReadIni()["Clinic-1"]["BearerToken"]);

            // Neither text parses as INI: the first has no key=value form and the second repeats a
            // key. ValidateConfig must leave each file exactly as written.
            foreach (var damaged in new[] { "this is not ini\n", "[Settings]\nTotalClinics = 1\nTotalClinics = 2\n" })
            {
                File.WriteAllText(IniFile, damaged);
                ConfigurationINI.ValidateConfig();
                Assert.Equal(damaged, File.ReadAllText(IniFile));
            }
        }

        [Fact]
        public void GetOffices_SkipsDisabledClinic_AfterChangeConfigOption()
        {
            ConfigurationINI.ValidateConfig();
            ConfigurationINI.ChangeConfigOption("Settings", "TotalClinics", "2");
            // Raising TotalClinics is followed by a second ValidateConfig before offices 1 and 2
            // are expected.
            ConfigurationINI.ValidateConfig();
            Assert.Equal(new[] { 1, 2 }, ConfigurationINI.GetOffices().ConvertAll(o => o.id));

            // One call must update both the file and the registry, as the next two asserts show.
            // GetOffices then leaves out the disabled clinic.
            ConfigurationINI.ChangeConfigOption("Clinic-1", "ClinicEnabled", "false");

            Assert.Equal("false", ReadIni()["Clinic-1"]["ClinicEnabled"]);
            Assert.Equal("false", RegistryUtils.GetValue("Clinic-1", "ClinicEnabled"));
            var office = Assert.Single(ConfigurationINI.GetOffices());
            Assert.Equal(2, office.id);
            Assert.Equal("2", office.ReferenceId);
        }

        [Fact]
        public void MigrateClinics_CopiesLegacyValuesIntoClinic1()
        {
            // Older layout: office values sit in the Settings, OpenDental, SyncOptions, API and
            // Callpop sections, with no Clinic-1 section, and DbHostname is empty.
            File.WriteAllText(IniFile, string.Join("\n",
                "[Settings]", "IgnoreRegistry = false", "SoftwareName = OpenDental", "BearerToken = legacy-token", "PMSVersion = 19.2",
                "[OpenDental]", "DbUsername = dbuser", "DbHostname =", "DbDatabase = legacydb", "DbPort = 3307",
                "[SyncOptions]", "InitialSyncCompleted = true",
                "[API]", "LastUpdate = 2020-01-02 03:04:05",
                "[Callpop]", "EnableCallpop = true", "AccountID = acct", "IntegrationKey = key", ""));

            ConfigurationINI.GetConfig();
            Assert.True(ConfigurationINI.MigrateClinics());

            var clinic = ReadIni()["Clinic-1"];
            Assert.Equal("legacy-token", clinic["BearerToken"]);
            Assert.Equal("19.2", clinic["PMSVersionLong"]);
            Assert.Equal("dbuser", clinic["DbUserName"]);
            // The empty legacy DbHostname must come out as localhost. Keys are renamed on the way,
            // for example PMSVersion to PMSVersionLong and DbUsername to DbUserName.
            Assert.Equal("localhost", clinic["DbHostname"]);
            Assert.Equal("legacydb", clinic["DbName"]);
            Assert.Equal("true", clinic["InitialSyncCompleted"]);
            Assert.Equal("2020-01-02 03:04:05", clinic["LastUpdate"]);
            Assert.Equal("acct", clinic["CallpopAccountID"]);
            // A second call on the migrated file returns false, so the migration is not repeated.
            Assert.False(ConfigurationINI.MigrateClinics());
        }
    }
}
