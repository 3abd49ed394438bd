using System;
using System.IO;

namespace PridaNor
{
    public static class Log
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Appends one line to BasicInfo.RDPath + Logname. Never throws, since it is called from
        /// catch blocks.
        /// </summary>
        public static void WriteLine(string Message, bool Verbose = false, int Level = 1, string Logname = "PridaNor.log")
        {
            WriteAndTestPost(Message, Verbose, Logname, Level);
        }

        /// <summary>
        /// Writes the line as WriteLine does and returns whether it reached the log file.
        /// </summary>
        public static bool WriteAndTestPost(string Message, bool Verbose = false, string Logname = "PridaNor.log", int Level = 1)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Level + "] " + Message;
            try
            {
                if (Verbose)
                    Console.WriteLine(line);
                lock (LogLock)
                {
                    File.AppendAllText(BasicInfo.RDPath + Logname, line + Environment.NewLine);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
