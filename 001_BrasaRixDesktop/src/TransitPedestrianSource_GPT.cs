/*
 * Validates a project-relative simulation input and returns its full path only if it lies inside
 * the project directory, is a JSON file of at most 128 MiB and still matches the recorded SHA-256
 * hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrasaRix.Desktop;
internal sealed record TransitPedestrianSource_GPT(string ProjectDirectory,string InputPath,string Sha256){
/// <summary>
/// The trailing separator stops a sibling directory such as "proj2" from passing the prefix check
/// for "proj". The size limit is checked before the file is hashed.
/// </summary>
internal string SourceFile_GPT(){if(!Path.IsPathFullyQualified(ProjectDirectory)||Path.IsPathFullyQualified(InputPath)||Sha256.Length!=64)throw new InvalidDataException("Choose an input for this assignment method.");string root=Path.GetFullPath(ProjectDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,path=Path.GetFullPath(InputPath,root);if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!path.EndsWith(".json",StringComparison.OrdinalIgnoreCase)||new FileInfo(path).Length>128L<<20)throw new InvalidDataException("Choose an input for this assignment method.");using var stream=File.OpenRead(path);if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Simulation input changed. Select it again before saving or running.");return path;}}
