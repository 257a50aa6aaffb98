/*
 * Sends one of a fixed set of behavioural operations to a Python worker script in the installed
 * runtime and returns the worker's checked JSON reply. Each public entry point builds a request
 * holding the contract version, the operation name and the project id and revision, then passes it
 * to RunAsync. RunAsync limits the request size and starts the interpreter in isolated mode. It
 * writes the request to standard input and reads both output streams while memory is sampled. It
 * accepts the reply only if it reports success and echoes the same identity, then adds runtime
 * metadata and timings.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrasaRix.Desktop;

/// <summary>A small allowlisted native boundary for isolated behavioural validation.</summary>
internal sealed class BehaviouralRuntimeRunner : IBehaviouralRuntimeRunner
{
    /// <summary>
    /// RunAsync requires the worker to echo this exact value in every reply.
    /// </summary>
    internal const string ContractVersion = "brasarix.behavioural.v1";
    /// <summary>
    /// Labels the managedRuntime block that RunAsync adds to each accepted reply.
    /// </summary>
    internal const string RuntimeContractVersion = "brasarix.behavioural.runtime.v1";
    internal const string RuntimeDirectoryName = "BehaviouralRuntime";
    internal const string RuntimeManifestName = "runtime.json";
    /// <summary>
    /// Checked against the UTF-8 byte count of the serialized request, so non-ASCII text uses up
    /// this limit faster than its character count suggests.
    /// </summary>
    internal const int MaximumRequestBytes = 8_454_144;
    /// <summary>
    /// Measured in characters of the decoded output string, not in bytes.
    /// </summary>
    internal const int MaximumResponseCharacters = 1_048_576;
    /// <summary>
    /// Set once in the constructor, and every run reads the interpreter, script and metadata values
    /// from it.
    /// </summary>
    private readonly BehaviouralRuntimeConfiguration configuration;

    private BehaviouralRuntimeRunner(BehaviouralRuntimeConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Errors from Load reach the caller here, whereas IsAvailable turns the common ones into
    /// false.
    /// </summary>
    internal static BehaviouralRuntimeRunner LoadFromInstallation(string installationPath) =>
        new(BehaviouralRuntimeConfiguration.Load(installationPath));

    /// <summary>
    /// Only these three exception types give false; any other exception from Load propagates. The
    /// loaded configuration is discarded, so a later LoadFromInstallation reads the installation
    /// again.
    /// </summary>
    internal static bool IsAvailable(string installationPath)
    {
        try
        {
            BehaviouralRuntimeConfiguration.Load(installationPath);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public async Task<JsonElement> RunSyntheticValidationAsync(
        string projectId,
        long projectRevision,
        CancellationToken cancellationToken)
    {
        // Has no evidence, source or hash field; the worker gets only a fixed fixture name.
        var request = new JsonObject
        {
            ["contractVersion"] = ContractVersion,
            ["operation"] = "synthetic-conditional-logit-validation",
            ["project"] = JsonSerializer.SerializeToNode(new { Id = projectId, Revision = projectRevision }),
            ["fixture"] = "synthetic-three-mode-v1",
        };

        // 中文：合成验证不接收用户路径或证据文件。
        return await RunAsync(
            projectId,
            projectRevision,
            "synthetic-conditional-logit-validation",
            request,
            cancellationToken);
    }

    public async Task<JsonElement> RunCalibrationAsync(
        string projectId,
        long projectRevision,
        string operation,
        JsonElement evidence,
        string sourceFileSha256,
        CancellationToken cancellationToken)
    {
        // Checked before any process starts, so an unknown operation throws this exception
        // directly instead of a BehaviouralRuntimeException.
        if (operation is not ("calibrate-mode-choice-interviews"
            or "calibrate-category-index"
            or "calibrate-origin-constrained-gravity"))
        {
            throw new ArgumentOutOfRangeException(nameof(operation));
        }

        // 中文：该调用契约只接受这三个本地校准操作。
        var request = new JsonObject
        {
            ["contractVersion"] = ContractVersion,
            ["operation"] = operation,
            ["project"] = JsonSerializer.SerializeToNode(new { Id = projectId, Revision = projectRevision }),
            ["evidence"] = JsonNode.Parse(evidence.GetRawText()),
            ["sourceFileSha256"] = sourceFileSha256,
        };

        // The operation string is sent in the request and is also the value the reply must echo.
        return await RunAsync(projectId, projectRevision, operation, request, cancellationToken);
    }

    public async Task<JsonElement> InspectTabularSourceAsync(
        string projectId,
        long projectRevision,
        JsonElement source,
        string sourceFileSha256,
        CancellationToken cancellationToken)
    {
        // The source element is re-parsed from its raw text because a JsonObject holds mutable
        // nodes, not JsonElement values.
        var request = new JsonObject
        {
            ["contractVersion"] = ContractVersion,
            ["operation"] = "inspect-tabular-demand-source",
            ["project"] = JsonSerializer.SerializeToNode(new { Id = projectId, Revision = projectRevision }),
            ["source"] = JsonNode.Parse(source.GetRawText()),
            ["sourceFileSha256"] = sourceFileSha256,
        };
        return await RunAsync(
            projectId,
            projectRevision,
            "inspect-tabular-demand-source",
            request,
            cancellationToken);
    }
    private async Task<JsonElement> RunAsync(
        string projectId,
        long projectRevision,
        string operation,
        JsonObject requestNode,
        CancellationToken cancellationToken)
    {
        // Serialized once, so the string that is size-checked is the same one written to the
        // worker.
        string request = requestNode.ToJsonString();
        // This check runs before the try block, so an oversized request throws
        // InvalidDataException directly and no process is started.
        if (Encoding.UTF8.GetByteCount(request) > MaximumRequestBytes)
        {
            throw new InvalidDataException("The bounded behavioural request is too large.");
        }

        // UseShellExecute must be false for stream redirection and for the Environment and
        // ArgumentList settings to apply.
        var startInfo = new ProcessStartInfo
        {
            FileName = configuration.PythonExecutable,
            WorkingDirectory = configuration.RuntimeDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        // 中文：-I 同时抑制用户 site-packages 与隐式脚本目录，因此即使用户 PYTHONPATH
        // 指向旧代码，本地副本也只从此受管运行时目录导入。
        startInfo.ArgumentList.Add("-I");
        // Adding the script as a separate ArgumentList entry lets the runtime quote a path that
        // contains spaces.
        startInfo.ArgumentList.Add(configuration.WorkerScript);
        // These environment changes affect only the child, which otherwise inherits the parent's
        // variables.
        startInfo.Environment["PYTHONNOUSERSITE"] = "1";
        startInfo.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        // A fixed hash seed stops Python from randomizing string hashes, so the worker's set and
        // dict ordering can repeat between runs.
        startInfo.Environment["PYTHONHASHSEED"] = "0";
        startInfo.Environment.Remove("PYTHONPATH");

        using var process = new Process { StartInfo = startInfo };
        // Wall time covers the write, the wait and the draining of both streams, not just the
        // worker's own run.
        Stopwatch wall = Stopwatch.StartNew();
        try
        {
            if (!process.Start())
            {
                // This bare exception is caught by the general handler below and wrapped like any
                // other failure.
                throw new InvalidOperationException();
            }

            // 中文：读取与进程监控先建立为运行中的任务，避免在写入前按阻塞式顺序产生死锁；
            // 退出等待使用同一个取消令牌，交互请求始终是有时限的。
            Task<long> memoryMonitor = MonitorPeakWorkingSetAsync(process);
            // The reads take no token and finish when the pipes close, which also happens after
            // the process is killed on cancellation.
            Task<string> standardOutput = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            Task<string> standardError = process.StandardError.ReadToEndAsync(CancellationToken.None);
            // The trailing newline ends the single request line; cancellation during the write
            // reaches the outer handler, which kills the worker.
            await process.StandardInput.WriteLineAsync(request.AsMemory(), cancellationToken);
            // Closing stdin signals end of input, so a worker that reads to EOF can continue.
            process.StandardInput.Close();
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The outer OperationCanceledException handler runs TryTerminate again, where the
                // HasExited check skips a second kill.
                TryTerminate(process);
                throw;
            }
            string output = await standardOutput;
            string error = await standardError;
            long peakWorkingSet = await memoryMonitor;
            wall.Stop();
            // Limits are checked only after both streams are fully read; stderr is capped at
            // 16,384 characters and its text is never used.
            if (output.Length > MaximumResponseCharacters || error.Length > 16_384)
            {
                throw new InvalidDataException();
            }

            // Empty output throws in Parse, a JSON null gives null and so InvalidDataException,
            // and a non-object fails in AsObject; each is wrapped below.
            JsonObject response = JsonNode.Parse(output)?.AsObject()
                ?? throw new InvalidDataException();
            // A zero exit code is not enough: ok must also be the boolean true, and a non-boolean
            // ok throws in GetValue.
            if (process.ExitCode != 0 || response["ok"]?.GetValue<bool>() != true)
            {
                throw new InvalidOperationException();
            }

            // 中文：返回体必须回显同一项目、版本和操作。该身份检查拒绝把旧响应或其他项目
            // 成果误写入当前修订，从而在本地调用边界提供防重放和防混淆保证。
            if (response["contractVersion"]?.GetValue<string>() != ContractVersion
                || response["operation"]?.GetValue<string>() != operation
                || response["project"]?["id"]?.GetValue<string>() != projectId
                || response["project"]?["revision"]?.GetValue<long>() != projectRevision)
            {
                throw new InvalidDataException();
            }

            // 中文：峰值工作集是运行期间每 25 ms 采样得到的最大观测值，属于保守下界。
            response["managedRuntime"] = new JsonObject
            {
                ["contractVersion"] = RuntimeContractVersion,
                ["runtimeVersion"] = configuration.RuntimeVersion,
                ["pythonVersion"] = configuration.PythonVersion,
                ["canonicalPackage"] = configuration.CanonicalPackage,
                ["canonicalSourceCommit"] = configuration.CanonicalSourceCommit,
                ["isolatedFromUserPython"] = true,
                ["wallMilliseconds"] = Math.Round(wall.Elapsed.TotalMilliseconds, 3),
                ["processorMilliseconds"] = ProcessorMilliseconds(process),
                ["peakWorkingSetBytes"] = peakWorkingSet,
            };
            // Converts the node tree into a standalone JsonElement for the caller.
            return JsonSerializer.SerializeToElement(response);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers can tell it apart from a runtime
            // failure.
            TryTerminate(process);
            throw;
        }
        catch (Exception exception)
        {
            // 中文：内部错误和畸形数据不能暴露路径、原始 stderr、回溯或个体人口信息。
            throw new BehaviouralRuntimeException("The local behavioural runtime failed; no individual details were returned.", exception);
        }
    }

    /// <summary>
    /// Any other exception from HasExited or Kill is not caught here and would escape to the
    /// caller.
    /// </summary>
    private static void TryTerminate(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // 中文：终止整个工作进程树。
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // 进程标识可能在退出事件前失效；该状态已满足终止请求。
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // 权限或平台差异不影响终止请求的结果。
        }
    }

    /// <summary>
    /// Returns 0 if the process exits before the first sample. The delay takes no token, so the
    /// loop ends only when the process exits or its handle becomes invalid.
    /// </summary>
    /// <summary>The worker's processor time; null where the platform no longer reports it for an exited process.</summary>
    private static double? ProcessorMilliseconds(Process process)
    {
        // Called after the process has exited; null is returned when the platform throws
        // InvalidOperationException.
        try { return Math.Round(process.TotalProcessorTime.TotalMilliseconds, 3); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Refresh is needed because Process caches its values, and PeakWorkingSet64 is already the
    /// OS-reported peak, so Math.Max keeps the highest reading across samples.
    /// </summary>
    private static async Task<long> MonitorPeakWorkingSetAsync(Process process)
    {
        long peak = 0L;
        while (true)
        {
            try
            {
                if (process.HasExited)
                {
                    return peak;
                }

                process.Refresh();
                peak = Math.Max(peak, process.PeakWorkingSet64);
            }
            catch (InvalidOperationException)
            {
                return peak;
            }

            // With a 25 ms gap, a one-second run gives about forty samples.
            await Task.Delay(25);
        }
    }
}
