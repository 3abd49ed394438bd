using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PridaNor.Tests
{
    /// <summary>
    /// Gives each test a working folder of its own, set as the current directory and as
    /// BasicInfo.RDPath, and an empty product key in the registry.
    /// </summary>
    public abstract class Fixture : IDisposable
    {
        /// <summary>The install folder that BasicInfo.RDPath starts at, as GetConfig sets it.</summary>
        protected static readonly string InstallPath = BasicInfo.RDPath;
        protected readonly string Folder;
        private readonly string OldDirectory = Environment.CurrentDirectory;

        protected Fixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            BasicInfo.RDPath = Folder;
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\GarleVan", false);
            ConfigFileManagement.ConfigurationINI.INIConfig = null;
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = OldDirectory;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
