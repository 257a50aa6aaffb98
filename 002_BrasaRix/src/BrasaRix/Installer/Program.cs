/*
 * Installs a zip package embedded in the program into a per-user folder and adds a Start menu
 * shortcut to the extracted executable. The window runs Install on a worker thread and then offers
 * a button that launches the path it returns. A command-line mode only extracts the package into a
 * new directory and reports the result through the exit code. Install names the version folder
 * from the package hash and extracts into a staging folder before moving it into place.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace BrasaRix.Installer;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Verification mode needs exactly two arguments; it returns 0 on success, or 1 after
        // writing the error message to standard error.
        if (args.Length == 2 && args[0] == "--verify-extraction")
        {
            try { ExtractToEmptyDirectory(Path.GetFullPath(args[1])); return 0; }
            catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        }
        ApplicationConfiguration.Initialize();
        using var window = new Form { Text = "Install BrasaRix", Width = 560, Height = 255, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
        var message = new Label { Left = 24, Top = 24, Width = 500, Height = 78, Text = "Install BrasaRix for your Windows account.\nNo administrator rights or credit card are required.\nYour projects stay in the folders you choose." };
        var status = new Label { Left = 24, Top = 112, Width = 500, Height = 44 };
        var install = new Button { Left = 350, Top = 164, Width = 170, Text = "Install BrasaRix" };
        install.Click += async (_, _) =>
        {
            // Disabling stops a second click from starting a concurrent install; only a failure
            // enables the button again.
            install.Enabled = false;
            status.Text = "Installing…";
            try
            {
                // Task.Run keeps the window responsive, and the await resumes on the UI thread, so
                // the controls below are updated there.
                var executable = await Task.Run(Install);
                status.Text = "Installation complete. BrasaRix is ready.";
                install.Text = "Installed";
                var open = new Button { Left = 170, Top = 164, Width = 165, Text = "Open BrasaRix" };
                open.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = true });
                window.Controls.Add(open);
            }
            catch (Exception exception) { status.Text = "Installation could not finish: " + exception.Message; install.Enabled = true; }
        };
        window.Controls.AddRange([message, status, install]);
        System.Windows.Forms.Application.Run(window);
        return 0;
    }

    internal static string Install()
    {
        using var payload = OpenPayload();
        // The folder name is the first 16 hex characters of the SHA-256 hash, in lowercase, so an
        // identical package always maps to the same folder and is not extracted again.
        var version = Convert.ToHexString(SHA256.HashData(payload)).AsSpan(0, 16).ToString().ToLowerInvariant();
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BrasaRix");
        var target = Path.Combine(programs, "versions", version);
        var executable = Path.Combine(target, "BrasaRix.exe");
        if (!Directory.Exists(target))
        {
            // A random staging folder keeps a partial extraction out of the version folder until
            // the move completes.
            var staging = Path.Combine(programs, "versions", ".install-" + Guid.NewGuid().ToString("N"));
            ExtractToEmptyDirectory(staging);
            Directory.Move(staging, target);
        }
        // This catches a version folder that already existed but has no executable.
        if (!File.Exists(executable)) throw new IOException("The existing installation is incomplete.");
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BrasaRix.lnk");
        // The shortcut goes in the user's Start menu Programs folder and is saved again on each
        // run.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcut service unavailable."))!;
        dynamic link = shell.CreateShortcut(shortcut);
        link.TargetPath = executable;
        link.WorkingDirectory = target;
        link.Description = "BrasaRix";
        link.IconLocation = executable + ",0";
        link.Save();
        return executable;
    }

    internal static void ExtractToEmptyDirectory(string destination)
    {
        if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("Extraction destination must not already exist.");
        // The trailing separator makes the prefix check exact: with root C:\x\dest\, the path
        // C:\x\dest2\a is rejected.
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var archive = new ZipArchive(OpenPayload(), ZipArchiveMode.Read);
        if (!archive.Entries.Any(entry => entry.FullName == "BrasaRix.exe") || !archive.Entries.Any(entry => entry.FullName == "EvteRiaRoot/index.html")) throw new InvalidDataException("The installation package is incomplete.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            // Backslashes, colons, dot segments and names ending in a space or dot are rejected
            // before any path is resolved.
            if (entry.FullName.Contains('\\') || entry.FullName.Contains(':') || entry.FullName.Split('/').Any(part => part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.'))) throw new InvalidDataException("Invalid package path.");
            var output = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            // The set compares without case, so A.txt and a.txt count as duplicates.
            if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(output)) throw new InvalidDataException("Unsafe or duplicate package entry.");
        }
        // Every entry has been checked before anything is written to disk.
        Directory.CreateDirectory(destination);
        archive.ExtractToDirectory(destination);
    }

    /// <summary>
    /// Each call opens a new stream, which the caller must dispose.
    /// </summary>
    private static Stream OpenPayload() => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrasaRix.Payload.zip") ?? throw new InvalidDataException("No installation package is embedded.");
}
