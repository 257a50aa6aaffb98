/*
 * Updates BrasaRix.lnk shortcuts: the desktop one only if it already exists, plus one in an extra
 * folder that is either passed in or remembered in desktop-shortcut.json under the installation
 * root. Configure sets each shortcut's properties and saves it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace BrasaRix.Installer;

internal static class MainDesktopShortcut
{
    internal static void UpdateAdditional(dynamic shell, string installationRoot, string? requestedFolder, string executable, string destination, string? desktopFolder = null)
    {
        var defaultShortcut = Path.Combine(desktopFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BrasaRix.lnk");
        if (File.Exists(defaultShortcut))
        {
            Configure(shell.CreateShortcut(defaultShortcut), executable, destination);
        }

        var registrationPath = Path.Combine(installationRoot, "desktop-shortcut.json");
        // A passed folder wins and is made absolute; otherwise the saved folder is reused, and
        // with neither the method stops.
        var targetFolder = requestedFolder is null
            ? File.Exists(registrationPath) ? JsonSerializer.Deserialize<string>(File.ReadAllText(registrationPath)) : null
            : Path.GetFullPath(requestedFolder);
        if (targetFolder is null)
        {
            return;
        }

        if (!Directory.Exists(targetFolder))
        {
            Trace.TraceWarning("The registered shortcut folder is unavailable: {0}", targetFolder);
            return;
        }

        Configure(shell.CreateShortcut(Path.Combine(targetFolder, "BrasaRix.lnk")), executable, destination);
        // Only a newly passed folder is recorded; a missing folder returned earlier, leaving the
        // record unchanged.
        if (requestedFolder is not null)
        {
            File.WriteAllText(registrationPath, JsonSerializer.Serialize(targetFolder));
        }
    }

    internal static void Configure(dynamic link, string executable, string destination)
    {
        link.TargetPath = executable;
        link.Arguments = "";
        link.WorkingDirectory = destination;
        link.Description = "BrasaRix";
        // ",0" selects the executable's first icon.
        link.IconLocation = executable + ",0";
        link.Save();
    }
}
