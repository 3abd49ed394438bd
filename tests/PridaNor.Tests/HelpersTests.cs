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

            Compression.ZipFiles(new[] { Folder + "listed.txt", Folder + "missing.txt" }, Folder + "logs", "*.log", Folder + "out.zip");

            using (var archive = ZipFile.OpenRead(Folder + "out.zip"))
            {
                Assert.Equal(new[] { "a.log", "listed.txt" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));
                using (var reader = new StreamReader(archive.GetEntry("listed.txt").Open()))
                    Assert.Equal("listed", reader.ReadToEnd());
            }
            Assert.Contains("missing.txt", File.ReadAllText(Folder + "PridaNor.log"));

            Assert.Equal("héllo", Compression.Unzip(Compression.Zip("héllo")));
        }

        [Fact]
        public void HttpCompression_GzipRoundTrip_AndDeflate()
        {
            Assert.Equal("callpop", Http.Compression.UnCompress(Http.Compression.CallpopCompress("callpop")));

            byte[] deflated = Http.Compression.Compress(new MemoryStream(Encoding.UTF8.GetBytes("deflated text")));
            using (var inflate = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
            using (var reader = new StreamReader(inflate))
                Assert.Equal("deflated text", reader.ReadToEnd());
        }

        [Fact]
        public void RemoveFiles_DeletesNamedFiles_LogsMissing()
        {
            File.WriteAllText(Folder + "old.txt", "x");

            CleanFiles.RemoveFiles(new[] { "old.txt", "gone.txt" });

            Assert.False(File.Exists(Folder + "old.txt"));
            Assert.Contains("Could not find file: " + Folder + "gone.txt", File.ReadAllText(Folder + "PridaNor.log"));
        }

        [Fact]
        public void CleanOldFiles_DeletesTempFolderHoldingGarleVanFiles()
        {
            // CleanOldFiles deletes whole folders under the temp folder: run it only inside the
            // folder that the test command gives as TMPDIR.
            string tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
            Assert.False(string.IsNullOrEmpty(tmpDir));
            Assert.Equal(Path.GetFullPath(tmpDir).TrimEnd('/'), Path.GetFullPath(Path.GetTempPath()).TrimEnd('/'));
            Assert.StartsWith(Path.GetFullPath(tmpDir), Folder);

            string upgrade = Folder + "upgrade/";
            Directory.CreateDirectory(upgrade);
            for (int i = 0; i < 11; i++)
                File.WriteAllText(upgrade + "GarleVan" + i + ".txt", "x");

            CleanHouse.CleanOldFiles();

            Assert.False(Directory.Exists(upgrade));
            Assert.True(Directory.Exists(Folder));
        }

        [Fact]
        public void HoursOfOperation_OneLineEachAdded_NullAddsNone()
        {
            var hours = new HoursOfOperation();
            HoursOfOperation.Add(new HoursOfOperation.StoreTimes());
            HoursOfOperation.Add(null);
            HoursOfOperation.Add(new HoursOfOperation.StoreTimes());

            var lines = hours.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.Contains(" to ", lines[0]);
        }

        [Fact]
        public void TestHddSpeed_LeavesNoTempFile()
        {
            int before = Directory.GetFiles(Path.GetTempPath()).Length;

            Assert.True(ComputerStats.TestHddSpeed() >= 0);

            Assert.Equal(before, Directory.GetFiles(Path.GetTempPath()).Length);
        }
    }
}
