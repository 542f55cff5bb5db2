/*
 * Runs the app's self-update as a state machine whose phase, message and retry fields live in one
 * shared dictionary. Every transition goes through Change, which pushes a copy to the changed
 * callback, and Handle returns a copy to callers. A check or download runs the backend
 * executable's app-update command, copies its JSON output lines into the state, and after a
 * download verifies the archive and builds an InstallPlan. Install copies the running executable
 * as a helper, sends it the plan, asks the backend to prepare (stopping the environment if
 * required), then sends COMMIT and calls quit.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Cage.Windows;

internal sealed class AppUpdater : IDisposable
{
    /// <summary>
    /// changed receives a fresh copy of the state on each transition, quit runs once the helper is
    /// committed, and reconnect runs after an install fails.
    /// </summary>
    private readonly Action<Dictionary<string, object?>> changed;
    private readonly Action quit;
    private readonly Action reconnect;
    /// <summary>
    /// Keys beyond these three, such as retryable, retryAt and any field the update command prints,
    /// are added as runs proceed.
    /// </summary>
    private readonly Dictionary<string, object?> state = new()
    {
        ["phase"] = "idle",
        ["currentVersion"] = Version,
        ["message"] = "",
    };
    /// <summary>
    /// Non-null while Run or Install is active, which stops Handle from starting a second
    /// operation; both methods dispose and clear it in finally.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Set only after a downloaded archive passes the version and archive checks; it is never
    /// cleared here, so later install requests go straight to Install.
    /// </summary>
    private InstallPlan? prepared;
    /// <summary>
    /// Once true, cancel and Dispose no longer act and the helper executable is left in place.
    /// </summary>
    private bool committed;

    /// <summary>
    /// Falls back to "development" when the assembly has no informational version.
    /// </summary>
    public static string Version =>
        typeof(AppUpdater).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion ?? "development";
    public static string Root => Path.Combine(Backend.Root, "updates");

    public AppUpdater(
        Action<Dictionary<string, object?>> changed,
        Action quit,
        Action reconnect)
    {
        this.changed = changed;
        this.quit = quit;
        this.reconnect = reconnect;
        // Restores the previous update's outcome so a failed attempt shows as a retryable failure
        // after restart; files over 16 KiB are skipped, and read or parse errors keep the idle
        // defaults.
        try
        {
            var result = Path.Combine(Root, "last-result.json");
            if (File.Exists(result) && new FileInfo(result).Length <= 16 * 1024)
            {
                var item = JsonDocument.Parse(File.ReadAllText(result)).RootElement;
                state["message"] = Backend.Text(item, "message");
                // Without a success property the phase stays idle; only an explicit false marks
                // failure.
                if (item.TryGetProperty("success", out var success) && !success.GetBoolean())
                {
                    state["phase"] = "failed";
                    state["retryable"] = true;
                }
            }
        }
        catch (Exception error) when (
            error is IOException
            or JsonException
            or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Started tasks are not awaited, so their results arrive later through the changed callback
    /// rather than in the returned copy.
    /// </summary>
    public Dictionary<string, object?> Handle(string operation)
    {
        // In client-only mode every operation only reports the manual phase; Change is skipped
        // just for a status query while that phase is already set.
        if (Backend.ClientOnly)
        {
            if (state["phase"] as string != "manual" || operation != "status")
                Change(
                    "manual",
                    "轻量客户端使用独立安装包更新；连接配置会保留，云端任务不受影响。");
            return new(state);
        }
        // A future retryAt, read as UTC when it has no offset, blocks check and install; an empty
        // or unparsable value blocks nothing.
        if (
            (operation == "check" || operation == "install") &&
            DateTimeOffset.TryParse(
                state.GetValueOrDefault("retryAt") as string,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var retryAt) &&
            retryAt > DateTimeOffset.UtcNow)
        {
            return new(state);
        }
        switch (operation)
        {
            // With a prepared plan, install goes straight to Install; without one it downloads
            // first and Run then calls Install itself.
            case "check" when cancellation is null && prepared is null: _ = Run(true); break;
            case "install" when cancellation is null && prepared is not null: _ = Install(); break;
            case "install" when cancellation is null: _ = Run(false); break;
            // While allowed, cancel triggers the token, which kills the update child process or
            // aborts install preparation.
            case "cancel" when !committed &&
                                  state["phase"] as string != "installing":
                cancellation?.Cancel();
                break;
            // A check or install that cannot start now, or an ignored cancel, returns the state.
            case "check" or "install" or "cancel":
            case "status": break;
            default: throw new InvalidDataException("更新操作无效");
        }
        return new(state);
    }

    /// <summary>
    /// retryable and retryAt are reset on every call, so a stale retry time never outlives the next
    /// transition.
    /// </summary>
    private void Change(string phase, string message, bool retryable = false,
        string retryAt = "")
    {
        state["phase"] = phase;
        state["message"] = message;
        state["retryable"] = retryable;
        state["retryAt"] = retryAt;
        changed(new(state));
    }

    /// <summary>
    /// Does nothing unless CAGE_UPDATE_CONFIRMATION holds a GUID; the launch file name carries that
    /// GUID, and the variable is cleared afterwards so child processes do not inherit it.
    /// </summary>
    public void MarkReady()
    {
        if (!Guid.TryParse(
                Environment.GetEnvironmentVariable(
                    "CAGE_UPDATE_CONFIRMATION"),
                out var token))
        {
            return;
        }

        Directory.CreateDirectory(Root);
        UpdatePolicy.PlainPath(Root);
        File.WriteAllText(
            Path.Combine(Root, $"launch-{token}.json"),
            JsonSerializer.Serialize(new { version = Version }));
        Change("current", "Cage 已更新至 " + Version);
        Environment.SetEnvironmentVariable("CAGE_UPDATE_CONFIRMATION", null);
    }

    private async Task Run(bool checkOnly)
    {
        // One 25-minute budget covers the child process, download and verification; its expiry is
        // reported the same way as a user cancel.
        cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(25));
        var token = cancellation.Token;
        Change("checking", "正在通过所选代理检查更新");
        string? archive = null;
        var retryAt = "";
        using var process = new Process();
        process.StartInfo = Backend.StartInfo(Backend.Executable, "app-update", checkOnly ? "check" : "download");
        var started = false;
        try
        {
            started = process.Start();
            if (!started) throw new IOException("无法启动更新检查");
            // Killing the child on cancellation ends the output loop and the exit wait.
            using var registration = token.Register(() =>
            {
                try
                {
                    if (!process.HasExited) process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // It exited between the guard and kill call.
                }
            });
            // Standard error is drained concurrently so the child cannot stall on a full error
            // pipe.
            var errors = Backend.Drain(process.StandardError, token);
            JsonElement result = default;
            while (true)
            {
                // Each output line is one JSON object of at most 64 KiB; every field except
                // archivePath and sha256 is copied into the state, and the last object becomes
                // result.
                var line = await process.StandardOutput.ReadLineAsync(token);
                if (line is null) break;
                if (line.Length > 64 * 1024)
                    throw new IOException("更新响应超过允许大小");
                result = JsonDocument.Parse(line).RootElement.Clone();
                // Keeping retryAt from the latest line lets a failure report when a retry is
                // allowed.
                retryAt = Backend.Text(result, "retryAt");
                foreach (var property in result.EnumerateObject())
                    if (property.Name is not ("archivePath" or "sha256"))
                        state[property.Name] = property.Value.ValueKind switch
                        {
                            JsonValueKind.String =>
                                property.Value.GetString(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Number =>
                                property.Value.GetInt64(),
                            _ => property.Value.Clone(),
                        };
                changed(new(state));
            }
            await process.WaitForExitAsync(token);
            await errors;
            if (process.ExitCode != 0)
                throw new IOException(result.ValueKind == JsonValueKind.Object &&
                    Backend.Text(result, "message") is { Length: > 0 } message
                    ? message
                    : "更新请求未完成");
            // Only a download run whose final line reports downloaded continues; a check run ends
            // after reporting.
            if (!checkOnly && Backend.Text(result, "phase") == "downloaded")
            {
                archive = UpdatePolicy.DownloadPath(
                    Backend.Text(result, "archivePath"),
                    Root);
                var version = Backend.Text(result, "latestVersion");
                var digest = Backend.Text(result, "sha256");
                // The version must be strictly newer than the running one, and VerifyArchive
                // receives the digest, version and the running executable's Authenticode
                // publisher.
                if (!UpdatePolicy.IsNewer(version, Version))
                    throw new IOException("安装包版本无效或不高于当前版本");
                Change("verifying", "正在验证 Windows 签名和安装包内容");
                var publisher = await Task.Run(
                    () => Authenticode.Publisher(Environment.ProcessPath!),
                    token);
                await Task.Run(
                    () => UpdateInstaller.VerifyArchive(
                        archive,
                        digest,
                        version,
                        publisher),
                    token);
                token.ThrowIfCancellationRequested();
                // The target is the app directory without a trailing separator, alongside this
                // process's id, its start time in UTC ticks and a new GUID.
                prepared = new(
                    archive,
                    digest,
                    version,
                    publisher,
                    AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                    Environment.ProcessId,
                    Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
                    Guid.NewGuid().ToString());
                // Clearing archive stops finally from deleting the verified download's directory.
                archive = null;
                Change("ready", "更新已下载并验证，可安装重启", true);
            }
        }
        catch (OperationCanceledException)
        {
            Change("failed", "更新已暂停，可稍后重试", true);
        }
        catch (Exception error)
        {
            Change("failed", error.Message, true, retryAt);
        }
        finally
        {
            if (started && !process.HasExited) process.Kill();
            // On any failure after download, the archive's whole directory is removed.
            if (archive is not null)
                try { Directory.Delete(Path.GetDirectoryName(archive)!, true); }
                catch (IOException) { }
            cancellation?.Dispose();
            cancellation = null;
        }
        // Runs after finally, so cancellation is already null and Install can create its own.
        if (prepared is not null) await Install();
    }

    private async Task Install()
    {
        if (prepared is null) return;
        // Preparation gets five minutes; expiry is reported with a timeout message.
        cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var token = cancellation.Token;
        Process? helper = null;
        var helperPath = Path.Combine(Root, $"helper-{Guid.NewGuid()}.exe");
        Change("installing", "正在准备安装更新");
        try
        {
            UpdatePolicy.PlainPath(prepared.Target);
            Directory.CreateDirectory(Root);
            UpdatePolicy.PlainPath(Root);
            // The helper is a copy of the running executable, and its publisher must match the
            // plan's before it is started.
            File.Copy(Environment.ProcessPath!, helperPath);
            await Task.Run(
                () => Authenticode.SamePublisher(helperPath, prepared.Publisher),
                token);
            var info = Backend.StartInfo(helperPath, "--install-update");
            info.RedirectStandardInput = true;
            helper = new Process { StartInfo = info };
            if (!helper.Start()) throw new IOException("无法启动安全安装程序");
            // The helper gets the plan as one JSON line and must answer READY; any other reply or
            // end of stream aborts with the app left as it was.
            await helper.StandardInput.WriteLineAsync(
                JsonSerializer.Serialize(prepared));
            await helper.StandardInput.FlushAsync(token);
            if (await helper.StandardOutput.ReadLineAsync(token) != "READY")
                throw new IOException("安装程序准备失败，原应用已保留");
            var (status, prepareResult) = await Backend.Json(
                ["prepare-update", "--json"],
                token);
            // A stop_required answer triggers one retry with --stop; anything but exit status 0
            // and prepared aborts.
            if (Backend.Text(prepareResult, "status") == "stop_required")
                (status, prepareResult) = await Backend.Json(
                    ["prepare-update", "--json", "--stop"],
                    token);
            if (status != 0 ||
                Backend.Text(prepareResult, "status") != "prepared")
                throw new IOException(
                    Backend.Text(prepareResult, "message") is { Length: > 0 } message
                        ? message
                        : "环境未能安全停止");
            if (helper.HasExited) throw new IOException("安装程序已退出，原应用已保留");
            await helper.StandardInput.WriteLineAsync("COMMIT");
            await helper.StandardInput.FlushAsync(token);
            // committed is set before quit, so a later Dispose or cancel leaves the helper to
            // finish.
            helper.StandardInput.Close();
            committed = true;
            Change("installing", "正在安装并重启 Cage");
            quit();
        }
        catch (Exception error)
        {
            // Failures stay retryable, and reconnect restores the backend connection that
            // preparation may have stopped.
            Change(
                "failed",
                error is OperationCanceledException
                    ? "安装准备超时，原应用已保留"
                    : error.Message,
                true);
            reconnect();
        }
        finally
        {
            // Without a commit, the helper's input is closed and it gets five seconds to exit
            // before being killed.
            if (!committed && helper is not null)
            {
                helper.StandardInput.Close();
                try
                {
                    await helper.WaitForExitAsync()
                        .WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch (TimeoutException)
                {
                    if (!helper.HasExited) helper.Kill();
                }
            }
            helper?.Dispose();
            // After a commit the helper file is kept because the helper is still running from it.
            if (!committed)
                try { File.Delete(helperPath); } catch (IOException) { }
            cancellation?.Dispose();
            cancellation = null;
        }
    }

    /// <summary>
    /// Cancels active work only before commit.
    /// </summary>
    public void Dispose()
    {
        if (!committed) cancellation?.Cancel();
    }
}

/// <summary>
/// Sent to the helper serialized as a single JSON line.
/// </summary>
internal sealed record InstallPlan(
    string Archive,
    string Digest,
    string Version,
    string Publisher,
    string Target,
    int ParentPid,
    long ParentStartTicks,
    string Confirmation);
