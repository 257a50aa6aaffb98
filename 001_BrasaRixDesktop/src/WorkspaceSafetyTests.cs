/*
 * Runs end-to-end safety checks for saving workspace metadata and for closing windows, and throws
 * InvalidOperationException at the first failed expectation. It first drives owner and child lab
 * windows through close requests on a nested dispatcher frame. Then it creates a project, saves
 * presentation metadata as a new revision, and compares the render caches and the canonical model
 * fields between the two revisions. Next it confirms that stale, malformed and cancelled saves are
 * refused without moving the revision or harming SQLite integrity. It ends with checks of chunked
 * metadata transfer and of the close policy's clean and busy decisions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class WorkspaceSafetyTests
{
    /// <summary>
    /// The project is created under a fixed subfolder of parentPath, so the caller provides a
    /// location it can write to.
    /// </summary>
    internal static async Task RunAsync(string parentPath)
    {
        // Window close behavior is checked first and on its own, and it throws before any project
        // files are created.
        VerifyLabClose();
        var directory = System.IO.Path.Combine(parentPath, "workspace-metadata");
        // The model holds high-precision numbers and fields unrelated to presentation, so a later
        // raw-text comparison can catch any re-serialization or loss of these values.
        using var model = JsonDocument.Parse("""
            {"infos":{"name":"Workspace safety","scientific_marker":{"value":1.23456789012345}},
             "nodes":[{"type":"Feature","properties":{"id":"outside-viewport","x":9.87654321012345},"geometry":{"type":"Point","coordinates":[12,42]}}],
             "links":[],"zones":[],"odmxs":{"preserved":{"type":"matrix","values":[1.1,2.2]}},
             "layers":{},"decks":{"existing":{"id":"existing"}},"views":{},"unchanged_field":{"quality":"preserve-exactly"}}
            """);
        var initial = await BrasaRixProjectStore.CreateAsync(directory, "workspace-safety", "Workspace safety", model.RootElement);
        var original = await BrasaRixProjectStore.LoadAsync(directory);
        // Renders the base revision's cache, which supplies the tiles compared after the metadata
        // save.
        await BrasaRixRenderCache.PrepareAsync(directory);
        // Presentation-only metadata: an unmanaged manual layer with one feature, decks, a saved
        // view and visibility flags.
        using var metadata = JsonDocument.Parse("""
            {"layers":{"notes":{"id":"notes","source":"manual","managed":false,"data":[{"type":"Feature","properties":{"id":"a"},"geometry":{"type":"Point","coordinates":[11,43]}}]}},
             "decks":{"existing":{"id":"existing"}},"views":{"saved":{"id":"saved"}},"visible":{"nodes":false,"links":true}}
            """);
        BrasaRixProjectIdentity saved;
        BrasaRixProjectSnapshot current;
        try
        {
            saved = await BrasaRixProjectStore.SaveWorkspaceMetadataAsync(directory, initial.Revision, metadata.RootElement);
            // Preparing the cache for the metadata revision must report the initial revision as
            // its base, meaning existing tiles are reused and not rebuilt.
            Require((await BrasaRixRenderCache.PrepareMetadataRevisionAsync(directory, initial.Revision))?.BaseRevision == initial.Revision,
                "Presentation saving rebuilt unchanged source tiles.");
            using (var beforeCache = BrasaRixRenderCache.Open(directory, initial.Revision))
            using (var afterCache = BrasaRixRenderCache.Open(directory, saved.Revision))
            using (var db = BrasaRixProjectStore.OpenConnection(BrasaRixRenderCache.CachePath(directory, initial.Revision), SqliteOpenMode.ReadOnly))
            {
                db.Open();
                using var command = db.CreateCommand();
                command.CommandText = "SELECT z,x,y FROM tiles";
                using var tiles = command.ExecuteReader();
                while (tiles.Read())
                    foreach (var channel in new[] { "network", "points", "glyphs" })
                    {
                        // Each tile is read from both revisions on the network, points and glyphs
                        // channels, and the payloads must match byte for byte.
                        var beforeTile = await beforeCache.ReadTileAsync(tiles.GetInt32(0), tiles.GetInt32(1), tiles.GetInt32(2), CancellationToken.None, channel);
                        var afterTile = await afterCache.ReadTileAsync(tiles.GetInt32(0), tiles.GetInt32(1), tiles.GetInt32(2), CancellationToken.None, channel);
                        Require(beforeTile.SequenceEqual(afterTile), "Metadata reuse changed a prepared map payload.");
                    }
                // The new revision's cache file must stay within 16 KiB, which is only possible if
                // it does not store its own copy of the geometry.
                Require(new FileInfo(BrasaRixRenderCache.CachePath(directory, saved.Revision)).Length <= 16 * 1024,
                    "Metadata reuse copied source geometry.");
            }
            // Running the metadata preparation again for the revision it has just produced must be
            // refused.
            await RejectAsync(() => BrasaRixRenderCache.PrepareMetadataRevisionAsync(directory, saved.Revision));
            current = await BrasaRixProjectStore.LoadAsync(directory);
            // The save must raise the revision by exactly one, for example from 1 to 2.
            Require(saved.Revision == initial.Revision + 1, "Metadata must publish exactly one durable revision.");
            // Raw JSON text is compared, so changes in number formatting or key order would also
            // count as a change.
            foreach (var name in new[] { "nodes", "links", "zones", "odmxs", "unchanged_field" })
                Require(original.Model.GetProperty(name).GetRawText() == current.Model.GetProperty(name).GetRawText(),
                    $"Metadata changed canonical {name}.");
            Require(original.Model.GetProperty("infos").GetProperty("scientific_marker").GetRawText() ==
                    current.Model.GetProperty("infos").GetProperty("scientific_marker").GetRawText(), "Metadata changed scientific information.");
            Require(current.Model.GetProperty("layers").GetProperty("notes").GetProperty("data").GetArrayLength() == 1, "Additional layer was lost.");
            // Visibility sent at the top level of the metadata has to appear under infos.visible
            // in the loaded model.
            Require(!current.Model.GetProperty("infos").GetProperty("visible").GetProperty("nodes").GetBoolean(), "Visibility was lost.");
            // Saving again against initial.Revision is stale now that the project is at
            // saved.Revision, so it must be refused.
            await RejectAsync(() => BrasaRixProjectStore.SaveWorkspaceMetadataAsync(directory, initial.Revision, metadata.RootElement));
            // Each document must be refused when saved against the current revision: a top-level
            // nodes field, a non-boolean visibility value, a layer id of nodes, and a layer marked
            // managed.
            foreach (var invalidJson in new[]
            {
                """{"nodes":[],"decks":{},"views":{},"visible":{}}""",
                """{"layers":{},"decks":{},"views":{},"visible":{"nodes":1}}""",
                """{"layers":{"nodes":{"id":"nodes","source":"manual"}},"decks":{},"views":{},"visible":{}}""",
                """{"layers":{"notes":{"id":"notes","source":"manual","managed":true}},"decks":{},"views":{},"visible":{}}"""
            })
            {
                using var invalidDocument = JsonDocument.Parse(invalidJson);
                await RejectAsync(() => BrasaRixProjectStore.SaveWorkspaceMetadataAsync(directory, saved.Revision, invalidDocument.RootElement));
            }
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before the call, so the save must stop; RejectAsync
                // counts OperationCanceledException as a refusal.
                cancellation.Cancel();
                await RejectAsync(() => BrasaRixProjectStore.SaveWorkspaceMetadataAsync(directory, saved.Revision, metadata.RootElement, cancellation.Token));
            }
            // After all the refused saves, the stored revision must still be the one from the
            // single successful save.
            Require((await BrasaRixProjectStore.InspectAsync(directory)).Revision == saved.Revision, "Rejected metadata advanced the project revision.");
            using (var db = BrasaRixProjectStore.OpenConnection(initial.DatabasePath, SqliteOpenMode.ReadOnly))
            {
                await db.OpenAsync();
                using var command = db.CreateCommand();
                command.CommandText = "PRAGMA integrity_check;";
                Require((string?)await command.ExecuteScalarAsync() == "ok", "Workspace metadata damaged SQLite integrity.");
            }
            // The transfer is driven through its error paths, and then one valid chunk is sent.
            using (var transfer = new WorkspaceMetadataTransfer(directory, saved.Revision))
            {
                var metadataText = metadata.RootElement.GetRawText();
                var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(metadataText))).ToLowerInvariant();
                // Sequence 1 is refused because NextSequence starts at 0; the next call is refused
                // because its checksum does not match.
                Reject(() => transfer.Append(1, metadataText, checksum));
                Reject(() => transfer.Append(0, metadataText, new string('0', 64)));
                Require(transfer.NextSequence == 0 && transfer.TotalBytes == 0, "Rejected chunks changed the transfer.");
                transfer.Append(0, metadataText, checksum);
                // Sending sequence 0 again is refused once NextSequence has moved to 1, and
                // claiming two chunks when one arrived fails the completion check.
                Reject(() => transfer.Append(0, metadataText, checksum));
                Reject(() => transfer.ReadCompleted(2, transfer.TotalBytes));
                using var readDocument = transfer.ReadCompleted(1, transfer.TotalBytes);
                // The parsed document must give back the sent text exactly, so the byte path keeps
                // the content unchanged.
                Require(readDocument.RootElement.GetRawText() == metadataText, "Transferred metadata changed bytes.");
                // Sequence 1 is valid at this point, so this chunk of 786,433 ASCII bytes is
                // refused for its size and checksum.
                Reject(() => transfer.Append(1, new string('x', WorkspaceMetadataTransfer.MaximumChunkBytes + 1), "invalid"));
            }
            // Empty, failed, incomplete or null-valued workspace states must never count as Clean,
            // so an unknown state blocks a silent close.
            foreach (var invalidState in new[]
            {
                "{}", """{"ok":false}""", """{"ok":true,"workspace":{"dirty":false}}""",
                """{"ok":true,"workspace":{"dirty":null,"busy":false,"pendingWrites":0}}"""
            })
                Require(!WorkspaceClosePolicy.Read(JsonDocument.Parse(invalidState).RootElement, 0).Clean, "Unknown state allowed silent close.");
            // Only this fully specified idle state, with ready true, is expected to read as Clean
            // when the second argument is zero.
            var clean = JsonSerializer.SerializeToElement(new { ok = true,
                workspace = new { dirty = false, busy = false, pendingWrites = 0, ready = true } });
            Require(WorkspaceClosePolicy.Read(clean, 0).Clean, "Unchanged workspace cannot close.");
            // A nonzero second argument must turn the same idle state into Busy and not Clean.
            Require(WorkspaceClosePolicy.Read(clean, 1).Busy && !WorkspaceClosePolicy.Read(clean, 1).Clean, "Native pending write allowed close.");
            var browserBusy = JsonSerializer.SerializeToElement(new { ok = true,
                workspace = new { dirty = false, busy = false, pendingWrites = 1, ready = true } });
            // A nonzero pendingWrites value in the workspace JSON must have the same effect.
            Require(WorkspaceClosePolicy.Read(browserBusy, 0).Busy && !WorkspaceClosePolicy.Read(browserBusy, 0).Clean,
                "Browser pending write allowed close.");
        }
        finally
        {
            model.Dispose();
        }
    }

    /// <summary>
    /// Runs the asynchronous window checks on the current dispatcher and blocks inside a nested
    /// frame that keeps pumping messages, so awaits within the lambda can resume on this thread.
    /// The finally block always ends the frame, and any captured exception is thrown again once
    /// PushFrame returns.
    /// </summary>
    private static void VerifyLabClose()
    {
        var captured = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        var frame = new System.Windows.Threading.DispatcherFrame();
        Exception? failure = null;
        _ = captured.InvokeAsync(async () =>
        {
            try
            {
                var owner = new TestLab();
                // Creates the owner's window handle without showing the window.
                new WindowInteropHelper(owner).EnsureHandle();
                var answer = new TaskCompletionSource<bool>();
                var checks = 0;
                // The child counts how often its close check runs and answers with a task the test
                // completes by hand.
                var child = new TestLab(() => { checks++; return answer.Task; }) { Owner = owner };
                var pending = owner.RequestCloseAsync();
                // While the first request is pending, a second request must return the same task
                // and must not run the child's check again.
                Require(!pending.IsCompleted && ReferenceEquals(pending, owner.RequestCloseAsync()), "Repeated close did not await the same decision.");
                answer.SetResult(false);
                // The child's false answer must make the owner's request return false, after
                // exactly one check.
                Require(!await pending && checks == 1, "A child veto was ignored.");
                answer = new TaskCompletionSource<bool>();
                pending = owner.RequestCloseAsync();
                answer.SetResult(true);
                var closed = await pending && checks == 2;
                // After the owner's approved request finishes, the child's own request must also
                // report that it closed.
                if (closed) closed = await child.RequestCloseAsync();
                Require(closed, "One approved request did not close the owner and child.");
                var synchronousVeto = new TestLab();
                // A Closing handler that cancels must make RequestCloseAsync return false, even
                // without an asynchronous check.
                synchronousVeto.Closing += (_, e) => e.Cancel = true;
                Require(!await synchronousVeto.RequestCloseAsync(), "A synchronous close veto was ignored.");
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                frame.Continue = false;
            }
        });
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        if (failure is not null) throw failure;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Only InvalidDataException and InvalidOperationException count as a refusal, and any other
    /// exception propagates. If the action returns normally, the check fails.
    /// </summary>
    private static void Reject(Action action)
    {
        try { action(); } catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException) { return; }
        throw new InvalidOperationException("An invalid safety operation was accepted.");
    }
    /// <summary>
    /// Same as Reject, but for asynchronous calls. It also accepts OperationCanceledException,
    /// which lets a pre-cancelled save count as refused.
    /// </summary>
    private static async Task RejectAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or OperationCanceledException) { return; }
        throw new InvalidOperationException("An invalid metadata save was accepted.");
    }

    /// <summary>
    /// Lets the tests supply LabWindow's CheckCloseAsync hook; with no argument the hook is set to
    /// null.
    /// </summary>
    private sealed class TestLab : LabWindow
    {
        internal TestLab(Func<Task<bool>>? check = null) => CheckCloseAsync = check;
    }
}
