/*
 * Drives BrasaRixProjectStore's chunked replace sessions end to end and throws
 * InvalidOperationException at the first broken expectation. RunAsync builds a fresh project per
 * scenario under parent: a round trip of two large values, a check that an open staging file is
 * locked and then removed, and eight failure scenarios that must be rejected without changing
 * revision or model. Send, Append and Reject wrap the session calls so each chunk carries a
 * sequence number and a SHA-256 hex digest of its UTF-8 bytes. The summary JSON file is written
 * only after every scenario has passed, since any failure throws first.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ChunkedProjectValuesTests
{
	internal static async Task RunAsync(string parent)
	{
		Directory.CreateDirectory(parent);

		// Baseline model that every aborted stream must restore exactly, compared with
		// JsonElement.DeepEquals.
		var original = JsonSerializer.SerializeToElement(
			new { original = Array.Empty<object>() });
		var snapshot = await BrasaRixProjectStore.CreateAsync(
			Path.Combine(parent, "roundtrip"), "stream-values", "Stream values",
			original);
		var evidence = JsonSerializer.SerializeToElement(new
		{
			// Exercises non-BMP UTF-8 and numeric primitives spread over many
			// transfer chunks.
			unicode = "Firenze è città 🗺\uFE0F",
			numbers = Enumerable.Range(0, 10000).Select(i =>
				new { i, x = i * 0.125, scientific = (string?)null })
		});
		var nodes = JsonSerializer.SerializeToElement(
			new[]
			{
				new
				{
					properties = new { name = "first" },
					geometry = new { kind = "Point", coordinate = new[] { 11.1, 43.1 } }
				},
				new
				{
					properties = new { name = "second" },
					geometry = new { kind = "Point", coordinate = new[] { 11.2, 43.2 } }
				}
			});
		// The session is opened against the snapshot's current revision; chunkCount is 2 here, one
		// per Send call below, while the later sessions pass 0.
		await using (var session = await BrasaRixProjectStore.BeginChunkedReplaceAsync(
			snapshot.ProjectDirectory, snapshot.Revision, chunkCount: 2))
		{
			await Send(session, "field", new
			{
				name = "osm_demand_features", namespace_id = 0
			}, evidence.GetRawText());
			await Send(session, "collection", new
			{
				name = "nodes", structure = "array", namespace_id = 1,
				ordinal = 0, compacted = true
			}, nodes.GetRawText());
			var done = await session.CompleteAsync();
			Assert(done.Revision == snapshot.Revision + 1,
				"A completed transfer must advance the revision once.");
		}

		var loaded = await BrasaRixProjectStore.LoadAsync(snapshot.ProjectDirectory);
		Assert(JsonElement.DeepEquals(loaded.Model.GetProperty(
			"osm_demand_features"), evidence),
			"Nested Unicode and numeric fields must round trip exactly.");
		Assert(JsonElement.DeepEquals(loaded.Model.GetProperty("nodes"), nodes),
			"Entity values and order must round trip exactly.");
		// Pooling=False lets disposal close the SQLite file handle instead of keeping it in the
		// pool.
		using (var database = new SqliteConnection(
			$"Data Source={snapshot.DatabasePath};Mode=ReadOnly;Pooling=False"))
		{
			database.Open();
			using var command = database.CreateCommand();
			command.CommandText = "SELECT count(*) FROM project_fields " +
				"WHERE name='osm_demand_features'";
			Assert(Convert.ToInt32(command.ExecuteScalar()) == 1,
				"Evidence must retain its field classification.");
		}
		Clean(snapshot.ProjectDirectory);

		// An active staging file is held exclusively by its stream and is
		// deleted on close once its value completes.
		var custodySnapshot = await BrasaRixProjectStore.CreateAsync(
			Path.Combine(parent, "exclusive-custody"), "stream-custody",
			"Stream custody", original);
		await using (var custodySession = await BrasaRixProjectStore
			.BeginChunkedReplaceAsync(custodySnapshot.ProjectDirectory,
			custodySnapshot.Revision, chunkCount: 0))
		{
			await custodySession.BeginValueAsync("field", JsonSerializer.SerializeToElement(
				new { name = "evidence", namespace_id = 0 }));
			// Single() throws unless BeginValueAsync created exactly one staging file.
			var staging = Directory.GetFiles(
				custodySnapshot.ProjectDirectory, ".project-value-*.json").Single();
			// Even with the most permissive share flags the open must fail with IOException; if it
			// succeeds, the thrown InvalidOperationException is not caught and escapes.
			try
			{
				using var reader = new FileStream(staging, FileMode.Open,
					FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				throw new InvalidOperationException(
					"An external reader acquired the active staging file.");
			}
			catch (IOException) { }
			// The two chunks are 9 and 4 UTF-8 bytes, which gives the 2 chunks and 13 bytes passed
			// to CompleteValueAsync.
			await Append(custodySession, 0, "{\"value\":");
			await Append(custodySession, 1, "123}");
			await custodySession.CompleteValueAsync(2, 13);
			Assert(!File.Exists(staging),
				"Completed staging file survived delete-on-close.");
			await custodySession.CompleteAsync();
		}
		Clean(custodySnapshot.ProjectDirectory);

		// Each name selects one scenario below; "pending" commits while a value is still open, and
		// "dispose" only disposes the session.
		var failures = new[] { "sequence", "hash", "size", "utf8-size",
			"incomplete", "invalid-json", "pending", "dispose" };
		foreach (var failure in failures)
		{
			var project = await BrasaRixProjectStore.CreateAsync(
				Path.Combine(parent, failure), "stream-" + failure, failure,
				original);
			var stream = await BrasaRixProjectStore.BeginChunkedReplaceAsync(
				project.ProjectDirectory, project.Revision, 0);
			try
			{
				await stream.BeginValueAsync("field", JsonSerializer.SerializeToElement(
					new { name = "replacement", namespace_id = 0 }));
				if (failure == "pending")
				{
					await Reject(() => stream.CompleteAsync());
				}
				else if (failure != "dispose")
				{
					if (failure == "sequence")
						await Reject(() => Append(stream, 1, "[]"));
					if (failure == "hash")
						await Reject(() => stream.AppendValueChunkAsync(
							0, "[]", new string('0', 64)));
					if (failure == "size")
						await Reject(() => Append(stream, 0, new string(
							'a', 1048577)));
					if (failure == "utf8-size")
					{
						// The character count is below the chunk limit, but each
						// character is two UTF-8 bytes and the chunk exceeds it.
						await Reject(() => Append(stream, 0, new string(
							'è', 600000)));
					}
					if (failure == "incomplete")
					{
						await Append(stream, 0, "[]");
						// Only one 2-byte chunk was appended, so declaring 2 chunks must fail even
						// though the byte total matches.
						await Reject(() => stream.CompleteValueAsync(2, 2));
					}
					if (failure == "invalid-json")
					{
						await Append(stream, 0, "[invalid]");
						// One chunk of 9 bytes matches the declared counts, so only JSON parsing
						// can reject this value.
						await Reject(() => stream.CompleteValueAsync(1, 9));
					}
					// After a value was refused, committing the whole session must be refused too.
					await Reject(() => stream.CompleteAsync());
					Clean(project.ProjectDirectory);
				}
			}
			finally
			{
				// Disposing without a successful CompleteAsync is what every failure scenario
				// relies on to roll back; the checks below confirm revision, model and staging
				// cleanup.
				if (stream is not null) await stream.DisposeAsync();
			}
			Clean(project.ProjectDirectory);
			Assert((await BrasaRixProjectStore.InspectAsync(
				project.ProjectDirectory)).Revision == project.Revision,
				"Aborted streams must retain the original revision: " + failure);
			Assert(JsonElement.DeepEquals((await BrasaRixProjectStore.LoadAsync(
				project.ProjectDirectory)).Model, original),
				"Aborted streams must roll back all replacement data: " + failure);
		}

		await File.WriteAllTextAsync(Path.Combine(
			parent, "project-values-result.json"),
			JsonSerializer.Serialize(new
			{
				exactAccepted = true, valueOrderAccepted = true,
				stagingCustodyAccepted = true, abortCleanupAccepted = true,
				rejected = failures
			}));
	}

	/// <summary>
	/// Sends one value as chunks of at most 4096 UTF-16 characters and checks every acknowledgement
	/// before completing the value with the final sequence and byte total.
	/// </summary>
	static async Task Send(BrasaRixProjectStore.BrasaRixProjectReplaceSession session,
		string kind, object metadata, string json)
	{
		await session.BeginValueAsync(kind, JsonSerializer.SerializeToElement(metadata));
		var sequence = 0;
		long bytes = 0;
		for (var offset = 0; offset < json.Length;)
		{
			var length = Math.Min(4096, json.Length - offset);
			// A cut that would end on a high surrogate is shortened by one, so a pair such as the
			// map emoji stays in one chunk and each chunk encodes to valid UTF-8 on its own.
			if (offset + length < json.Length &&
				char.IsHighSurrogate(json[offset + length - 1])) length--;
			var text = json[offset..(offset + length)];
			var acknowledgement = JsonSerializer.SerializeToElement(
				await Append(session, sequence, text));
			bytes += Encoding.UTF8.GetByteCount(text);
			// nextSequence must equal the number of chunks sent so far and totalBytes the running
			// UTF-8 sum; after a first chunk of 4096 ASCII characters both would read 1 and 4096.
			Assert(acknowledgement.GetProperty("nextSequence").GetInt32() == ++sequence &&
				acknowledgement.GetProperty("totalBytes").GetInt64() == bytes,
				"Acknowledgements must track exact UTF-8 bytes and sequence.");
			offset += text.Length;
		}
		await session.CompleteValueAsync(sequence, bytes);
	}

	static Task<object> Append(BrasaRixProjectStore.BrasaRixProjectReplaceSession session,
		int sequence, string text)
	{
		// The digest is the uppercase hex of SHA-256 over the chunk's UTF-8 bytes, the same
		// encoding used for the byte counts.
		return session.AppendValueChunkAsync(sequence, text,
			Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))));
	}

	/// <summary>
	/// Only InvalidDataException, InvalidOperationException and JsonException count as a rejection;
	/// any other exception propagates, and success is itself a failure.
	/// </summary>
	static async Task Reject(Func<Task> action)
	{
		try
		{
			await action();
		}
		catch (Exception error) when (error is InvalidDataException or
			InvalidOperationException or JsonException)
		{
			return;
		}
		throw new InvalidOperationException("An invalid or incomplete stream was accepted.");
	}

	/// <summary>
	/// Only the top level of the project directory is searched for leftover staging files.
	/// </summary>
	static void Clean(string path)
	{
		Assert(!Directory.EnumerateFiles(path, ".project-value-*.json").Any(),
			"A stream left a staging file behind.");
	}

	static void Assert(bool condition, string message)
	{
		if (!condition) throw new InvalidOperationException(message);
	}
}
