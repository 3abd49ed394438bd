/*
 * Exercises helper classes against real files in the per-test folder: zip archives, gzip and
 * deflate streams, deleting named files, the temp-folder sweep, HoursOfOperation text and the disk
 * speed probe. Several helpers report problems only by writing PridaNor.log in that folder, so
 * those tests read the log instead of expecting exceptions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PridaNor.Helpers;
using Xunit;

namespace PridaNor.Tests
{
    public class HelpersTests : Fixture
    {
        [Fact]
        public void ZipFiles_TakesListedFilesAndFolderPattern_ZipUnzipRoundTrip()
        {
            Directory.CreateDirectory(Folder + "logs");
            File.WriteAllText(Folder + "listed.txt", "listed");
            File.WriteAllText(Folder + "logs/a.log", "a");
            File.WriteAllText(Folder + "logs/b.txt", "b");

            // missing.txt does not exist; ZipFiles must log it and still build the archive from
            // the rest. From the logs folder only *.log matches, so b.txt stays out.
            Compression.ZipFiles(new[] { Folder + "listed.txt", Folder + "missing.txt" }, Folder + "logs", "*.log", Folder + "out.zip");

            using (var archive = ZipFile.OpenRead(Folder + "out.zip"))
            {
                // Entry names are sorted so the check does not depend on the order in which
                // ZipFiles adds them.
                Assert.Equal(new[] { "a.log", "listed.txt" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));
                using (var reader = new StreamReader(archive.GetEntry("listed.txt").Open()))
                    Assert.Equal("listed", reader.ReadToEnd());
            }
            Assert.Contains("missing.txt", File.ReadAllText(Folder + "PridaNor.log"));

            // The non-ASCII é checks that the text keeps its encoding through Zip and Unzip.
            Assert.Equal("héllo", Compression.Unzip(Compression.Zip("héllo")));
        }

        [Fact]
        public void HttpCompression_GzipRoundTrip_AndDeflate()
        {
            Assert.Equal("callpop", Http.Compression.UnCompress(Http.Compression.CallpopCompress("callpop")));

            // The output is read back with a plain DeflateStream, so Compress must produce raw
            // deflate data, not gzip.
            byte[] deflated = Http.Compression.Compress(new MemoryStream(Encoding.UTF8.GetBytes("deflated text")));
            using (var inflate = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
            using (var reader = new StreamReader(inflate))
                Assert.Equal("deflated text", reader.ReadToEnd());
        }

        [Fact]
        public void RemoveFiles_DeletesNamedFiles_LogsMissing()
        {
            File.WriteAllText(Folder + "old.txt", "x");

            // The bare names resolve to Folder, which Fixture makes both the current directory and
            // RDPath, as the logged full path of gone.txt shows.
            CleanFiles.RemoveFiles(new[] { "old.txt", "gone.txt" });

            Assert.False(File.Exists(Folder + "old.txt"));
            Assert.Contains("Could not find file: " + Folder + "gone.txt", File.ReadAllText(Folder + "PridaNor.log"));
        }

        [Fact]
        public void CleanOldFiles_DeletesFolderOfManyGarleVanFiles_AndOldFilesOnly()
        {
            // CleanOldFiles deletes whole folders under the temp folder: run it only inside the
            // folder that the test command gives as TMPDIR.
            string tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
            // These three checks stop the test before any deletion unless TMPDIR is set, equals
            // the folder GetTempPath returns, and contains this test's folder.
            Assert.False(string.IsNullOrEmpty(tmpDir));
            Assert.Equal(Path.GetFullPath(tmpDir).TrimEnd('/'), Path.GetFullPath(Path.GetTempPath()).TrimEnd('/'));
            Assert.StartsWith(Path.GetFullPath(tmpDir), Folder);

            string upgrade = Folder + "upgrade/";
            Directory.CreateDirectory(upgrade);
            // Eleven files named GarleVan… make the upgrade folder one that CleanOldFiles must
            // delete whole. A single such file placed directly in the temp folder must survive.
            for (int i = 0; i < 11; i++)
                File.WriteAllText(upgrade + "GarleVan" + i + ".txt", "x");
            string inTemp = Path.GetTempPath() + "GarleVanSetup.txt";
            File.WriteAllText(inTemp, "x");
            // Old files of each kind go, fresh ones stay.
            var kept = new[] { "Rnew.zip", "Rnew.gz", "PostErrorNew.txt", "PostJSONDataNew.txt" };
            var old = new[] { "Rold.zip", "Rold.gz", "PostErrorOld.txt", "PostJSONDataOld.txt" };
            foreach (var name in kept.Concat(old))
                File.WriteAllText(Folder + name, "x");
            foreach (var name in old)
                File.SetLastAccessTime(Folder + name, DateTime.Now.AddDays(-10));

            try
            {
                CleanHouse.CleanOldFiles();

                Assert.False(Directory.Exists(upgrade));
                Assert.True(File.Exists(inTemp));
                Assert.True(Directory.Exists(Folder));
                Assert.All(kept, name => Assert.True(File.Exists(Folder + name), name));
                Assert.All(old, name => Assert.False(File.Exists(Folder + name), name));
            }
            finally
            {
                // inTemp sits outside Folder, so Fixture's cleanup would not remove it.
                File.Delete(inTemp);
            }
        }

        /// <summary>
        /// Sets the StoreTimes fields from a constructor, so the test can build entries inline.
        /// </summary>
        private class Opening : HoursOfOperation.StoreTimes
        {
            public Opening(DayOfWeek OpenDay, string Open, string Close)
            {
                Day = OpenDay;
                OpenTime = Open;
                CloseTime = Close;
            }
        }

        [Fact]
        public void HoursOfOperation_OneLineEachAdded_NullAddsNone()
        {
            // Add is static, so an entry added before the instance exists still shows in that
            // instance's ToString. The null entry must add no line.
            HoursOfOperation.Add(new Opening(DayOfWeek.Monday, "08:00", "17:00"));
            var hours = new HoursOfOperation();
            HoursOfOperation.Add(null);
            HoursOfOperation.Add(new Opening(DayOfWeek.Saturday, "09:00", "12:00"));

            // RemoveEmptyEntries drops the empty piece after the last newline.
            var lines = hours.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "Monday : 08:00 to 17:00", "Saturday : 09:00 to 12:00" }, lines);
        }

        [Fact]
        public void TestHddSpeed_LeavesNoTempFile()
        {
            int before = Directory.GetFiles(Path.GetTempPath()).Length;

            Assert.True(ComputerStats.TestHddSpeed() >= 0);

            // The file count in the temp folder must be the same before and after, so nothing
            // TestHddSpeed writes there may remain.
            Assert.Equal(before, Directory.GetFiles(Path.GetTempPath()).Length);
        }
    }
}
