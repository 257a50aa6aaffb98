/*
 * Checks that a saved simulation input and its policy file are still inside a project folder and
 * unchanged before they are used again. Files_GPT resolves and guards both paths. Verify_GPT first
 * calls Files_GPT, then compares SHA-256 digests of the files with the stored digests. It also
 * checks that the caller's current JSON matches the saved request, using SameRequest_GPT for the
 * comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
namespace BrasaRix.Desktop;
internal sealed record TransitPolicyContinuation_GPT(string ProjectDirectory,string InputPath,string InputSha256,string PolicyPath,string PolicySha256,int SourceEvaluation=0){
 /// <summary>
 /// Returns absolute paths for the input and policy files. When expectedProject is given,
 /// ProjectDirectory must resolve to it, compared case-insensitively.
 /// </summary>
 internal (string Input,string Policy) Files_GPT(string expectedProject=null){
  bool Digest_GPT(string text)=>text is not null&&text.Length==64&&text.All(Uri.IsHexDigit);
  if(!Path.IsPathFullyQualified(ProjectDirectory)||SourceEvaluation<0||(expectedProject is not null&&!string.Equals(Path.GetFullPath(ProjectDirectory),Path.GetFullPath(expectedProject),StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Choose an input for this assignment method.");
  // Adds a single trailing separator, so "C:\proj" becomes "C:\proj\". The prefix test below then
  // rejects a sibling folder such as "C:\proj2".
  var root=Path.GetFullPath(ProjectDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  string Contained_GPT(string relative){
   if(string.IsNullOrWhiteSpace(relative)||Path.IsPathFullyQualified(relative))throw new InvalidDataException("Choose an input for this assignment method.");
   // Paths that climb out of the root fail here: "..\x.json" resolves to "C:\x.json", which lacks
   // the prefix. GetAttributes also throws if the file does not exist.
   var full=Path.GetFullPath(relative,root);if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)||(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Choose an input for this assignment method.");
   // The walk goes up through the parent folders, down to the root itself, whose name is
   // root.Length-1 characters long. It stops before reaching "C:\".
   for(var parent=Directory.GetParent(full);parent!=null&&parent.FullName.Length>=root.Length-1;parent=parent.Parent)if((parent.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Choose an input for this assignment method.");return full;
  }
  var full=Contained_GPT(InputPath);var policy=Contained_GPT(PolicyPath);
  // Each digest must be exactly 64 hex characters. The input must be a .json file of at most 64
  // MiB, and the policy file must be at least 68 bytes.
  if(!Digest_GPT(InputSha256)||!Digest_GPT(PolicySha256)||!full.EndsWith(".json",StringComparison.OrdinalIgnoreCase)||new FileInfo(full).Length>64L*1024*1024||new FileInfo(policy).Length<68)throw new InvalidDataException("Choose an input for this assignment method.");
  return(full,policy);
 }
 internal string Verify_GPT(byte[] currentInput){
  var files=Files_GPT();var bytes=File.ReadAllBytes(files.Input);
  using var policy=File.OpenRead(files.Policy);
  // Hex strings are compared ignoring case, so stored digests may be written in upper or lower
  // case.
  if(Convert.ToHexString(SHA256.HashData(bytes)).Equals(InputSha256,StringComparison.OrdinalIgnoreCase)==false||Convert.ToHexString(SHA256.HashData(policy)).Equals(PolicySha256,StringComparison.OrdinalIgnoreCase)==false)throw new InvalidDataException("Simulation input changed. Select it again before saving or running.");
  using var current=JsonDocument.Parse(currentInput);using var source=JsonDocument.Parse(bytes);if(!SameRequest_GPT(current.RootElement,source.RootElement))throw new InvalidDataException("Simulation input changed. Select it again before saving or running.");
  return files.Policy;
 }
 /// <summary>
 /// The two requests may differ only in the top-level "policyContinuation" property and in the
 /// "fixedDamping" and "certificateInterval" properties inside "controls".
 /// </summary>
 static bool SameRequest_GPT(JsonElement current,JsonElement source){
  // ToDictionary throws if an object repeats a property name.
  var left=current.EnumerateObject().Where(p=>p.Name!="policyContinuation").ToDictionary(p=>p.Name,p=>p.Value);
  var right=source.EnumerateObject().Where(p=>p.Name!="policyContinuation").ToDictionary(p=>p.Name,p=>p.Value);
  if(left.Count!=right.Count)return false;
  foreach(var item in left){
   if(!right.TryGetValue(item.Key,out var other))return false;
   if(item.Key!="controls"){if(!JsonElement.DeepEquals(item.Value,other))return false;continue;}
   // "controls" must be a JSON object in both documents, because EnumerateObject throws on any
   // other value kind.
   var one=item.Value.EnumerateObject().Where(p=>p.Name!="fixedDamping"&&p.Name!="certificateInterval").ToDictionary(p=>p.Name,p=>p.Value);
   var two=other.EnumerateObject().Where(p=>p.Name!="fixedDamping"&&p.Name!="certificateInterval").ToDictionary(p=>p.Name,p=>p.Value);
   if(one.Count!=two.Count||one.Any(p=>!two.TryGetValue(p.Key,out var q)||!JsonElement.DeepEquals(p.Value,q)))return false;
  }
  return true;
 }
}
