/*
 * Finds a frozen transit edition manifest by walking up from the project directory and checks it
 * against the requested country, geometry and service date. It verifies each declared file by
 * SHA-256 and copies it into content-addressed objects under the project's
 * sources/transit/automatic folder. The selection report is parsed and must agree with the
 * prepared GTFS archive hash and the manifest's date. The manifest bytes are stored under their
 * own hash, and the report is returned with local paths and a frozenEdition block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace BrasaRix.Desktop
{
/// <summary>
/// Integra al manifest vecino una edición congelada verificada por bytes.
/// El documento y los archivos declarados se copian en objetos inmutables bajo
/// sources/transit; ninguna operación abre la red ni modifica archivos fuente.
/// </summary>
internal static class FrozenBaseModelTransit
{
/// <summary>
/// Returns null only when no manifest exists in projectPath or any ancestor; every other mismatch
/// or limit breach throws.
/// </summary>
internal static async Task<JsonObject?> TryPrepareAsync(string projectPath, string country, JsonElement geometry, string? explicitDate, CancellationToken token)
{
string? manifest = null;
// The search starts at projectPath itself and stops at the first match, so the nearest ancestor's
// manifest wins.
for (var d = new DirectoryInfo(projectPath); d is not null; d = d.Parent)
{
var c = Path.Combine(d.FullName, "TransitSources", "base-model-edition.json");
if (File.Exists(c)) { manifest = c; break; }
}
if (manifest is null) return null;
// The size is checked before reading, so an oversized manifest is rejected without being loaded.
if (new FileInfo(manifest).Length > 8 * 1024 * 1024L) throw new InvalidDataException("Frozen transit manifest exceeds 8 MiB.");
var bytes = await File.ReadAllBytesAsync(manifest, token);
var d0 = JsonNode.Parse(bytes) as JsonObject ?? throw new InvalidDataException("Invalid frozen transit manifest.");
// Geometry is compared as parsed JSON trees rather than raw text, so formatting differences in the
// request do not matter.
if (RequireText(d0, "schema") != "brasarix.base-transit-edition/1" || RequireText(d0, "country") != country || !JsonNode.DeepEquals(d0["geometry"], JsonNode.Parse(geometry.GetRawText())))
throw new InvalidDataException("Frozen transit edition does not match the requested territory.");
// The manifest date must parse strictly as yyyy-MM-dd. A caller date is compared as text, so the
// same day written in another format fails.
var sourceDate = RequireText(d0, "serviceDate"); if (!DateOnly.TryParseExact(sourceDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) || (explicitDate is not null && explicitDate != sourceDate)) throw new InvalidDataException("Frozen transit service date does not match the request.");
var root = Path.GetDirectoryName(manifest)!;
var files = d0["files"] as JsonArray ?? throw new InvalidDataException("Frozen transit files are required.");
if (files.Count is < 2 or > 100) throw new InvalidDataException("Frozen transit edition must contain 2 to 100 files.");
var outFiles = new JsonArray();
var outPbf = new JsonArray();
JsonObject? report = null; string? archiveHash = null;
long total = 0;
// Roles compare ordinally, so names differing only in case count as distinct roles.
var roles = new HashSet<string>(StringComparer.Ordinal);
foreach (var node in files)
{
var f = node as JsonObject ?? throw new InvalidDataException("Invalid frozen transit file.");
var role = RequireText(f, "role"); if (!roles.Add(role)) throw new InvalidDataException("Duplicate frozen transit role.");
var rel = RequireText(f, "path");
var source = Path.GetFullPath(Path.Combine(root, rel));
// Appending the separator rejects a sibling folder whose name merely begins with the edition
// folder's name.
if (Path.IsPathRooted(rel) || !source.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Frozen transit file must be inside the edition directory.");
var expectedHash = RequireText(f, "sha256");
if (expectedHash.Length != 64 || expectedHash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Invalid frozen file hash.");
// Lower-casing lets it match the computed hash and name the object file consistently.
expectedHash = expectedHash.ToLowerInvariant();
await using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
// The checked addition throws on overflow instead of wrapping. The limits are 512 MiB per file and
// 2 GiB for the whole edition.
total = checked(total + src.Length); if (src.Length > 512L * 1024 * 1024 || total > 2L * 1024 * 1024 * 1024) throw new InvalidDataException("Frozen transit edition exceeds the bounded file budget.");
var actual = Convert.ToHexString(await SHA256.HashDataAsync(src, token)).ToLowerInvariant();
if (actual != expectedHash) throw new InvalidDataException("Frozen transit file hash mismatch: " + role);
// The same open stream is rewound so it can feed the copy, and later the report parse, after
// hashing.
src.Position = 0;
// preparedGtfs lands directly in automatic as <hash>.zip, which is the archivePath set on the
// report. Other roles go under frozen, with .osm.pbf only for reference-pbf-sud.
var objectPath = role == "preparedGtfs"
    ? Path.Combine(projectPath, "sources", "transit", "automatic", expectedHash + ".zip")
    : Path.Combine(projectPath, "sources", "transit", "automatic", "frozen", expectedHash + (role == "reference-pbf-sud" ? ".osm.pbf" : ".source"));
Directory.CreateDirectory(Path.GetDirectoryName(objectPath)!);
// An existing object is re-verified, never overwritten. The final move throws if another writer creates
// the file first.
if (File.Exists(objectPath))
{
await using var existing = File.OpenRead(objectPath);
if (Convert.ToHexString(await SHA256.HashDataAsync(existing, token)).ToLowerInvariant() != expectedHash) throw new InvalidDataException("Existing frozen transit object has changed.");
}
else
{
// A uniquely named temp file in the same folder keeps a partial copy from ever appearing under the
// final name.
var tempPath = objectPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
try
{
await using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
{
await src.CopyToAsync(output, token);
}
File.Move(tempPath, objectPath);
}
catch
{
// Any failure, including cancellation, removes the temp file and rethrows.
File.Delete(tempPath);
throw;
}
}
if (role == "selectionReport")
{
if (src.Length > 8 * 1024 * 1024) throw new InvalidDataException("Frozen selection report exceeds 8 MiB.");
src.Position = 0; report = await JsonNode.ParseAsync(src, cancellationToken: token) as JsonObject;
}
if (role == "preparedGtfs") archiveHash = expectedHash;
if (role == "reference-pbf-sud") outPbf.Add(new JsonObject { ["sourceId"] = "IT/sud", ["path"] = objectPath, ["expectedSha256"] = expectedHash });
outFiles.Add(new JsonObject { ["role"] = role, ["sha256"] = expectedHash, ["path"] = Path.GetRelativePath(projectPath, objectPath).Replace('\\', '/'), ["bytes"] = src.Length });
}
// A missing selectionReport leaves report null and fails here. The report must be ok and
// available, name the preparedGtfs hash, and carry the manifest's serviceDate in its summary.
if (report?["ok"]?.GetValue<bool>() != true || report["available"]?.GetValue<bool>() != true || archiveHash is null || report["sha256"]?.GetValue<string>() != archiveHash || report["summary"]?["serviceDate"]?.GetValue<string>() != sourceDate)
    throw new InvalidDataException("Frozen report, prepared archive and dated edition do not agree.");
// The hash covers the exact bytes that were parsed and validated.
var outputHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
var outputManifest = Path.Combine(projectPath, "sources", "transit", "automatic", "frozen", outputHash + ".manifest.json");
Directory.CreateDirectory(Path.GetDirectoryName(outputManifest)!);
// An existing stored manifest must be byte-identical to the one just read.
if (File.Exists(outputManifest)) { if (!File.ReadAllBytes(outputManifest).SequenceEqual(bytes)) throw new InvalidDataException("Frozen manifest object changed."); }
else
{
var tempManifest = outputManifest + "." + Guid.NewGuid().ToString("N") + ".tmp";
try { await File.WriteAllBytesAsync(tempManifest, bytes, token); File.Move(tempManifest, outputManifest, true); }
catch { File.Delete(tempManifest); throw; }
}
// The check above guarantees report is non-null. Removing archiveUrl leaves consumers only the
// local archive path.
report!["archivePath"] = Path.Combine(projectPath, "sources", "transit", "automatic", archiveHash + ".zip");
report.Remove("archiveUrl");
report["serviceDate"] = sourceDate;
report["additionalPbfSources"] = outPbf;
// Paths are project-relative with forward slashes, so the block reads the same on every platform.
report["frozenEdition"] = new JsonObject { ["schema"] = "brasarix.base-transit-edition/1", ["manifestSha256"] = outputHash, ["manifestPath"] = Path.GetRelativePath(projectPath, outputManifest).Replace('\\', '/'), ["files"] = outFiles, ["acquisition"] = "preserved-bytes-no-network" };
return report;
}

/// <summary>
/// A missing, null or empty value throws with the key name, and a value that is not a JSON string
/// makes GetValue throw instead.
/// </summary>
internal static string RequireText(JsonObject owner, string key) => owner[key]?.GetValue<string>() is { Length: > 0 } value ? value : throw new InvalidDataException("Missing frozen transit field: " + key);
}
}
