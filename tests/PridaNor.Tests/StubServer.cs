/*
 * Starts stubs/server.py once for every test class in the Stub server collection and gives them a
 * shared data folder. Files to serve are written under it, and each request received is appended
 * to requests.log as one JSON line. ServerFixture clears that log and creates the GarleVan
 * registry key for each test, while Fixture still gives each test its own working folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PridaNor.Tests
{
    /// <summary>
    /// Runs stubs/server.py, the stand-in of the vendor's web service, over a data folder of its
    /// own for the tests of the "Stub server" collection.
    /// </summary>
    public class StubServer : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "stub-" + Guid.NewGuid().ToString("N")) + "/";
        private readonly Process Server;

        public StubServer()
        {
            Directory.CreateDirectory(Data + "files");
            Directory.CreateDirectory(Data + "trayapp");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders from the test binaries until one holds stubs/server.py.
            while (!File.Exists(Path.Combine(root, "stubs/server.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            Server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs/server.py") + "\" \"" + Data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // The first line the server prints marks it as ready. Null means it exited before
            // printing, so the constructor fails with the setup hint.
            if (Server.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("stubs/server.py did not start; run stubs/setup.sh as root first");
        }

        public void Serve(string Name, string Text)
        {
            File.WriteAllText(Data + Name, Text);
        }

        public List<JObject> Requests()
        {
            string log = Data + "requests.log";
            // A missing log means no requests yet, so an empty list is returned rather than an
            // error.
            return File.Exists(log) ? File.ReadAllLines(log).Select(JObject.Parse).ToList() : new List<JObject>();
        }

        /// <summary>Waits up to ten seconds for a request to that path, for posts not awaited.</summary>
        public JObject WaitFor(string Path)
        {
            // 100 polls 100 ms apart give the ten seconds.
            for (int i = 0; i < 100; i++)
            {
                var found = Requests().FirstOrDefault(r => (string)r["path"] == Path);
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no request to " + Path);
        }

        public void Dispose()
        {
            // Kill and wait first, so the data folder is deleted only after the server process has
            // exited.
            Server.Kill();
            Server.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    /// <summary>
    /// This collection fixture makes xUnit create one StubServer for all classes in the collection
    /// and dispose it after the last of them.
    /// </summary>
    [CollectionDefinition("Stub server")]
    public class StubServerCollection : ICollectionFixture<StubServer>
    {
    }

    [Collection("Stub server")]
    public abstract class ServerFixture : Fixture
    {
        protected readonly StubServer Server;

        protected ServerFixture(StubServer Server)
        {
            this.Server = Server;
            // File.Delete does nothing when the log is absent.
            File.Delete(Server.Data + "requests.log");
            using (Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\GarleVan")) { }
        }

        /// <summary>One enabled office with a token, in the settings file and the registry.</summary>
        protected void WriteOffice(string Token)
        {
            // The file goes into RDPath, which is Folder unless a test has repointed it.
            File.WriteAllText(BasicInfo.RDPath + "Configuration.ini", "[Settings]\nTotalClinics = 1\n[Clinic-1]\nClinicEnabled = true\nReferenceId = 1\nBearerToken = " + Token + "\n");
            Helpers.RegistryUtils.SetValue("Clinic-1", "BearerToken", Token);
        }
    }
}
