/*
 * Windows-only file-system helpers. One widens a directory's ACL, one asks WMI which network share
 * lies behind a drive letter, and one maps a drive to a UNC path through the mpr.dll
 * WNetAddConnection2 call. The three methods share no state.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PridaNor.Helpers
{
    public class FileAccessTools
    {
        /// <summary>
        /// The field order matches the Win32 NETRESOURCE layout, because the struct is passed by
        /// reference to native code.
        /// </summary>
        private struct NETRESOURCE
        {
            public int dwScope;

            public int dwType;

            public int dwDisplayType;

            public int dwUsage;

            public string lpLocalName;

            public string lpRemoteName;

            public string lpComment;

            public string lpProvider;
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);
        /// <summary>
        /// Adds an Allow FullControl rule for Everyone (WorldSid), inherited by files and
        /// subfolders. NoPropagateInherit limits that inheritance to immediate children. Every
        /// exception is swallowed, so the result is true even when nothing changed.
        /// </summary>
        public static bool GrantAccess(string fullPath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(fullPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch
            {
            }

            return true;
        }
        public static string GetNetworkShareForDrive(string driveLetter)
        {
            // Adds the colon that Win32_LogicalDisk DeviceID values carry, so "Z" becomes "Z:".
            if (!driveLetter.EndsWith(":"))
            {
                driveLetter += ":";
            }
            // Backslashes and quotes are escaped because the value is placed inside a quoted WQL
            // string literal.
            string escapedDrive = driveLetter.Replace("\\", "\\\\").Replace("'", "\\'");
            using (var searcher = new ManagementObjectSearcher("SELECT ProviderName FROM Win32_LogicalDisk WHERE DeviceID = '" + escapedDrive + "'"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // The first matching disk decides the result. ProviderName holds the remote
                    // path for a mapped network drive and may be null for a local disk.
                    return obj["ProviderName"]?.ToString();
                }
            }

            return null;
        }
        public static void MapNetworkDrive(string driveLetter, string networkPath, string username, string password)
        {
            NETRESOURCE nr = new NETRESOURCE
            {
                dwType = 1,
                lpLocalName = driveLetter,
                lpRemoteName = networkPath
            };
            int result = WNetAddConnection2(ref nr, password, username, 0);
            if (result != 0)
            {
                // A nonzero result is a Win32 error code, and only that number is put into the
                // message.
                throw new Exception(string.Format("Error mapping drive: {0}", result));
            }
        }
    }
}
