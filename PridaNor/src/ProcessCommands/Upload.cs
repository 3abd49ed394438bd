/*
 * Fetches a named file from the remote files endpoint into BasicInfo.RDPath, replacing any current
 * copy and keeping it as .bak. GetFile logs and ignores empty names and names that IsInsideFolder
 * resolves outside RDPath. It then deletes the old backup, renames the existing file, and
 * downloads to the original name.
 */
using System;
using System.IO;
using System.Net;

namespace PridaNor.ProcessCommands
{
    public static class Upload
    {
        public static void GetFile(string extra, string Logname = "PridaNor.log")
        {
            if (string.IsNullOrEmpty(extra))
            {
                Log.WriteLine("File Download was requested, but filename not supplied", false, 5, Logname);
                return;
            }

            string RDPath = BasicInfo.RDPath;
            if (!IsInsideFolder(RDPath, extra))
            {
                Log.WriteLine("File Download was requested, but filename is not valid: " + extra, false, 5, Logname);
                return;
            }

            // The previous backup is removed first so that the Move below never targets an
            // existing .bak.
            if (File.Exists(RDPath + extra + ".bak"))
            {
                File.Delete(RDPath + extra + ".bak");
            }

            if (File.Exists(RDPath + extra))
            {
                File.Move(RDPath + extra, RDPath + extra + ".bak");
            }

            using (WebClient client = new WebClient())
            {
                Log.WriteLine("Time:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false, 5, Logname);
                Log.WriteLine("Downloading https://www.garlevan.com/files/" + extra, false, 5, Logname);

                // A failed download throws to the caller, and the replaced file is then left only
                // as .bak.
                client.DownloadFile("https://www.garlevan.com/files/" + extra, RDPath + extra);
            }
        }

        private static bool IsInsideFolder(string folder, string name)
        {
            try
            {
                // The root is made absolute and ends in a separator, so a sibling folder sharing a
                // prefix, such as C:\RD2 against C:\RD, fails the match.
                string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }

                // The name is joined to folder as GetFile joins it. For example, C:\RD\ with
                // ..\x.txt resolves to C:\x.txt and returns false. A name equal to the folder
                // fails the length test, and invalid path characters make GetFullPath throw, which
                // also returns false.
                string target = Path.GetFullPath((folder ?? "") + name);
                return target.Length > root.Length && target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
