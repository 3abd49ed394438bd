/*
 * Covers downloading files into RDPath from the stub server, replacing the EvviVex.exe updater and
 * the GarleVan.exe tray, and the upgrade flow that unpacks a zip and posts to the clearcustom
 * endpoint. Each test stages served files in the server's files folder and current copies in
 * Folder, then compares contents afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PridaNor.Helpers;
using PridaNor.Http;
using PridaNor.ProcessCommands;
using Xunit;

namespace PridaNor.Tests
{
    public class UpgradeTests : ServerFixture
    {
        public UpgradeTests(StubServer Server) : base(Server)
        {
        }

        [Fact]
        public void Downloads_FetchIntoRDPath_KeepBak_RefuseBadNames()
        {
            Server.Serve("files/report.txt", "new");
            // All three download routes get the same checks: the old file is kept as .bak, and an
            // empty or parent-climbing name is refused with a log line.
            foreach (Action<string> getFile in new Action<string>[] { n => Get.File(n), n => Download.GetFile(n), n => Upload.GetFile(n) })
            {
                File.WriteAllText(Folder + "report.txt", "old");
                getFile("report.txt");
                Assert.Equal("new", File.ReadAllText(Folder + "report.txt"));
                Assert.Equal("old", File.ReadAllText(Folder + "report.txt.bak"));

                getFile("");
                getFile("../x");
            }

            var log = File.ReadAllText(Folder + "PridaNor.log");
            Assert.Equal(3, log.Split('\n').Count(l => l.Contains("filename not supplied")));
            Assert.Equal(3, log.Split('\n').Count(l => l.Contains("filename is not valid: ../x")));
            // One request per route means neither refused name reached the server.
            Assert.Equal(3, Server.Requests().Count);
        }

        [Fact]
        public void UpdaterUpdate_ReplacesEvviVex()
        {
            Server.Serve("files/EvviVex.exe", "served updater");
            File.WriteAllText(Folder + "EvviVex.exe", "old updater");

            Updater.Update();

            Assert.Equal("served updater", File.ReadAllText(Folder + "EvviVex.exe"));
            // No EvviVex.tmp may remain after the replacement.
            Assert.False(File.Exists(Folder + "EvviVex.tmp"));
            Assert.Equal("www.vendor.example", (string)Server.Requests().Single()["host"]);
        }

        [Fact]
        public void DoUpgrade_StagesZip_ReplacesOlderEvviVex_ClearsCustom_OnlyOnceIn100Seconds()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Real assemblies are copied in as EvviVex.exe so that each carries a file version.
            // The replaced file must then have the served copy's version.
            File.Copy(Path.Combine(bin, "PridaNor.dll"), Folder + "EvviVex.exe");
            File.Copy(Path.Combine(bin, "xunit.core.dll"), Server.Data + "files/EvviVex.exe", true);
            // The served files folder is shared across tests, and ZipArchiveMode.Create throws on
            // an existing file, so the old zip is deleted first.
            File.Delete(Server.Data + "files/upgrade.zip");
            using (var zip = ZipFile.Open(Server.Data + "files/upgrade.zip", ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("payload.txt").Open()))
                writer.Write("payload");
            WriteOffice("office-token");

            Assert.True(Helpers.Upgrade.DoUpgrade("https://www.garlevan.com/files/upgrade.zip", true));

            Assert.Equal("2.9.3", FileVersionInfo.GetVersionInfo(Folder + "EvviVex.exe").FileVersion);
            // UpdatePath.txt must hold the extraction folder on its first line and that folder
            // plus .zip on its second.
            var updatePath = File.ReadAllLines(Folder + "UpdatePath.txt");
            Assert.Equal("payload", File.ReadAllText(Path.Combine(updatePath[0], "payload.txt")));
            Assert.Equal(updatePath[0] + ".zip", updatePath[1]);
            Assert.Equal("true", RegistryUtils.GetValue("API", "Upgrade"));
            var clear = Server.WaitFor("/api/connector/clearcustom");
            Assert.Equal("www.vendor.example", (string)clear["host"]);
            Assert.Equal("Bearer office-token", (string)clear["authorization"]);

            // A second call right away returns false, because of the once-in-100-seconds limit the
            // test name states.
            Assert.False(Helpers.Upgrade.DoUpgrade("https://www.garlevan.com/files/upgrade.zip", true));
        }

        [Fact]
        public void HttpUpgradeTray_EndsTray_PlacesExe_ClearsCustom_AgainAfterFiveUpgrades()
        {
            Server.Serve("files/GarleVan.exe", "new tray");
            WriteOffice("office-token");
            Directory.CreateDirectory(Folder + "running");
            // A copy of sleep named GarleVan gives Tray a running process of that name to end.
            File.Copy("/bin/sleep", Folder + "running/GarleVan");
            var tray = Process.Start(new ProcessStartInfo(Folder + "running/GarleVan", "60") { UseShellExecute = false });
            // As after four upgrades in this process.
            Http.Upgrade.attempts = 4;

            Http.Upgrade.Tray("https://www.garlevan.com/files/GarleVan.exe");

            Assert.True(tray.HasExited);
            Assert.Equal("new tray", File.ReadAllText(Folder + "GarleVan.exe"));
            Assert.False(File.Exists(Folder + "GarleVan.tmp"));
            var clear = Server.WaitFor("/api/connector/clearcustom");
            Assert.Equal("www.clinic-service.example", (string)clear["host"]);
            Assert.Equal("Bearer office-token", (string)clear["authorization"]);

            Server.Serve("files/GarleVan.exe", "newer tray");
            // A second call right away must still replace the file.
            Http.Upgrade.Tray("https://www.garlevan.com/files/GarleVan.exe");
            Assert.Equal("newer tray", File.ReadAllText(Folder + "GarleVan.exe"));
        }
    }
}
