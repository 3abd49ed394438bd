using System;
using System.IO;

namespace PridaNor.ConfigFileManagement
{
    public static class Test
    {
        /// <summary>
        /// Creates the file empty when it is missing, with the sharing flags ValidateConfig uses.
        /// </summary>
        public static void CheckFile(string FilePath, string Logname = "PridaNor.log")
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    Log.WriteLine("Creating missing file: " + FilePath, false, 5, Logname);
                    File.Open(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete).Close();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error CheckFile: " + FilePath + ", " + ex.Message, false, 5, Logname);
            }
        }
    }
}
