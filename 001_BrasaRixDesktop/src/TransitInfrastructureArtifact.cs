/*
 * Checks and loads the transit geometry file that prepared transit input points to under
 * provenance.infrastructureSupportFile. NormalizePrepared turns a bare file name into a
 * project-relative path. ValidateAsync and ReadAsync both go through Open, which checks the
 * reference schema, the declared size and the SHA-256 before returning a stream positioned at the
 * start. Input without a reference is passed over by all three.
 */
namespace BrasaRix.Desktop;

using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

// Validates and reads the hash-pinned transit infrastructure geometry file
// referenced by prepared transit input.
internal static class TransitInfrastructureArtifact
{
  const string Schema = "brasarix.transit-infrastructure-reference/1";
  /// <summary>
  /// 256 MiB, that is 268,435,456 bytes.
  /// </summary>
  const long MaximumGeometryBytes = 256L * 1024 * 1024; // Whole-network map-artifact bound.

  internal static void NormalizePrepared( BrasaRixProjectIdentity project, string folder, JsonObject input )
  {
    if( input[ "provenance" ]?[ "infrastructureSupportFile" ] is not JsonObject reference )
      return;
    string name = reference[ "path" ]?.GetValue<string>() ?? throw new InvalidDataException( "Missing transit geometry artifact." );
    // Only a bare file name is accepted; any directory part makes GetFileName differ from the
    // input.
    if( Path.GetFileName( name ) != name )
      throw new InvalidDataException( "Invalid prepared transit geometry path." );
    // The stored path is rewritten relative to the project directory so that Open can resolve it
    // later.
    reference[ "path" ] = Path.GetRelativePath( project.ProjectDirectory, TransitSimulationService_GPT.Contained_GPT( project.ProjectDirectory, Path.Combine( folder, name ) ) );
  }

  internal static Task ValidateAsync( BrasaRixProjectIdentity project, JsonObject input ) => Task.Run( () =>
  {
    if( input[ "provenance" ]?[ "infrastructureSupportFile" ] is JsonObject reference )
      using( Open( project, reference ) ) { }
  } );

  internal static Task<JsonObject?> ReadAsync( BrasaRixProjectIdentity project, JsonObject input ) => Task.Run( () =>
  {
    if( input[ "provenance" ]?[ "infrastructureSupportFile" ] is not JsonObject reference )
      return null;
    using FileStream stream = Open( project, reference );
    var obj = JsonNode.Parse( stream )?.AsObject() ?? throw new InvalidDataException( "Transit geometry object required." );
    return obj[ "schema" ]?.ToString() == "netw.transit-support/1" ? obj : throw new InvalidDataException( "Unsupported transit geometry schema." );
  } );

  static FileStream Open( BrasaRixProjectIdentity project, JsonObject reference )
  {
    if( reference[ "schema" ]?.ToString() != Schema )
      throw new InvalidDataException( "Unsupported transit geometry reference." );
    string hash = reference[ "sha256" ]?.GetValue<string>() ?? "";
    // A missing byte count reads as 0 and is rejected by the range check.
    long bytes = reference[ "bytes" ]?.GetValue<long>() ?? 0;
    // The hash must be exactly 64 lowercase hex characters, matching the ToHexStringLower output
    // it is compared with below.
    if( !Regex.IsMatch( hash, "^[a-f0-9]{64}$" ) || bytes is < 1 or > MaximumGeometryBytes )
      throw new InvalidDataException( "Invalid transit geometry identity or map-artifact budget." );
    string path = TransitSimulationService_GPT.Contained_GPT( project.ProjectDirectory, reference[ "path" ]!.GetValue<string>() );
    // FileShare.Read keeps other handles from opening the file for writing while this stream is
    // open, so the verified bytes are the ones parsed.
    FileStream stream = new( path, FileMode.Open, FileAccess.Read, FileShare.Read );
    try
    {
      if( stream.Length != bytes || Convert.ToHexStringLower( System.Security.Cryptography.SHA256.HashData( stream ) ) != hash )
        throw new InvalidDataException( "Transit geometry artifact identity changed." );
      // Hashing reads to the end, so the stream is rewound for the caller, who then owns and
      // disposes it.
      stream.Position = 0;
      return stream;
    }
    catch { stream.Dispose(); throw; }
  }
}
