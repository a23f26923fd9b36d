using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElraTro.WebSetup.Services;

namespace ElraTro.Tests.Support
{
    /// <summary>
    /// What a test of the setup changes on this machine, put back when it ends: ELRATRO_DOWNLOAD_FEED
    /// points at the installer stand-in's feed (SetupContext loads the feed at once: never the real
    /// server), a temporary folder of the test's own, and, for a test that writes there,
    /// ProgramData\ElraTro Pro (MachineSetup.DataFolder), where whatever the test adds is removed.
    /// </summary>
    public sealed class SetupSandbox : IDisposable
    {
        public static readonly string FeedFolder = Repo.File("stubs", "Installer", "bin", "feed");

        private readonly string _feedBefore = Environment.GetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED");
        private readonly bool _dataFolderExisted = Directory.Exists(MachineSetup.DataFolder);
        /// <summary>What ProgramData held before the test; null when the test leaves ProgramData alone.</summary>
        private readonly HashSet<string> _dataBefore;

        public string Temp { get; }

        public SetupSandbox(string name, bool programData = false)
        {
            _dataBefore = programData ? Entries() : null;
            Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elratro-" + name + "-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", FeedFolder);
        }

        private static HashSet<string> Entries() => new HashSet<string>(Directory.Exists(MachineSetup.DataFolder)
            ? Directory.GetFileSystemEntries(MachineSetup.DataFolder, "*", SearchOption.AllDirectories) : new string[0]);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ELRATRO_DOWNLOAD_FEED", _feedBefore);
            try { Directory.Delete(Temp, true); } catch (IOException) { }
            if (_dataBefore == null) return;
            // The deepest first, so a folder the test made is empty when its turn comes.
            foreach (var entry in Entries().Where(e => !_dataBefore.Contains(e)).OrderByDescending(e => e.Length))
                if (File.Exists(entry)) File.Delete(entry); else if (!Directory.EnumerateFileSystemEntries(entry).Any()) Directory.Delete(entry);
            if (!_dataFolderExisted && Directory.Exists(MachineSetup.DataFolder) && !Directory.EnumerateFileSystemEntries(MachineSetup.DataFolder).Any())
                Directory.Delete(MachineSetup.DataFolder);
        }
    }
}
