/*
 * Deletes each named file from the folder in BasicInfo.RDPath and logs whether it was removed,
 * missing or failed. An error on one file is logged and the loop moves on, so one bad name never
 * stops the rest.
 */
using System;
using System.IO;

namespace PridaNor.Helpers
{
    public static class CleanFiles
    {
        public static void RemoveFiles(string[] files, string Logname = "PridaNor.log")
        {
            foreach (string item in files)
            {
                try
                {
                    // The path is built by plain string concatenation, so RDPath must end with a
                    // separator, or each name must start with one, for the file to be found.
                    if (File.Exists(PridaNor.BasicInfo.RDPath + item))
                    {
                        Log.WriteLine("Removing file: " + item, false, 5, Logname);
                        File.Delete(PridaNor.BasicInfo.RDPath + item);
                    }
                    else
                    {
                        Log.WriteLine("Could not find file: " + PridaNor.BasicInfo.RDPath + item, false, 5, Logname);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Error Deleting file: " + PridaNor.BasicInfo.RDPath + item + ", Error: " + ex.Message, false, 5, Logname);
                }
            }
        }
    }
}
