/*
 * Links the desktop app to a local Observatory collector service through an installation manifest
 * and a campaign manifest. Load takes a saved binding from the module folder, or else finds an
 * installation manifest through an environment variable (process, then user) or a built-in path
 * and reads its campaign_manifest entry. Validate requires both manifests to be absolute,
 * existing, small files whose python, runtime and archive paths agree. ConnectAsync matches the
 * installation manifest's runtime record against the service's /api/status response. StartAsync
 * first tries ConnectAsync, then checks the service script's SHA-256, launches it with Python, and
 * must pass ConnectAsync afterward.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>A path pair only; never a site credential or mutable cache.</summary>
internal sealed record ObservatoryLabBinding(string InstallationManifest,string CampaignManifest);

/// <summary>A verified loopback connection to the isolated collector.</summary>
internal sealed record ObservatoryLabConnection(Uri Url,string Instance,int ProcessId);

internal static class ObservatoryLabRuntime
{
  internal const string BindingFile="observatory-lab.json";
  /// <summary>
  /// Web defaults give camelCase property names and case-insensitive reading. Indentation applies
  /// only to the saved binding file.
  /// </summary>
  private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web)
  { WriteIndented=true };

  internal static ObservatoryLabBinding? Load(string modulePath)
  {
    string saved=Path.Combine(modulePath,BindingFile);
    // A saved binding file takes precedence over the environment lookup. A file containing the
    // JSON literal null throws instead of returning null.
    if(File.Exists(saved))
      return JsonSerializer.Deserialize<ObservatoryLabBinding>(
        File.ReadAllText(saved),Json)??throw new InvalidDataException("Empty Observatory campaign link.");
    string? installation=Environment.GetEnvironmentVariable(
      "BRASARIX_OBSERVATORY_INSTALLATION");
    if(string.IsNullOrWhiteSpace(installation))
      installation=Environment.GetEnvironmentVariable(
        "BRASARIX_OBSERVATORY_INSTALLATION",EnvironmentVariableTarget.User);
    if(string.IsNullOrWhiteSpace(installation))
      installation=@"D:\BrasaRixData\TransitObservatory\installation_manifest_GPT.json";
    // Returns null when no installation manifest exists, and also when it has no campaign_manifest
    // entry.
    if(!File.Exists(installation)) return null;
    using JsonDocument install=Read(installation);
    return install.RootElement.TryGetProperty("campaign_manifest",out JsonElement campaign)
      ? Validate(new(installation,campaign.GetString()!)) : null;
  }

  /// <summary>
  /// Accepts only fully qualified paths to existing files of at most 2,000,000 bytes. Malformed
  /// JSON throws JsonException, and the caller disposes the document.
  /// </summary>
  internal static JsonDocument Read(string path)
  {
    if(!Path.IsPathFullyQualified(path) || !File.Exists(path) ||
      new FileInfo(path).Length>2_000_000)
      throw new InvalidDataException("Choose an existing local installation or campaign manifest.");
    return JsonDocument.Parse(File.ReadAllText(path));
  }

  internal static ObservatoryLabBinding Validate(ObservatoryLabBinding binding)
  {
    using JsonDocument install=Read(binding.InstallationManifest);
    using JsonDocument campaign=Read(binding.CampaignManifest);
    JsonElement i=install.RootElement,c=campaign.RootElement;
    // Normalizes the path and trims a trailing separator, so "C:\lab\py\" and "C:\lab\py" compare
    // equal.
    static string Full(JsonElement e,string key)
    {
      string p=e.GetProperty(key).GetString()!;
      if(!Path.IsPathFullyQualified(p)) throw new InvalidDataException("Campaign paths must be absolute.");
      return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
    }
    // The campaign's archive must be the "archive" folder beside its manifest. For example,
    // C:\lab\c1\campaign.json needs C:\lab\c1\archive. All three comparisons ignore case.
    string root=Path.GetDirectoryName(Path.GetFullPath(binding.CampaignManifest))!;
    if(!string.Equals(Full(c,"archive"),Path.Combine(root,"archive"),
      StringComparison.OrdinalIgnoreCase) ||
      !string.Equals(Full(c,"python"),Full(i,"python"),StringComparison.OrdinalIgnoreCase) ||
      !string.Equals(Full(c,"runtime"),Full(i,"collector_runtime"),StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Campaign and installation do not refer to the same local runtime/archive.");
    // The returned binding holds normalized full paths.
    return new ObservatoryLabBinding(Path.GetFullPath(binding.InstallationManifest),
      Path.GetFullPath(binding.CampaignManifest));
  }

  internal static void Save(string modulePath,ObservatoryLabBinding binding)
  {
    binding=Validate(binding);
    string saved=Path.Combine(modulePath,BindingFile);
    // The write goes to a uniquely named temp file, then a single overwriting move, so the saved
    // file is replaced rather than rewritten in place. The finally block removes the temp file if
    // the move did not happen.
    string temp=saved+"."+Guid.NewGuid().ToString("N")+".tmp";
    try
    {
      File.WriteAllText(temp,JsonSerializer.Serialize(binding,Json));
      File.Move(temp,saved,true);
    }
    finally { if(File.Exists(temp)) File.Delete(temp); }
  }

  /// <summary>
  /// Missing manifests and runtime fields read before the try still throw. Failures inside the try,
  /// and any status mismatch, give null.
  /// </summary>
  internal static async Task<ObservatoryLabConnection?> ConnectAsync(
    ObservatoryLabBinding binding,CancellationToken cancellation=default)
  {
    using JsonDocument install=Read(binding.InstallationManifest);
    JsonElement i=install.RootElement;
    JsonElement runtime=i.GetProperty("runtime");
    int pid=runtime.GetProperty("service_process_id").GetInt32();
    DateTimeOffset started=DateTimeOffset.Parse(runtime.GetProperty("service_started_utc").GetString()!);
    Uri url=new(runtime.GetProperty("service_url").GetString()!);
    string instance=runtime.GetProperty("service_instance_id").GetString()!;
    string map=runtime.GetProperty("index_map").GetString()!;
    // The index_map must equal the campaign manifest's folder name, compared case-sensitively. For
    // example, C:\lab\c1\campaign.json expects "c1".
    string expectedMap=Path.GetFileName(Path.GetDirectoryName(binding.CampaignManifest)!);
    // Only plain http on a loopback address with a positive process id and a set start time is
    // probed.
    if(url.Scheme!=Uri.UriSchemeHttp || !url.IsLoopback || pid<=0 ||
      started==default(DateTimeOffset) || !string.Equals(map,expectedMap)) return null;
    try
    {
      int streamed=i.GetProperty("runtime_check").GetProperty("observed_streamed_records").GetInt32();
      using HttpClientHandler handler=new()
      { AllowAutoRedirect=false,UseProxy=false };
      using HttpClient http=new(handler);
      // When this timeout expires, HttpClient raises a cancellation exception. The catch below
      // tells it apart from caller cancellation and returns null for it.
      http.Timeout=TimeSpan.FromSeconds(5);
      using HttpResponseMessage response=await http.GetAsync(new Uri(url,"/api/status"),
        cancellation);
      if(response.StatusCode==HttpStatusCode.OK)
      {
        string body=await response.Content.ReadAsStringAsync(cancellation);
        using JsonDocument status=JsonDocument.Parse(body);
        JsonElement root=status.RootElement;
        // All four identity fields must match, including the streamed record count saved in the
        // manifest. A non-OK status falls through to null.
        if(root.GetProperty("service_instance_id").GetString()==instance &&
          root.GetProperty("collector_pid").GetInt32()==pid &&
          root.GetProperty("service_started_utc").GetString()==runtime
            .GetProperty("service_started_utc").GetString() &&
          root.GetProperty("streamed_observations").GetInt32()==streamed)
          return new ObservatoryLabConnection(url,instance,pid);
      }
    }
    catch(ArgumentException) { return null; }
    catch(HttpRequestException) { return null; }
    catch(TimeoutException) { return null; }
    catch(JsonException) { return null; }
    catch(KeyNotFoundException) { return null; }
    catch(InvalidOperationException) { return null; }
    catch(FormatException) { return null; }
    catch(OperationCanceledException)
    {
      if(cancellation.IsCancellationRequested) throw;
      return null;
    }
    return null;
  }

  internal static async Task<ObservatoryLabConnection> StartAsync(ObservatoryLabBinding binding,
    CancellationToken cancellation=default)
  {
    // Validation runs before any probe or launch, so mismatched manifests throw here.
    binding=Validate(binding);
    ObservatoryLabConnection? connected=await ConnectAsync(binding,cancellation);
    if(connected is not null) return connected;
    using JsonDocument install=Read(binding.InstallationManifest);
    JsonElement i=install.RootElement;
    string python=i.GetProperty("python").GetString()!;
    string service=i.GetProperty("service_entrypoint").GetString()!;
    if(!Path.IsPathFullyQualified(service) || !File.Exists(service) || !File.Exists(python))
      throw new InvalidDataException("Observatory runtime is not installed.");
    string expected=i.GetProperty("service_release").GetProperty("files")
      .GetProperty("observatory_service.py").GetString()!;
    byte[] serviceBytes=await File.ReadAllBytesAsync(service,cancellation);
    byte[] current=System.Security.Cryptography.SHA256.HashData(
      serviceBytes);
    // The expected hash comes from the release record for "observatory_service.py" and is compared
    // with lowercase hex, ignoring case.
    if(!string.Equals(Convert.ToHexStringLower(current),expected,
      StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Installed Observatory service hash does not match its release.");
    ProcessStartInfo start=new(python)
    {
      UseShellExecute=false,
      CreateNoWindow=true,
      RedirectStandardOutput=true,
      RedirectStandardError=true
    };
    // Python's -B flag stops .pyc files from being written beside the service.
    start.ArgumentList.Add("-B");
    start.ArgumentList.Add(service);
    start.ArgumentList.Add("start");
    start.ArgumentList.Add("--campaign");
    start.ArgumentList.Add(binding.CampaignManifest);
    start.ArgumentList.Add("--installation");
    start.ArgumentList.Add(binding.InstallationManifest);
    using Process process=Process.Start(start)??throw new IOException(
      "Could not launch the local Observatory service.");
    // Both pipes are drained while the process runs, so it cannot stall on a full output buffer.
    Task<string> stdout=process.StandardOutput.ReadToEndAsync(cancellation);
    Task<string> stderr=process.StandardError.ReadToEndAsync(cancellation);
    using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(
      cancellation);
    // The 45-second limit covers both the exit and the output drain. Caller cancellation also ends
    // up in the catch and is reported as the same IOException.
    timeout.CancelAfter(TimeSpan.FromSeconds(45));
    try
    {
      await process.WaitForExitAsync(timeout.Token);
      await Task.WhenAll(stdout,stderr);
    }
    catch(OperationCanceledException)
    {
      // Only the launched process is killed, and only if it is still running.
      if(!process.HasExited) process.Kill();
      throw new IOException("Service startup timed out. Check the campaign service log.");
    }
    if(process.ExitCode!=0)
      throw new IOException("Service startup failed. Check the campaign service log; collection evidence was preserved.");
    // A clean exit alone is not enough: the new service must also pass the same identity check.
    return await ConnectAsync(binding,cancellation) ??
      throw new IOException("The started service did not pass local identity verification.");
  }
}
