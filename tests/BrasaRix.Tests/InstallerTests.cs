/*
 * Exercises the installer's payload packing, extraction and update handling, and its desktop
 * shortcut upkeep, against throwaway folders. Each test gets its own temporary folder, made when
 * xUnit builds the class instance and deleted recursively on Dispose, so tests never share files.
 * The payload tests pack small source folders into zip archives with PayloadArchive, extract them,
 * and check duplicate content, tampering, escaping entry names and update packages. The shortcut
 * test drives MainDesktopShortcut through a shell that records every saved link.
 */
using System.IO.Compression;
using BrasaRix.Installer;
using BrasaRix.Packaging;
using Xunit;

namespace BrasaRix.Tests;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh, randomly suffixed
    /// folder under the system temp directory.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("brasarix-installer-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void VerifyExtractionUnpacksTheEmbeddedPayloadOnlyIntoANewFolder()
    {
        // The folder does not exist yet; extraction is expected to create it.
        var destination = Path.Combine(folder, "version");
        Program.ExtractToEmptyDirectory(destination);
        Assert.True(File.Exists(Path.Combine(destination, "BrasaRix.exe")));
        Assert.True(File.Exists(Path.Combine(destination, "EvteRiaRoot", "index.html")));
        // A second extraction into the now populated folder must throw IOException instead of
        // overwriting it.
        Assert.Throws<IOException>(() => Program.ExtractToEmptyDirectory(destination));
    }

    [Fact]
    public void PackStoresDuplicatesOnceAndExtractRestoresAndVerifiesThem()
    {
        var source = Directory.CreateDirectory(Path.Combine(folder, "source")).FullName;
        // Two files get the same 4096-character content, so the packer can store it once.
        var library = new string('x', 4096);
        File.WriteAllText(Path.Combine(source, "BrasaRix.exe"), "program");
        File.WriteAllText(Path.Combine(source, "app.dll"), library);
        Directory.CreateDirectory(Path.Combine(source, "lib"));
        File.WriteAllText(Path.Combine(source, "lib", "app.dll"), library);
        var output = Path.Combine(folder, "payload.zip");

        var report = PayloadArchive.Pack(source, output);
        // Three files on disk, but only two stored entries because app.dll and lib/app.dll share
        // content, plus one alias that points the duplicate at the stored copy.
        Assert.Equal((3, 2, 1), (report.Files, report.StoredFiles, report.Aliases));

        using var archive = ZipFile.OpenRead(output);
        var destination = Path.Combine(folder, "installed");
        // The last argument names a file the payload must contain; the later call with missing.exe
        // shows that an absent one is refused with InvalidDataException.
        PayloadArchive.Extract(archive, destination, "BrasaRix.exe");
        // The aliased copy under lib is restored with its full content.
        Assert.Equal(library, File.ReadAllText(Path.Combine(destination, "lib", "app.dll")));
        PayloadArchive.VerifyDirectory(archive, destination);

        // Changing one installed file makes verification against the archive fail.
        File.WriteAllText(Path.Combine(destination, "lib", "app.dll"), "changed");
        Assert.Throws<InvalidDataException>(() => PayloadArchive.VerifyDirectory(archive, destination));
        Assert.Throws<InvalidDataException>(() => PayloadArchive.Extract(archive, Path.Combine(folder, "other"), "missing.exe"));
    }

    [Fact]
    public void ExtractRefusesAnEntryThatEscapesTheDestination()
    {
        var output = Path.Combine(folder, "unsafe.zip");
        using (var archive = ZipFile.Open(output, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("../escape.txt").Open()))
            writer.Write("outside");
        using var read = ZipFile.OpenRead(output);
        var destination = Path.Combine(folder, "installed");
        // Extraction must refuse before writing anything: the destination is never created, and no
        // escape.txt appears in the test folder that "../" would reach.
        Assert.Throws<InvalidDataException>(() => PayloadArchive.Extract(read, destination));
        Assert.False(Directory.Exists(destination));
        Assert.False(File.Exists(Path.Combine(folder, "escape.txt")));
    }

    [Fact]
    public void UpdateCarriesOnlyChangedFilesAndRebuildsTheTargetFromTheBaseline()
    {
        // Builds a release folder and packs it; between the two calls only the BrasaRix.exe text
        // differs, while shared.dll is 2048 's' characters in both.
        string PackRelease(string name, string program)
        {
            var source = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
            File.WriteAllText(Path.Combine(source, "BrasaRix.exe"), program);
            File.WriteAllText(Path.Combine(source, "shared.dll"), new string('s', 2048));
            var zip = Path.Combine(folder, name + ".zip");
            PayloadArchive.Pack(source, zip);
            return zip;
        }
        var baseZip = PackRelease("base", "program 1");
        var targetZip = PackRelease("target", "program 2");
        var updateZip = Path.Combine(folder, "update.zip");

        var report = PayloadArchive.PackUpdate(baseZip, targetZip, updateZip);
        // The update lists both target files but stores only the changed BrasaRix.exe; shared.dll
        // has to come from the baseline.
        Assert.Equal((2, 1), (report.Files, report.StoredFiles));

        using (var baseArchive = ZipFile.OpenRead(baseZip))
            PayloadArchive.Extract(baseArchive, Path.Combine(folder, "versions", report.BaseSha256[..16]));
        using var update = ZipFile.OpenRead(updateZip);
        Assert.NotNull(PayloadArchive.ReadUpdate(update));
        var destination = Path.Combine(folder, "versions", report.TargetSha256[..16]);
        PayloadArchive.ExtractUpdate(update, Path.Combine(folder, "versions", report.BaseSha256[..16]), destination, "BrasaRix.exe");
        Assert.Equal("program 2", File.ReadAllText(Path.Combine(destination, "BrasaRix.exe")));
        // shared.dll came from the extracted baseline, so its length is the 2048 bytes written to
        // the base source.
        Assert.Equal(2048, new FileInfo(Path.Combine(destination, "shared.dll")).Length);

        // The test expects IOException when the base folder given is the base release's source
        // folder instead of its extracted version folder.
        Assert.Throws<IOException>(() => PayloadArchive.ExtractUpdate(update, Path.Combine(folder, "base"), Path.Combine(folder, "wrong"), "BrasaRix.exe"));
        Assert.Throws<InvalidDataException>(() => PayloadArchive.PackUpdate(baseZip, baseZip, Path.Combine(folder, "same.zip")));
    }

    /// <summary>
    /// Collects every link whose Save is called, in call order, so the test can compare the saved
    /// paths.
    /// </summary>
    public sealed class RecordingShell
    {
        public List<RecordingLink> Saved { get; } = [];
        public RecordingLink CreateShortcut(string path) => new(path, Saved);
    }

    public sealed class RecordingLink(string path, List<RecordingLink> saved)
    {
        public string Path { get; } = path;
        public string TargetPath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string Description { get; set; } = "";
        public string IconLocation { get; set; } = "";
        /// <summary>
        /// Properties set before Save are what the assertions read from the shared list.
        /// </summary>
        public void Save() => saved.Add(this);
    }

    [Fact]
    public void DesktopShortcutsAreRefreshedAndTheRequestedFolderIsRemembered()
    {
        var installation = Directory.CreateDirectory(Path.Combine(folder, "installation")).FullName;
        var desktop = Directory.CreateDirectory(Path.Combine(folder, "desktop")).FullName;
        var requested = Directory.CreateDirectory(Path.Combine(folder, "shortcuts")).FullName;
        // An existing desktop shortcut is what makes UpdateAdditional save the desktop link; once
        // it is deleted, the desktop is no longer refreshed.
        File.WriteAllText(Path.Combine(desktop, "BrasaRix.lnk"), "");
        var shell = new RecordingShell();

        // The desktop link is saved first, then the one in the requested folder.
        MainDesktopShortcut.UpdateAdditional(shell, installation, requested, "new/BrasaRix.exe", "new", desktop);
        Assert.Equal([Path.Combine(desktop, "BrasaRix.lnk"), Path.Combine(requested, "BrasaRix.lnk")], shell.Saved.Select(link => link.Path));
        // Every saved link targets the new executable, works in its folder and takes icon index 0
        // of that executable.
        Assert.All(shell.Saved, link => Assert.Equal(("new/BrasaRix.exe", "new", "new/BrasaRix.exe,0"), (link.TargetPath, link.WorkingDirectory, link.IconLocation)));

        // A later update with no request refreshes the remembered folder; a vanished folder is skipped.
        shell.Saved.Clear();
        File.Delete(Path.Combine(desktop, "BrasaRix.lnk"));
        MainDesktopShortcut.UpdateAdditional(shell, installation, null, "next/BrasaRix.exe", "next", desktop);
        Assert.Equal([Path.Combine(requested, "BrasaRix.lnk")], shell.Saved.Select(link => link.Path));
        Directory.Delete(requested, true);
        shell.Saved.Clear();
        // With the remembered folder deleted nothing is saved, yet desktop-shortcut.json stays in
        // the installation folder.
        MainDesktopShortcut.UpdateAdditional(shell, installation, null, "next/BrasaRix.exe", "next", desktop);
        Assert.Empty(shell.Saved);
        Assert.True(File.Exists(Path.Combine(installation, "desktop-shortcut.json")));
    }
}
