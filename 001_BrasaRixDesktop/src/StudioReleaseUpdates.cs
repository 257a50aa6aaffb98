/*
 * Fetches a release manifest once the main window has first rendered, decides which desktop, Codex
 * and Torch/CUDA packages to offer, and shows a non-modal dialog that downloads and installs them.
 * Attach registers window handlers, reads release.json, computes the local Codex content id on a
 * worker thread and hands everything to Select, which applies the filtering rules. Show builds the
 * dialog and installs the offers one at a time through StudioUpdateInstallation.InstallAsync. One
 * cancellation source follows the owner window's Closed event to stop the check, and another
 * follows the dialog's Closed event to stop downloads.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

/// <summary>Checks the release channel for updates without delaying the application.</summary>
internal static class StudioReleaseUpdates {
    private static readonly Uri Downloads = new("https://release-channel.example/downloads/");
    /// <summary>
    /// Redirects and cookies are off, so a manifest is read only from the requested address.
    /// Because the response body is buffered, it is capped at 262,144 bytes.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler {
        AllowAutoRedirect = false,
        UseCookies = false
    }) {Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 256 * 1024};

    /// <summary>
    /// Does nothing unless an installation root is known, the application directory's name is a
    /// 16-character lowercase hex id and the build version has exactly three parts. That directory
    /// name is later passed to Select as the payload id.
    /// </summary>
    internal static void Attach(Window owner, string cudaRuntime) {
        DirectoryInfo location = new(AppContext.BaseDirectory);
        string? installation = StudioCodexRuntime.InstallationRoot;
        if (installation == null
            || !IsHash(location.Name, 16)
            || !TryVersion(StudioBuildVersion.Version, out Version installed))
            return;
        // When BRASARIX_CUDA_ROOT is set, no CUDA id is passed on, so no Torch offer can
        // appear. Otherwise the runtime's file name serves as its content id.
        string? cuda = string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable("BRASARIX_CUDA_ROOT")
        ) ? Path.GetFileName(cudaRuntime) : null;
        CancellationTokenSource cancellation = new();
        // Closing the owner cancels a check still in flight. The handler is removed again in the
        // finally block.
        owner.Closed += OwnerClosed;
        owner.ContentRendered += OwnerRendered;
        void OwnerClosed(object? _, EventArgs __) => cancellation.Cancel();
        async void OwnerRendered(object? _, EventArgs __) {
            // Unsubscribing first means the check runs at most once, even if ContentRendered fires
            // again.
            owner.ContentRendered -= OwnerRendered;
            try {
                using HttpRequestMessage request = new(HttpMethod.Get, new Uri(Downloads, "release.json"));
                request.Headers.CacheControl = new() { NoCache = true };
                using HttpResponseMessage response = await Http.SendAsync(request, cancellation.Token);
                // A non-success status ends the check silently, with no dialog and no log entry.
                if (!response.IsSuccessStatusCode) return;
                await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
                Release? release = await JsonSerializer.DeserializeAsync<Release>(
                    stream,
                    JsonSerializerOptions.Web,
                    cancellation.Token
                );
                // When BRASARIX_CODEX_STANDALONE_PATH is set, null skips the Codex offer. A
                // missing local content id becomes "", which never equals a valid id, so the
                // runtime is offered.
                string? codexContentId = string.IsNullOrWhiteSpace(
                    Environment.GetEnvironmentVariable("BRASARIX_CODEX_STANDALONE_PATH")
                ) ? await Task.Run(() => StudioCodexRuntime.ContentId(
                        StudioCodexRuntime.ActiveDirectory(installed.ToString(3))
                    ) ?? "", cancellation.Token) : null;
                IReadOnlyList<Offer> offers = Select(
                    release, installed, location.Name, codexContentId, cuda
                );
                // The awaits above may finish after the owner closed or was hidden, so both are
                // checked again. Select returns offers only for a non-null release, so release is
                // not null here.
                if (offers.Count > 0 && !cancellation.IsCancellationRequested && owner.IsVisible)
                    Show(owner, release!.Version, offers, installation);
            } catch (Exception exception) when (
                exception is HttpRequestException
                    or OperationCanceledException
                    or JsonException
                    or IOException
                    or UnauthorizedAccessException
            ) {
                // Only network, cancellation, JSON and file-access failures are caught and logged
                // here; any other exception leaves this async void handler uncaught.
                System.Diagnostics.Trace.TraceInformation(
                    "BrasaRix update check unavailable: {0}", exception.Message
                );
            } finally {
                owner.Closed -= OwnerClosed;
                // Removing the Closed handler before disposing keeps a later close from calling
                // Cancel on a disposed source.
                cancellation.Dispose();
            }
        }
    }
    /// <summary>
    /// Has no side effects and returns offers in the order Desktop, Codex, Torch. A release older
    /// than the installed one, or on another channel or platform, yields nothing. An equal version
    /// yields no Desktop offer but can still yield Codex and Torch offers.
    /// </summary>
    internal static IReadOnlyList<Offer> Select(
        Release? release,
        Version installed,
        string payloadId,
        string? codexContentId,
        string? cudaContentId
    ) {
        if (release == null
            || !IsHash(payloadId, 16)
            || release.Channel != "preview"
            || release.Platform != "Windows x64"
            || !TryVersion(release.Version, out Version candidate)
            || candidate < installed) return [];
        List<Offer> offers = new(3);
        string expectedBase = "BrasaRix-" + release.Version;
        // A newer version whose full client package fails validation rejects the whole release, so
        // the Codex and Torch offers are dropped as well.
        if (candidate > installed) {
            if (!Valid(release.Client, expectedBase + "-win-x64.zip")) return [];
            // A delta applies only from exactly the installed version, with a base hash starting
            // with the directory id, and only when it is strictly smaller than the full client.
            // The smallest match wins. For example, from 1.4.2 to 1.5.0 it expects
            // "BrasaRix-1.4.2-to-1.5.0-win-x64-update.zip".
            PartialPackage? partial = release.Updates?
                .Where(item => item != null
                    && item.FromVersion == installed.ToString(3)
                    && IsHash(item.BasePayloadSha256, 64)
                    && item.BasePayloadSha256.StartsWith(payloadId, StringComparison.Ordinal)
                    && Valid(
                        new Package(item.File, item.Bytes, item.Sha256),
                        $"BrasaRix-{item.FromVersion}-to-{release.Version}-win-x64-update.zip"
                    )
                    && item.Bytes < release.Client.Bytes)
                .MinBy(item => item.Bytes);
            // The Desktop offer uses the smallest matching delta when there is one, and otherwise
            // the full client.
            offers.Add(new(
                Component.Desktop,
                partial == null
                    ? release.Client
                    : new Package(partial.File, partial.Bytes, partial.Sha256)
            ));
        }
        // On the same version, the release's Codex is compared with the local runtime. On a newer
        // version it is compared with the Codex bundled in that release, because the desktop
        // update brings that one along. It is offered only when the ids differ.
        if (codexContentId != null
            && release.Codex is { } codex
            && IsHash(codex.ContentId, 64)
            && (candidate == installed || IsHash(release.BundledCodexContentId, 64))
            && codex.ContentId != (
                candidate == installed ? codexContentId : release.BundledCodexContentId
            )
            && Valid(codex.Package, "BrasaRix-Codex-" + codex.ContentId + "-win-x64.zip")
        ) offers.Add(new(Component.Codex, codex.Package, codex.ContentId));
        // When cudaContentId is null because BRASARIX_CUDA_ROOT is set, IsHash fails and Torch is
        // never offered.
        if (IsHash(cudaContentId, 64)
            && IsHash(release.CudaContentId, 64)
            && cudaContentId != release.CudaContentId
            && Valid(release.OptionalCuda, expectedBase + "-optional-cuda.zip")
        ) offers.Add(new(Component.Torch, release.OptionalCuda, release.CudaContentId));
        return offers;
    }
    /// <summary>
    /// The size must be positive and at most 21,474,836,480 bytes (20 GiB). The file name must
    /// match the expected name exactly.
    /// </summary>
    private static bool Valid(Package? package, string expectedFile) =>
        package != null
        && package.File == expectedFile
        && package.Bytes is > 0 and <= 21_474_836_480
        && IsHash(package.Sha256, 64);
    /// <summary>
    /// Accepts lowercase hex only: "00ff" passes for length 4, while "00FF" and "00f" fail.
    /// </summary>
    internal static bool IsHash(string? value, int length) =>
        value != null && value.Length == length
        && value.All(character => (character >= '0' && character <= '9')
            || (character >= 'a' && character <= 'f'));
    internal static bool TryVersion(string? value, out Version version) {
        version = new(0, 0, 0);
        if (!Version.TryParse(value, out Version? parsed)
            || parsed.Build < 0 || parsed.Revision >= 0
            || parsed.ToString(3) != value) return false;
        version = parsed;
        return true;
    }
    private static void Show(
        Window owner,
        string version,
        IReadOnlyList<Offer> offers,
        string installation
    ) {
        // ShowActivated is false and the dialog opens with Show rather than ShowDialog, so it
        // neither takes focus nor blocks the owner.
        Window dialog = new() {
            Owner = owner,
            Title = StudioLocalization.Text("Update available"),
            Width = 510,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            FontSize = 14
        };
        StudioTheme.Apply(dialog);
        StackPanel panel = new() {Margin = new(24)};
        // Sizes use decimal megabytes, so 52,400,000 bytes shows as "52.4 MB".
        foreach (Offer offer in offers) panel.Children.Add(new TextBlock {
            Text = $"{Name(offer.Component, version)} · {offer.Package.Bytes / 1_000_000.0:N1} MB",
            TextWrapping = TextWrapping.Wrap, LineHeight = 22
        });
        TextBlock status = new() {TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0)};
        ProgressBar progress = new() {Height = 5, Visibility = Visibility.Collapsed, Margin = new(0, 8, 0, 0)};
        panel.Children.Add(status);
        panel.Children.Add(progress);
        WrapPanel actions = new() {HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 14, 0, 0)};
        // Each button is added to the actions panel in the order it is created, so "Download and
        // install" sits before "Later".
        Button Action(string caption) {
            Button button = new() {
                Content = StudioLocalization.Text(caption),
                Margin = new(6, 6, 0, 0),
                Padding = new(10, 6, 10, 6),
                MinHeight = 36
            };
            actions.Children.Add(button);
            return button;
        }
        Button update = Action("Download and install updates");
        Button later = Action("Later");
        CancellationTokenSource cancelled = new();
        bool running = false;
        bool closed = false;
        // If no install is running the token is disposed here. Otherwise the install handler's
        // finally block disposes it after the cancelled download ends.
        dialog.Closed += (_, _) => {
            closed = true; cancelled.Cancel(); if (!running) cancelled.Dispose();
        };
        later.Click += (_, _) => dialog.Close();
        // The offers install one after another; closing the dialog cancels the download, and the
        // token is disposed by whichever of the two ends last.
        update.Click += async (_, _) => {
            // Guards against re-entry while an install is running, alongside disabling the button.
            if (running) return;
            running = true;
            update.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            try {
                foreach (Offer offer in offers) {
                    string name = Name(offer.Component, version);
                    status.Text = StudioLocalization.Text("Downloading") + " · " + name;
                    progress.IsIndeterminate = false;
                    // Progress is counted in bytes against the package size. The second callback
                    // switches the bar to indeterminate when the installing phase begins.
                    progress.Maximum = offer.Package.Bytes;
                    progress.Value = 0;
                    await StudioUpdateInstallation.InstallAsync(Downloads, offer, installation, version,
                        bytes => progress.Value = bytes,
                        () => { status.Text = StudioLocalization.Text("Installing") + " · " + name; progress.IsIndeterminate = true; },
                        cancelled.Token);
                }
                // The restart hint is written only if the dialog is still open.
                if (!closed) status.Text = StudioLocalization.Text("Restart BrasaRix to use the update.");
            } catch (Exception exception) when (!closed) {
                // A failure stops at the current offer. The button is re-enabled, so a retry
                // starts again from the first offer.
                status.Text = StudioLocalization.Text(exception.Message);
                update.IsEnabled = true;
            } catch (Exception) {
            } finally {
                running = false;
                progress.Visibility = Visibility.Collapsed;
                // Disposes the token here only when the dialog closed during the run, which is the
                // case the Closed handler left to this block.
                if (closed) cancelled.Dispose();
            }
        };
        panel.Children.Add(actions);
        dialog.Content = panel;
        dialog.Show();
    }
    /// <summary>
    /// Only the Desktop name carries the release version.
    /// </summary>
    private static string Name(Component component, string version) => component switch {
        Component.Desktop => "BrasaRix " + version,
        Component.Codex => "Codex",
        Component.Torch => "Torch / CUDA",
        _ => throw new ArgumentOutOfRangeException(nameof(component))
    };
    internal enum Component { Desktop, Codex, Torch }
    internal sealed record Package(string File, long Bytes, string Sha256);
    internal sealed record PartialPackage(
        string FromVersion,
        string BasePayloadSha256,
        string File,
        long Bytes,
        string Sha256
    );
    internal sealed record CodexPackage(string ContentId, Package Package);
    /// <summary>
    /// Deserialized with JsonSerializerOptions.Web, so JSON property names match case-insensitively
    /// in camelCase, such as "optionalCuda" and "bundledCodexContentId".
    /// </summary>
    internal sealed record Release(
        string Version,
        string Channel,
        string Platform,
        Package Client,
        Package OptionalCuda,
        string CudaContentId,
        PartialPackage[]? Updates,
        string? BundledCodexContentId,
        CodexPackage? Codex
    );
    /// <summary>
    /// ContentId stays null for Desktop offers and carries the new runtime id for Codex and Torch
    /// offers.
    /// </summary>
    internal sealed record Offer(Component Component, Package Package, string? ContentId = null);
}
