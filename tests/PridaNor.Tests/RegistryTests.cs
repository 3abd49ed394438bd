/*
 * Checks RegistryUtils against the GarleVan key under HKLM, which Fixture deletes before each
 * test. A missing key, subkey or value all read back as an empty string, and RenameSubKey must
 * move a whole subtree.
 */
using Microsoft.Win32;
using PridaNor.Helpers;
using Xunit;

namespace PridaNor.Tests
{
    public class RegistryTests : Fixture
    {
        [Fact]
        public void GetValue_SetValue_RenameSubKey()
        {
            Assert.Equal("", RegistryUtils.GetValue("Settings", "OperatingMode"));
            using (Registry.LocalMachine.CreateSubKey("SOFTWARE\\GarleVan")) { }
            Assert.Equal("", RegistryUtils.GetValue("Settings", "OperatingMode"));

            RegistryUtils.SetValue("Settings", "OperatingMode", "stop");
            Assert.Equal("stop", RegistryUtils.GetValue("Settings", "OperatingMode"));
            Assert.Equal("", RegistryUtils.GetValue("Settings", "Missing"));

            using (var parent = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GarleVan", true))
            {
                using (var old = parent.CreateSubKey("Old"))
                {
                    old.SetValue("Count", 7, RegistryValueKind.DWord);
                    using (var child = old.CreateSubKey("Child"))
                        child.SetValue("Name", "x");
                }

                // The rename must keep value kinds, such as the DWORD Count, carry the nested
                // Child key along, and leave Old gone.
                Assert.True(RegistryUtils.RenameSubKey(parent, "Old", "New"));

                Assert.Null(parent.OpenSubKey("Old"));
                using (var moved = parent.OpenSubKey("New"))
                {
                    Assert.Equal(RegistryValueKind.DWord, moved.GetValueKind("Count"));
                    Assert.Equal(7, moved.GetValue("Count"));
                }
            }
            // GetValue accepts a backslash path below the GarleVan key, so New\Child reaches the
            // moved grandchild.
            Assert.Equal("x", RegistryUtils.GetValue("New\\Child", "Name"));
        }
    }
}
