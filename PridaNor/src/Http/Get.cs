/*
 * Downloads a named file from the remote files endpoint into the BasicInfo.RDPath folder and keeps
 * the previous copy as a .bak file. File checks the name with IsInsideFolder, deletes any old
 * .bak, renames the current file to .bak, then downloads to the original path. Empty or
 * out-of-folder names are logged and nothing else happens.
 */
using PridaNor;
using System;
using System.IO;
using System.Net;

namespace PridaNor.Http
{
    public static class Get
    {
        public static void File(string url, string Logname = "PridaNor.log")
        {
            if (string.IsNullOrEmpty(url))
            {
                Log.WriteLine("File Download was requested, but filename not supplied", true, 5, Logname);
                return;
            }

            if (!IsInsideFolder(BasicInfo.RDPath, url))
            {
                Log.WriteLine("File Download was requested, but filename is not valid: " + url, true, 5, Logname);
                return;
            }

            // Only one backup is kept. The older .bak is deleted first so the Move below doesn't
            // fail on an existing target.
            if (System.IO.File.Exists(BasicInfo.RDPath + url + ".bak"))
            {
                System.IO.File.Delete(BasicInfo.RDPath + url + ".bak");
            }

            if (System.IO.File.Exists(BasicInfo.RDPath + url))
            {
                System.IO.File.Move(BasicInfo.RDPath + url, BasicInfo.RDPath + url + ".bak");
            }

            using (WebClient client = new WebClient())
            {
                Log.WriteLine("Time:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false, 5, Logname);
                Log.WriteLine("Downloading https://www.garlevan.com/files/" + url, false, 5, Logname);

                // A failed download throws to the caller, and the previous file is then left only
                // under its .bak name.
                client.DownloadFile("https://www.garlevan.com/files/" + url, BasicInfo.RDPath + url);
            }
        }

        private static bool IsInsideFolder(string folder, string name)
        {
            try
            {
                // The folder is made absolute and given a trailing separator, so that a sibling
                // such as C:\RD2 cannot pass a prefix match against C:\RD.
                string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    root += Path.DirectorySeparatorChar;
                }

                // The name is appended to folder directly, as File builds its paths. For example,
                // folder C:\RD\ with name ..\x.txt resolves to C:\x.txt and fails StartsWith. The
                // length test rejects a name that resolves to the folder itself, and any
                // GetFullPath exception, such as one for invalid characters, counts as outside.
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
