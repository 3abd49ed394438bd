/*
 * Checks WelfareCheck's decisions from the GarleVan registry values and from whether a GarleVan
 * process runs, covering stop mode and a recent versus an hour-old TrayLastCheck. Its constructor
 * creates the key that Fixture has just deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PridaNor.Helpers;
using PridaNor.ProcessManagement;
using Xunit;

namespace PridaNor.Tests
{
    public class WelfareCheckTests : Fixture
    {
        public WelfareCheckTests()
        {
            using (Registry.LocalMachine.CreateSubKey("SOFTWARE\\GarleVan")) { }
        }

        [Fact]
        public void StopMode_TrayFalse_ServiceTrue()
        {
            RegistryUtils.SetValue("Settings", "OperatingMode", "stop");

            // In stop mode the tray check reports false, while the service check reports true.
            Assert.False(WelfareCheck.Tray());
            Assert.True(WelfareCheck.Service());
        }

        [Fact]
        public void Tray_FollowsGarleVanProcess_UpdaterFalseWithoutProcess()
        {
            // With TrayLastCheck at the current time and no GarleVan process, both Tray and
            // Updater return false.
            RegistryUtils.SetValue("API", "TrayLastCheck", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.False(WelfareCheck.Tray());
            Assert.False(WelfareCheck.Updater());

            File.Copy("/bin/sleep", Folder + "GarleVan");
            string zone = Environment.GetEnvironmentVariable("TZ");
            using (Process tray = Process.Start(new ProcessStartInfo(Folder + "GarleVan", "60") { UseShellExecute = false }))
            {
                try
                {
                    // TZ changes before the hour-old local time is written and is restored in
                    // finally. ClearCachedData makes .NET reread the zone each time.
                    Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
                    TimeZoneInfo.ClearCachedData();
                    RegistryUtils.SetValue("API", "TrayLastCheck", DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"));
                    Assert.True(WelfareCheck.Tray());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TZ", zone);
                    TimeZoneInfo.ClearCachedData();
                    tray.Kill();
                    tray.WaitForExit();
                }
            }
        }
    }
}
