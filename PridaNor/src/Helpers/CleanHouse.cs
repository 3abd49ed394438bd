/*
 * Clears out old leftovers in five separate passes: directories under the system temp folder that
 * hold GarleVan* files, then R*.zip, R*.gz, PostError* and PostJSONData* files found anywhere
 * under RDPath. Each pass has its own outer try, so a failure while listing one pass only skips
 * that pass and the later passes still run. Failures on single deletions go to the log. Failures
 * while listing go to the console.
 */
using System;
using System.IO;

namespace PridaNor.Helpers
{
    public static class CleanHouse
    {
        public static void CleanOldFiles(string Logname = "PridaNor.log")
        {
            // GetTempPath returns the path with a trailing separator, which is why the comparison
            // below trims both sides.
            var baseDir = Path.GetTempPath();
            try
            {
                // The search is recursive, and the list is taken once, before any deletion. It is
                // not refreshed as parent directories are removed inside the loop.
                string[] files = Directory.GetFiles(baseDir, "GarleVan*.*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    // The whole parent directory of a matching file is the unit that gets deleted,
                    // not the file itself.
                    DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(file));
                    // A match lying directly in the temp root is skipped, so the recursive delete
                    // below can never remove the temp folder itself.
                    if (dir.FullName.TrimEnd(Path.DirectorySeparatorChar) == baseDir.TrimEnd(Path.DirectorySeparatorChar))
                        continue;
                    // A directory goes if it was last accessed more than 3 days ago, or whenever
                    // the scan found more than 10 matches in total, whatever their age. For
                    // example, with 11 matches every parent directory is deleted, even one touched
                    // a minute ago.
                    if (DateTime.Now.Subtract(dir.LastAccessTime).TotalDays > 3 || files.Length > 10)
                    {
                        try
                        {
                            Log.WriteLine("Deleting: " + dir.FullName, false, 5, Logname);
                            dir.Delete(true);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("CleanOldFiles - Deleting old temp directories. Error: " + ex.Message, false, 1, "PridaNor.log");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when listing fails, for example because a subfolder cannot be read.
                // Nothing in this pass is deleted after that point.
                Console.WriteLine("Failed deleting old upgrade files. Error: " + ex.Message);
            }
            try
            {
                // "R*.zip" matches any .zip whose name begins with R, at any depth under RDPath.
                string[] files = Directory.GetFiles(PridaNor.BasicInfo.RDPath, "R*.zip", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    // The age is measured from the last access time, not the write time, so
                    // reading a file resets its 5-day clock.
                    if (DateTime.Now.Subtract(fileInfo.LastAccessTime).TotalDays > 5)
                    {
                        try
                        {
                            Log.WriteLine("Deleting: " + file, false, 5, Logname);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("CleanOldFiles - Deleting old log zip files. Error: " + ex.Message, false, 1, "PridaNor.log");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed deleting some old log files. Error: " + ex.Message);
            }

            try
            {
                // Same rule as the .zip pass: any R*.gz last accessed more than 5 days ago is
                // removed.
                string[] files = Directory.GetFiles(PridaNor.BasicInfo.RDPath, "R*.gz", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    if (DateTime.Now.Subtract(fileInfo.LastAccessTime).TotalDays > 5)
                    {
                        try
                        {
                            Log.WriteLine("Deleting: " + file, false, 5, Logname);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("CleanOldFiles - Deleting old log .gz files. Error: " + ex.Message, false, 1, "PridaNor.log");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed deleting some old log files. Error: " + ex.Message);
            }

            try
            {
                // PostError files are kept for a shorter time than the archives: more than 2 days
                // since last access.
                string[] files = Directory.GetFiles(PridaNor.BasicInfo.RDPath, "PostError*.*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    if (DateTime.Now.Subtract(fileInfo.LastAccessTime).TotalDays > 2)
                    {
                        try
                        {
                            Log.WriteLine("Deleting: " + file, false, 5, Logname);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("CleanOldFiles - Deleting old PostError files. Error: " + ex.Message, false, 1, "PridaNor.log");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed deleting some old log files. Error: " + ex.Message);
            }

            try
            {
                // PostJSONData files use the same 2-day last-access limit as PostError files.
                string[] files = Directory.GetFiles(PridaNor.BasicInfo.RDPath, "PostJSONData*.*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    if (DateTime.Now.Subtract(fileInfo.LastAccessTime).TotalDays > 2)
                    {
                        try
                        {
                            Log.WriteLine("Deleting: " + file, false, 5, Logname);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("CleanOldFiles - Deleting old PostError files. Error: " + ex.Message, false, 1, "PridaNor.log");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed deleting some old log files. Error: " + ex.Message);
            }
        }
    }
}
