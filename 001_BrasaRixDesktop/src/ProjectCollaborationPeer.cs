/*
 * Runs named collaboration commands taken from a JSON payload and returns a JSON envelope: ok=true
 * with the result, or ok=false with the exception message under COLLABORATION_FAILED. Registration
 * commands keep a per-account JSON array of remembered shared folders, and native-auto-folder
 * creates a per-project folder. Other commands open the peer store for the given folder, take its
 * bound source project and pass the work to BrasaRixProjectStore. IntegrateAsync checks a received
 * checkpoint and then either builds the first local copy from it or merges it into the existing
 * source.
 */
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ProjectCollaborationPeer {
    /// <summary>
    /// A missing property throws, and the catch below turns that into an error envelope.
    /// </summary>
    private static string Text(System.Text.Json.JsonElement payload, string name) => payload.GetProperty(name).GetString()!;
    internal static Task<System.Text.Json.JsonElement> DispatchAsync(string action, System.Text.Json.JsonElement payload) =>
        Task.Run(async () => {
            try {
                object result;
                if (action is "native-sync-registrations" or "native-sync-remember") {
                    // The processed account id is part of the registry file name, so each account
                    // has its own list.
                    var account = NativePeerContract.Id(Text(payload, "accountId"));
                    var registry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso Labs", "BrasaRix", "collaboration-" + account + ".json");
                    // A missing registry starts as an empty array.
                    var items = File.Exists(registry) ? JsonNode.Parse(await File.ReadAllTextAsync(registry))!.AsArray() : [];
                    if (action == "native-sync-remember") {
                        var projectId = NativePeerContract.Id(Text(payload, "projectId"));
                        var remembered = NativePeerContract.Root(Text(payload, "folderPath"));
                        var copy = NativePeerFileService.Store(remembered).Binding();
                        // The folder's bound copy must match both the requested project and the
                        // account before it is remembered.
                        if (copy.ProjectId != projectId || copy.AccountId != account)
                            throw new InvalidDataException("The shared copy belongs to another account.");
                        // Removes earlier entries for the same project, so each projectId appears
                        // once; remembering project P twice leaves one entry with the latest path.
                        foreach (var duplicate in items.Where(item => item?["projectId"]?.ToString() == projectId).ToArray())
                            items.Remove(duplicate);
                        items.Add(new JsonObject {
                            ["projectId"] = projectId, ["folderPath"] = remembered, ["sourcePath"] = copy.SourcePath
                        });
                        NativePeerContract.Atomic(registry, Encoding.UTF8.GetBytes(items.ToJsonString()), true);
                    }
                    // Both registration actions return the full list, which after a remember
                    // includes the new entry.
                    result = new { registrations = items };
                } else if (action == "native-auto-folder") {
                    var projectId = NativePeerContract.Id(Text(payload, "projectId"));
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrasaRix", "Shared", projectId);
                    // Creating a folder that already exists does nothing, so repeated calls return
                    // the same path.
                    Directory.CreateDirectory(folder);
                    result = new { path = folder };
                } else {
                    var store = NativePeerFileService.Store(Text(payload, "folderPath"));
                    var source = store.Binding().SourcePath!;
                    result = action switch {
                        "native-sync-enable" => await BrasaRixProjectStore.EnableCollaborationAsync(
                            source, Text(payload, "accountId"), Text(payload, "ownerAccountId")),
                        "native-sync-capture" => await BrasaRixProjectStore.CaptureCollaborationAsync(source),
                        "native-sync-integrate" => await IntegrateAsync(store, Text(payload, "checkpoint"),
                            Text(payload, "senderId"), Text(payload, "ownerAccountId")),
                        "native-sync-history" => await BrasaRixProjectStore.ReadCollaborationHistoryAsync(
                            source, payload.GetProperty("before").GetInt64()),
                        "native-sync-changes" => await BrasaRixProjectStore.ReadCollaborationChangesAsync(
                            source, Text(payload, "id"), payload.GetProperty("offset").GetInt32()),
                        _ => throw new InvalidDataException("Unknown synchronization command.")
                    };
                }
                return System.Text.Json.JsonSerializer.SerializeToElement(new { ok = true, payload = result }, NativePeerContract.Json);
            } catch (Exception exception) {
                return System.Text.Json.JsonSerializer.SerializeToElement(new {
                    ok = false, error = new { code = "COLLABORATION_FAILED", message = exception.Message }
                }, NativePeerContract.Json);
            }
        });

    /// <summary>
    /// Checks, in order, that the checkpoint state is "received", that the recorded sender matches,
    /// and that the binding has an account, before any project is changed.
    /// </summary>
    private static async Task<object> IntegrateAsync(NativePeerStore store, string checkpoint, string sender, string owner) {
        var binding = store.Binding();
        var header = store.Header(checkpoint, "in");
        if (store.State(checkpoint) != "received") throw new InvalidDataException("The complete version is required.");
        using (var control = NativePeerStore.Open(store.ControlPath, true, true)) {
            if (NativePeerStore.Scalar(control, "SELECT sender FROM checkpoints WHERE id=$0", checkpoint) as string != sender)
                throw new InvalidDataException("The received version has another sender.");
        }
        if (binding.AccountId is null) throw new InvalidDataException("Sign in before synchronizing.");
        var received = store.VersionPath(checkpoint);
        // With no source bound yet, only a checkpoint sent by the owner can create the first local
        // copy.
        if (binding.SourcePath is null) {
            if (sender != owner) throw new InvalidDataException("The owner must provide the first copy.");
            var destination = Path.Combine(store.Folder, "project");
            // The snapshot is copied only if the folder is missing, so a retry after a later
            // failure reuses the existing copy.
            if (!Directory.Exists(destination))
                await ProjectPackageService.CopySnapshotAsync(received, header.NativeProjectId, header.Revision, destination);
            var identity = await BrasaRixProjectStore.InspectAsync(destination);
            if (identity.ProjectId != header.NativeProjectId) throw new InvalidDataException("The local project identity differs.");
            await BrasaRixProjectStore.EnableCollaborationAsync(destination, binding.AccountId, owner);
            // The binding is updated only after the identity check and enabling succeed, so a
            // failed first copy leaves the store without a source.
            store.UpdateSource(binding with {
                SourcePath = destination, NativeProjectId = header.NativeProjectId, HeadDigest = header.ManifestHash
            });
            return new { ready = true, folderPath = destination, projectId = identity.ProjectId, revision = identity.Revision, name = identity.Name };
        }
        // Collaboration is enabled on the existing source before integrating; the last argument is
        // true when the sender is the owner.
        await BrasaRixProjectStore.EnableCollaborationAsync(binding.SourcePath, binding.AccountId, owner);
        return await BrasaRixProjectStore.IntegrateCollaborationAsync(binding.SourcePath, received, sender, sender == owner);
    }
}
