/*
 * Holds two separate tools. ZipFiles builds a .zip in memory from an explicit file list plus the
 * files of one folder, then writes it to disk in one step. Zip and Unzip round-trip a string as
 * UTF-8 inside a gzip stream, and both use the buffered CopyTo loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PridaNor.Helpers
{
    class Compression
    {
        public static void ZipFiles(string[] files, string filepath = null, string filetype = "*.*", string SaveAsName = "GarleVanLogs.zip", string Logname = "PridaNor.log")
        {
            using (var memoryStream = new MemoryStream())
            {
                // leaveOpen is true so memoryStream is still usable after the archive is disposed.
                // The dispose writes the zip central directory, so ToArray must come after this
                // block ends.
                using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    List<string> fileitems = new List<string>();
                    if (files != null)
                    {
                        fileitems.AddRange(files);
                    }
                    if (filepath != null)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(filepath);
                        // Only the top level of filepath is listed. The filetype pattern is not
                        // applied to subfolders.
                        foreach (var file in dirInfo.GetFiles(filetype))
                        {
                            fileitems.Add(file.FullName);
                        }
                    }

                    foreach (string file in fileitems)
                    {
                        try
                        {
                            // Sharing ReadWrite and Delete lets the code read files that another
                            // writer, such as an open log, still holds.
                            using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            {
                                // Entries are named by file name only. Two files with the same
                                // name from different folders become two entries with the same
                                // name.
                                var entry = archive.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal);
                                using (var entryStream = entry.Open())
                                    fileStream.CopyTo(entryStream);
                            }
                        }
                        catch (Exception e)
                        {
                            // A file that cannot be opened is logged and left out. The archive is
                            // still written with the remaining files.
                            Log.WriteLine("Attempt to add file: " + file + " failed. Error: " + e.Message, true, 1, Logname);
                            continue;
                        }
                    }
                }

                var data = memoryStream.ToArray();
                // A relative SaveAsName is resolved against the current working directory, and an
                // existing file is overwritten.
                File.WriteAllBytes(SaveAsName, data);
            }
        }
        public static byte[] Zip(string text)
        {
            using (MemoryStream msi = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            using (MemoryStream mso = new MemoryStream())
            {
#pragma warning disable IDE0067 // Dispose objects before losing scope
                // The gzip stream must be disposed before mso.ToArray so that its final block and
                // footer are flushed into mso.
                using (GZipStream gs = new GZipStream(mso, CompressionMode.Compress))
#pragma warning restore IDE0067 // Dispose objects before losing scope
                {
                    CopyTo(msi, gs);
                }

                return mso.ToArray();
            }
        }
        public static string Unzip(byte[] bytes)
        {
            using (MemoryStream msi = new MemoryStream(bytes))
            using (MemoryStream mso = new MemoryStream())
            {
#pragma warning disable IDE0067 // Dispose objects before losing scope
                // Input that is not gzip data makes the read inside CopyTo throw. Nothing here
                // catches that exception.
                using (GZipStream gs = new GZipStream(msi, CompressionMode.Decompress))
#pragma warning restore IDE0067 // Dispose objects before losing scope
                {
                    CopyTo(gs, mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }
        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            // Read can return fewer bytes than the 4096-byte buffer holds. Only the count actually
            // read is written, and the loop ends when Read returns 0 at end of stream.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }
    }
}
