/*
 * Runs as a separate updater process that reads an install plan as one JSON line from standard
 * input. It checks the target directory, the signer and version of the installed executable, and
 * the downloaded package. It then backs up the installation and waits for a COMMIT line before
 * running the package as a silent installer. After the installer exits, it confirms the new
 * version by polling for a launch-result file, then records the outcome in last-result.json. If a
 * step fails after the installer started, a PowerShell helper moves the failed directory aside and
 * restores the backup; when that restore also fails, the retained paths are reported. The package
 * is re-verified before each step that relies on it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Cage.Windows;

/// <summary>Performs native-updater work before starting or after exiting the main app.</summary>
internal static class UpdateInstaller
{
    /// <summary>
    /// Called only when automatic recovery did not finish, to show a failure dialog, because the
    /// updater process has no window of its own.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(
        nint owner,
        string text,
        string title,
        uint flags
    );

    /// <summary>Verifies the exact package and official identity before its installer starts.</summary>
    public static void VerifyArchive(
        string path,
        string hash,
        string version,
        string publisher
    )
    {
        // Both location checks run before the file is opened or measured.
        UpdatePolicy.DownloadPath(path, AppUpdater.Root);
        UpdatePolicy.PlainPath(path);
        // Empty files and anything over 512 MiB (536,870,912 bytes) are rejected before any
        // hashing is done.
        var length = new FileInfo(path).Length;
        if (length <= 0 || length > 512L * 1024 * 1024)
            throw new IOException("安装包大小无效");
        // FileShare.Read lets this stream coexist with the hold stream that Run keeps open on the
        // same package, while other opens for writing are refused during hashing.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read
        );
        // Convert.ToHexString gives 64 uppercase hex characters for SHA-256, so the expected
        // digest is compared case-insensitively; an expected value of any other length fails
        // outright.
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (
            hash.Length != 64
            || !string.Equals(
                actual,
                hash,
                StringComparison.OrdinalIgnoreCase
            )
        )
            throw new IOException("安装包下载后发生变化，请重新下载");
        // The signer check comes first, then the version resource. ProductName must be exactly
        // Cage and ProductVersion must equal the planned version string exactly, so 1.4.0 does not
        // match 1.4.0.0.
        Authenticode.SamePublisher(path, publisher);
        var info = FileVersionInfo.GetVersionInfo(path);
        if (info.ProductName != "Cage" || info.ProductVersion != version)
            throw new IOException("安装包产品身份或版本不匹配");
    }

    /// <summary>
    /// Returns 0 after a confirmed update, including when an exception arrives after success was
    /// recorded, and 1 otherwise. The flags declared first track progress. committed follows the
    /// COMMIT line, nativeInstallerStarted follows the package starting, and parentFinished follows
    /// the new version confirming its launch. The catch and finally blocks use them to choose
    /// between restoring, relaunching, keeping the backup, or deleting it.
    /// </summary>
    public static async Task<int> Run()
    {
        InstallPlan? plan = null;
        string? backupPath = null;
        var parentFinished = false;
        var committed = false;
        var nativeInstallerStarted = false;
        Process? launched = null;
        try
        {
            // One five-minute deadline covers both standard-input reads, the plan line and the
            // later COMMIT line, so the second read only gets whatever time the first left over.
            using var deadline = new CancellationTokenSource(
                TimeSpan.FromMinutes(5)
            );
            // Console reads block, so each runs on its own task and the deadline ends the wait.
            var value = await Task.Run(Console.In.ReadLine).WaitAsync(deadline.Token);
            // Null means standard input was closed; lines over 16,384 characters are refused
            // before deserializing.
            if (value is null || value.Length > 16 * 1024)
                return 1;
            plan = JsonSerializer.Deserialize<InstallPlan>(value)
                ?? throw new IOException("安装计划无效");
            // The confirmation must parse as a GUID. Target must be fully qualified, contain no
            // quote, have no trailing separator, and not be a root. For example, C:\Apps\Cage
            // passes, while C:\Apps\Cage\ and C:\ fail. Target is later appended unquoted after
            // /D= on the installer command line, which is where the quote rule matters.
            if (
                !Guid.TryParse(plan.Confirmation, out _)
                || !Path.IsPathFullyQualified(plan.Target)
                || plan.Target.Contains('"')
                || plan.Target.TrimEnd(Path.DirectorySeparatorChar)
                    != plan.Target
                || string.Equals(
                    Path.GetPathRoot(plan.Target),
                    plan.Target,
                    StringComparison.OrdinalIgnoreCase
                )
            )
                throw new IOException("安装目标无效");
            UpdatePolicy.PlainPath(plan.Target);
            UpdatePolicy.PlainPath(AppUpdater.Root);
            // The identity file must hold exactly the expected identifier after trimming
            // whitespace; if the file is missing, the read's exception ends the run through the
            // same catch.
            var installationIdentity = File.ReadAllText(
                Path.Combine(plan.Target, "Cage.install-id")
            );
            if (
                installationIdentity.Trim()
                != "io.github.example-dev.claude-cage"
            )
                throw new IOException(
                    "请先使用 Cage 安装程序安装应用，再自动更新"
                );
            var executable = Path.Combine(plan.Target, "Cage.exe");
            // The expected publisher is taken from the signature of the running updater itself.
            // The plan must name the same publisher, and the installed executable is then held to
            // it.
            var publisher = Authenticode.Publisher(Environment.ProcessPath);
            if (plan.Publisher != publisher)
                throw new IOException("安装计划发布者不匹配");
            Authenticode.SamePublisher(executable, publisher);
            var installed = FileVersionInfo.GetVersionInfo(executable);
            // A null installed ProductVersion is passed as an empty string, leaving the decision
            // to IsNewer.
            if (
                !UpdatePolicy.IsNewer(
                    plan.Version,
                    installed.ProductVersion ?? ""
                )
            )
                throw new IOException("更新版本必须高于当前安装版本");
            // This first verification runs before any backup or process handshake.
            VerifyArchive(
                plan.Archive,
                plan.Digest,
                plan.Version,
                publisher
            );
            // The read handle with FileShare.Read is held for the rest of the update, so other
            // processes cannot open the package for writing or deletion. The package is hashed
            // again under the hold so the verified bytes are the held ones.
            using (
                var hold = new FileStream(
                    plan.Archive,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read
                )
            )
            {
                VerifyArchive(
                    plan.Archive,
                    plan.Digest,
                    plan.Version,
                    publisher
                );
                // The parent is matched by PID, by its UTC start time in ticks, and by its main
                // module path, so a reused PID belonging to another process fails the check.
                using var parent = Process.GetProcessById(plan.ParentPid);
                var parentStarted = parent.StartTime.ToUniversalTime();
                if (
                    parentStarted.Ticks != plan.ParentStartTicks
                    || !string.Equals(
                        parent.MainModule?.FileName,
                        executable,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    throw new IOException(
                        "更新请求进程身份不匹配"
                    );
                // The backup lives under the updater root as previous-<confirmation>.
                backupPath = Path.Combine(
                    AppUpdater.Root,
                    "previous-" + plan.Confirmation
                );
                if (Directory.Exists(backupPath))
                {
                    // Forgotten, so the finally block does not delete that copy.
                    backupPath = null;
                    throw new IOException(
                        "更新备份目录已存在"
                    );
                }
                // CopyTree refuses a backup inside the target. Afterwards, the backend binary
                // inside the copy is signature-checked so a later rollback starts from a signed
                // copy.
                CopyTree(plan.Target, backupPath);
                Authenticode.SamePublisher(
                    UpdateRecovery.BackendPath(backupPath),
                    publisher
                );
                // Handshake: READY tells the parent the backup exists, and only the exact line
                // COMMIT proceeds. Any other line or end of input returns 1, and because the
                // installer never started, the finally block deletes the backup.
                Console.WriteLine("READY");
                await Console.Out.FlushAsync();
                if (
                    await Task.Run(Console.In.ReadLine).WaitAsync(deadline.Token)
                    != "COMMIT"
                )
                    return 1;
                // committed is set before waiting. If the parent has not exited within 45 seconds,
                // the TimeoutException reaches the catch, which relaunches the still-untouched
                // installed app.
                committed = true;
                await parent
                    .WaitForExitAsync()
                    .WaitAsync(TimeSpan.FromSeconds(45));
                // Third hash check, taken after the wait and immediately before the package is
                // executed.
                VerifyArchive(
                    plan.Archive,
                    plan.Digest,
                    plan.Version,
                    publisher
                );
                // The package is executed directly with /S /UPDATE and /D=<target>, without a
                // shell window; its working directory is the download folder.
                var psi = new ProcessStartInfo(
                    plan.Archive)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Arguments =
                        "/S /UPDATE /D=" + plan.Target,
                    WorkingDirectory = Path.GetDirectoryName(
                        plan.Archive
                    )!,
                };
                var setup = Process.Start(psi)
                    ?? throw new IOException(
                        "无法启动 Windows 安装器"
                    );
                // From here on the installed files may have changed. A later failure therefore
                // restores from the backup instead of relaunching, and the finally block keeps the
                // backup.
                nativeInstallerStarted = true;
                try
                {
                    // A slow upgrade should finish. Only the deliberately
                    // bounded installer failsafe may terminate it.
                    Exception? installerTimeout = null;
                    try
                    {
                        // WaitAsync timing out does not stop the installer. The timeout is held so
                        // the whole installer process tree can be killed and reaped before the
                        // original exception is rethrown with its stack trace.
                        await setup.WaitForExitAsync().WaitAsync(
                            TimeSpan.FromMinutes(10)
                        );
                    }
                    catch (TimeoutException exception)
                    {
                        installerTimeout = exception;
                    }
                    if (installerTimeout is not null)
                    {
                        if (!setup.HasExited)
                            setup.Kill(entireProcessTree: true);
                        await setup.WaitForExitAsync();
                        ExceptionDispatchInfo.Capture(
                            installerTimeout
                        ).Throw();
                    }
                    // A nonzero exit code counts as failure even when the installer exited on its
                    // own.
                    if (setup.ExitCode != 0)
                        throw new IOException(
                            "Windows 安装程序未完成安装"
                        );
                }
                finally
                {
                    setup.Dispose();
                }
                // Upgrade and repair keep a resumable stage after an
                // uninstaller failure. Refuse a clean-looking mixed
                // installation instead of declaring a successful update.
                EnsureInstallationComplete(plan.Target);
                // After installing, the executable must still carry the same signer and exactly
                // the planned version.
                Authenticode.SamePublisher(
                    executable,
                    publisher
                );
                if (
                    FileVersionInfo.GetVersionInfo(executable)
                        .ProductVersion
                    != plan.Version
                )
                    throw new IOException(
                        "安装后版本不匹配"
                    );
                // Success depends on launch-<confirmation>.json appearing under the updater root
                // after the new app starts. Any stale copy is deleted first so an old file cannot
                // satisfy the check.
                var launchResult = Path.Combine(
                    AppUpdater.Root,
                    "launch-" + plan.Confirmation + ".json"
                );
                if (File.Exists(launchResult))
                    File.Delete(launchResult);
                var launch =
                    new ProcessStartInfo(
                        executable
                    )
                    {
                        UseShellExecute = false,
                        WorkingDirectory = plan.Target,
                    };
                // The confirmation id is passed through the environment; it is the same id
                // embedded in the result-file name polled below.
                launch.Environment["CAGE_UPDATE_CONFIRMATION"] =
                    plan.Confirmation;
                var application = Process.Start(launch)
                    ?? throw new IOException(
                        "新版 Cage 无法启动"
                    );
                launched = application;
                // Polls every 500 ms for up to 120 seconds and stops early if the app exits. A
                // file under 16 KiB that parses, with a version field equal to the planned
                // version, sets verified. Read or parse errors, such as a half-written file, just
                // retry on the next pass.
                var deadlineAt =
                    DateTime.UtcNow + TimeSpan.FromSeconds(120);
                var verified = false;
                while (
                    DateTime.UtcNow < deadlineAt
                    && !application.HasExited
                )
                {
                    if (
                        File.Exists(launchResult)
                        && new FileInfo(
                            launchResult
                        ).Length < 16 * 1024
                    )
                    {
                        try
                        {
                            var result = JsonDocument.Parse(
                                await File.ReadAllTextAsync(
                                    launchResult
                                )
                            ).RootElement;
                            verified =
                                Backend.Text(result, "version")
                                == plan.Version;
                        }
                        catch (IOException)
                        {
                        }
                        catch (JsonException)
                        {
                        }
                        if (verified)
                            break;
                    }
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(500)
                    );
                }
                // An early exit, the 120-second limit, or a wrong version all end here. This
                // enters the catch with the installer started, which triggers restoration, and the
                // still-set launched process is stopped there.
                if (!verified)
                    throw new IOException(
                        "新版工作台未能完成启动确认"
                    );
                // parentFinished is set before Result, so any later exception returns 0 and the
                // finally block runs success cleanup.
                parentFinished = true;
                Result(
                    true,
                    "Cage 已更新至 " + plan.Version
                );
                return 0;
            }
        }
        catch (Exception exception)
        {
            // Once success is recorded, nothing is rolled back.
            if (parentFinished)
                return 0;
            var failure = exception.Message;
            var needsAttention = false;
            // Restoration applies only when the installer ran and a backup path is still held.
            // Earlier failures skip to reporting and, where committed, to relaunching the old app.
            if (
                nativeInstallerStarted
                && plan is not null
                && backupPath is not null
            )
            {
                try
                {
                    // Serialize native-installer recovery with an ordinary
                    // uninstall launched by the recovered previous version.
                    using var mutex = new Mutex(
                        true,
                        "Global\\Cage.Installation",
                        out var ownsMutex
                    );
                    // If another holder owns the mutex, recovery throws straight away. backupPath
                    // stays set, so the backup is kept and named in the message.
                    if (!ownsMutex)
                        throw new IOException(
                            "另一个安装或卸载正在进行，已保留更新备份，请等待完成后恢复。"
                        );
                    // Refuse a clean-looking mixed installation before
                    // restoring anything.
                    EnsureInstallationComplete(plan.Target);
                    // The backup's backend must still carry the plan's signer before anything is
                    // copied back from it.
                    Authenticode.SamePublisher(
                        UpdateRecovery.BackendPath(backupPath),
                        plan.Publisher
                    );
                    await UpdateRecovery.PrepareRollback(
                        backupPath
                    );
                    // A new version still running after a failed confirmation is stopped so that
                    // its directory can be renamed.
                    if (launched is not null && !launched.HasExited)
                    {
                        launched.Kill();
                        await launched.WaitForExitAsync();
                    }
                    // These paths are siblings of the target. For example, C:\Apps\Cage gives
                    // C:\Apps\Cage.restore-<id>, C:\Apps\Cage.failed-<id> and
                    // C:\Apps\Cage.cage-installation.json, so each Directory.Move is a rename
                    // within one parent.
                    var staged = plan.Target + ".restore-" + plan.Confirmation;
                    var failedTarget = plan.Target + ".failed-" + plan.Confirmation;
                    // Order: copy the backup to staging, run the helper's prepare step with the
                    // failed-target path as backup, rename the live target aside, run the move
                    // step from the failed directory into staging, then rename staging into place.
                    CopyTree(backupPath, staged);
                    var stateFile = plan.Target + ".cage-installation.json";
                    await PreserveFiles(
                        "prepare",
                        plan.Target,
                        staged,
                        stateFile,
                        failedTarget
                    );
                    Directory.Move(plan.Target, failedTarget);
                    // A failure in the move step or in the final rename is captured, so the failed
                    // directory can be put back before rethrowing.
                    Exception? restoreFailure = null;
                    try
                    {
                        await PreserveFiles(
                            "move",
                            failedTarget,
                            staged,
                            stateFile
                        );
                        Directory.Move(staged, plan.Target);
                    }
                    catch (Exception restoreException)
                    {
                        restoreFailure = restoreException;
                    }
                    if (restoreFailure is not null)
                    {
                        // Restore the failed upgrade target so no
                        // half-restored directory is left in place.
                        await PreserveFiles(
                            "restore",
                            staged,
                            failedTarget,
                            stateFile
                        );
                        Directory.Move(
                            failedTarget,
                            plan.Target
                        );
                        // The helper then runs with operation complete and an empty source against
                        // the reinstated target. After that, the captured restore failure is
                        // rethrown with its original stack into the recovery catch.
                        await PreserveFiles(
                            "complete",
                            "",
                            plan.Target,
                            stateFile
                        );
                        ExceptionDispatchInfo.Capture(
                            restoreFailure
                        ).Throw();
                    }
                    // After a successful swap, cleanup runs against the failed directory.
                    // EnsureInstallationComplete then requires that the state file is gone and the
                    // target exists; otherwise recovery counts as unfinished.
                    await PreserveFiles(
                        "cleanup",
                        failedTarget,
                        plan.Target,
                        stateFile
                    );
                    EnsureInstallationComplete(plan.Target);
                    // The backup is deleted and forgotten, so finally leaves it alone. The failure
                    // is recorded with the restore note, the restored app is started, and the run
                    // returns 1.
                    UpdateRecovery.CleanupDirectory(backupPath);
                    backupPath = null;
                    Result(
                        false,
                        "更新未完成，已恢复原应用：" + failure
                    );
                    var recovered = new ProcessStartInfo(
                        Path.Combine(
                            plan.Target,
                            "Cage.exe"
                        )
                    )
                    {
                        UseShellExecute = false,
                        WorkingDirectory = plan.Target,
                    };
                    Process.Start(recovered);
                    return 1;
                }
                catch (Exception recoveryException)
                {
                    // The message gathers the original failure, the recovery error and, when
                    // present, the state-file path and the retained backup path; it feeds both the
                    // result file and the dialog.
                    needsAttention = true;
                    failure =
                        failure
                        + "。自动恢复未完成。"
                        + recoveryException.Message;
                    if (
                        File.Exists(
                            plan.Target + ".cage-installation.json"
                        )
                    )
                        failure +=
                            "。恢复目录记录在 "
                            + plan.Target
                            + ".cage-installation.json";
                    if (backupPath is not null)
                    {
                        failure +=
                            "。程序备份保留在 "
                            + backupPath;
                    }
                    // restore-* is intentionally retained for inspection.
                }
            }
            // Every failing path that reaches this point writes a result. needsAttention is true
            // only when a restore was attempted and did not finish.
            Result(
                false,
                "更新未完成：" + failure
            );
            // The upgrader is windowless. If recovery was unsuccessful, do
            // not rely on the next launch being able to surface recovery.
            if (needsAttention && OperatingSystem.IsWindows())
                MessageBoxW(
                    0,
                    failure,
                    "Cage 更新需要恢复",
                    0x00010000u | 0x00000010u
                );
            // Never relaunch an application after a native installer may
            // have replaced its files.
            if (
                committed
                && !nativeInstallerStarted
                && plan is not null
            )
            {
                // The old app is relaunched only after COMMIT, and only when the installer never
                // ran. Its signer is checked first, and IO or Win32 failures to start it are
                // ignored because the result file already holds the error.
                try
                {
                    var executable = Path.Combine(
                        plan.Target,
                        "Cage.exe"
                    );
                    Authenticode.SamePublisher(
                        executable,
                        plan.Publisher
                    );
                    var recovered = new ProcessStartInfo(
                        executable
                    )
                    {
                        UseShellExecute = false,
                        WorkingDirectory = plan.Target,
                    };
                    Process.Start(recovered);
                }
                catch (
                    Exception relaunchException
                ) when (
                    relaunchException is IOException
                    || relaunchException
                        is System.ComponentModel.Win32Exception
                )
                {
                }
            }
            return 1;
        }
        finally
        {
            // After success, the backup, the package's directory and the launch file go to
            // CleanupAfterSuccess. Before the installer ran, only the backup is deleted. If the
            // installer ran and restore did not clear backupPath, the backup is kept.
            launched?.Dispose();
            if (parentFinished && plan is not null && backupPath is not null)
            {
                UpdateRecovery.CleanupAfterSuccess(
                    backupPath,
                    Path.GetDirectoryName(plan.Archive),
                    Path.Combine(
                        AppUpdater.Root,
                        "launch-"
                            + plan.Confirmation
                            + ".json"
                    )
                );
            }
            else if (!nativeInstallerStarted)
            {
                UpdateRecovery.CleanupDirectory(backupPath);
            }
        }
    }

    /// <summary>
    /// Writes a {success, message} JSON object to last-result.json under the updater root,
    /// replacing any earlier result. IO and access errors are swallowed so reporting does not
    /// replace the outcome being reported.
    /// </summary>
    private static void Result(
        bool success,
        string message
    )
    {
        try
        {
            Directory.CreateDirectory(AppUpdater.Root);
            UpdatePolicy.PlainPath(AppUpdater.Root);
            File.WriteAllText(
                Path.Combine(
                    AppUpdater.Root,
                    "last-result.json"
                ),
                JsonSerializer.Serialize(
                    new
                    {
                        success,
                        message,
                    }
                )
            );
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns only when no state file sits beside the target and the target directory exists.
    /// Otherwise it throws, appending stagePath and backupPath from the state file when that file
    /// is at most 16 MiB and parses.
    /// </summary>
    private static void EnsureInstallationComplete(
        string target
    )
    {
        var state = target + ".cage-installation.json";
        if (
            !File.Exists(state)
            && Directory.Exists(target)
        )
            return;
        var message =
            "安装目录或个人文件仍需恢复，已停止自动启动。"
            + "请保留并检查 "
            + state;
        if (
            File.Exists(state)
            && new FileInfo(state).Length <= 16 * 1024 * 1024
        )
        {
            try
            {
                using var document = JsonDocument.Parse(
                    File.ReadAllText(state)
                );
                foreach (
                    var property in new[]
                    {
                        "stagePath",
                        "backupPath",
                    }
                )
                {
                    // Null or empty values add nothing to the message.
                    var retained = Backend.Text(document.RootElement, property);
                    if (retained is { Length: > 0 })
                        message +=
                            "。保留目录 "
                            + retained;
                }
            }
            catch (
                Exception exception
            ) when (
                exception is IOException
                || exception is JsonException
                || exception is InvalidOperationException
            )
            {
            }
        }
        throw new IOException(message);
    }

    /// <summary>
    /// Extracts two embedded resources, a PowerShell script and a C# source file, into a new helper
    /// directory named from the receipt path plus a random GUID. It runs the script with Windows
    /// PowerShell from the system folder and deletes the helper directory afterwards, whether or
    /// not the run succeeded.
    /// </summary>
    private static async Task PreserveFiles(
        string operation,
        string source,
        string target,
        string receipt,
        string? backupPath = null
    )
    {
        var directory = receipt + ".helper-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(directory);
        var script = Path.Combine(directory, "installation-files.ps1");
        try
        {
            using (
                var resource = typeof(UpdateInstaller).Assembly
                    .GetManifestResourceStream(
                        "Cage.InstallationFiles.ps1"
                    ) ?? throw new IOException("缺少安装文件保留组件")
            )
            using (var writer = File.Create(script))
                await resource.CopyToAsync(writer);
            using (
                var resource = typeof(UpdateInstaller).Assembly
                    .GetManifestResourceStream(
                        "Cage.VerifiedFileDeletion.cs"
                    ) ?? throw new IOException("缺少安装文件校验组件")
            )
            using (
                var writer = File.Create(
                    Path.Combine(directory, "verified-file-deletion.cs")
                )
            )
                await resource.CopyToAsync(writer);
            // One 10-minute token bounds both output reads and the wait for exit; when it fires,
            // the registered callback kills the process.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var powerShell = Path.Combine(
                Environment.GetFolderPath(
                        Environment.SpecialFolder.System
                ),
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe"
            );
            // -LegacyTarget is passed as a bare switch. -Backup is added only when a fifth
            // argument is given, which only the prepare call in Run does.
            var arguments = new List<string>
            {
                "-NoProfile",
                "-ExecutionPolicy",
                "Bypass",
                "-File",
                script,
                "-Operation",
                operation,
                "-Source",
                source,
                "-Target",
                target,
                "-Receipt",
                receipt,
                "-LegacyTarget",
            };
            if (backupPath is not null)
            {
                arguments.Add("-Backup");
                arguments.Add(backupPath);
            }
            using var process = new Process
            {
                StartInfo = Backend.StartInfo(
                    powerShell,
                    [.. arguments]
                ),
            };
            if (!process.Start())
                throw new IOException("无法启动安装文件保留组件");
            using (timeout.Token.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The process exited between the HasExited/Kill calls.
                }
            }))
            {
                // Both stream reads are started before waiting for exit, with a limit of 65,536
                // passed to each, so neither pipe is left undrained during the wait.
                var outputText = Backend.ReadLimited(
                    process.StandardOutput,
                    65_536,
                    timeout.Token
                );
                var errorText = Backend.ReadLimited(
                    process.StandardError,
                    65_536,
                    timeout.Token
                );
                await process.WaitForExitAsync(timeout.Token);
                await outputText;
                var diagnostics = await errorText;
                // A nonzero exit code throws, using the trimmed standard-error text as the detail.
                if (process.ExitCode != 0)
                    throw new IOException(
                        "安装文件保留未完成：" + diagnostics.Trim()
                    );
            }
        }
        finally
        {
            UpdateRecovery.CleanupDirectory(directory);
        }
    }

    /// <summary>
    /// Copies a directory tree breadth-first into a new backup location and skips reparse points.
    /// When a valid version-1 install-files manifest is present, only declared files, and
    /// directories that lead to them, are copied; otherwise everything is copied.
    /// </summary>
    private static void CopyTree(
        string source,
        string target
    )
    {
        source = Path.GetFullPath(source).TrimEnd(
            Path.DirectorySeparatorChar
        );
        target = Path.GetFullPath(target).TrimEnd(
            Path.DirectorySeparatorChar
        );
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The separator is appended before StartsWith, so source C:\Apps\Cage with target
        // C:\Apps\Cage\previous-x is refused, while C:\Apps\CageBackup is allowed.
        if (
            string.Equals(source, target, comparison)
            || target.StartsWith(
                source + Path.DirectorySeparatorChar,
                comparison
            )
        )
            throw new InvalidDataException(
                "更新备份目录位于程序目录内，无法安全备份。请使用完整安装包手动更新。"
            );
        UpdatePolicy.PlainPath(source);
        UpdatePolicy.PlainPath(target);
        Directory.CreateDirectory(target);
        HashSet<string>? manifest = null;
        var manifestPath = Path.Combine(source, "Cage.install-files.json");
        // A manifest that is itself a reparse point is ignored. Any parse or schema error leaves
        // manifest null, which means every non-reparse entry is copied.
        if (
            File.Exists(manifestPath)
            && (File.GetAttributes(manifestPath)
                    & FileAttributes.ReparsePoint)
                == 0
        )
        {
            try
            {
                using var document = JsonDocument.Parse(
                    File.ReadAllText(manifestPath)
                );
                if (document.RootElement.GetProperty("version").GetInt32()
                    == 1)
                {
                    var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (
                        var file in document.RootElement.GetProperty("files").EnumerateArray()
                    )
                    {
                        var path = file.GetProperty("path").GetString();
                        var itemDigest = file.GetProperty("sha256").GetString();
                        // Each record needs a relative forward-slash path with no backslash,
                        // colon, . or .. segment, plus a 64-character hex sha256. One bad record
                        // throws JsonException and discards the whole manifest.
                        if (
                            string.IsNullOrEmpty(path)
                            || path.StartsWith('/')
                            || path.Contains('\\')
                            || path.Contains(':')
                            || path.Split('/').Any(
                                part => part == "." || part == ".."
                            )
                            || itemDigest?.Length != 64
                            || !itemDigest.All(char.IsAsciiHexDigit)
                        )
                            throw new JsonException(
                                "Invalid installation file record"
                            );
                        declared.Add(path);
                    }
                    // An empty file list also leaves manifest null. Otherwise the manifest adds
                    // its own name so that it is copied too.
                    if (declared.Count > 0)
                    {
                        declared.Add("Cage.install-files.json");
                        manifest = declared;
                    }
                }
            }
            catch (
                Exception exception
            ) when (
                exception is IOException
                || exception is JsonException
                || exception is InvalidOperationException
                || exception is KeyNotFoundException
                || exception is FormatException
            )
            {
            }
        }
        // Do not include an undeclared user/AppData tree or download cache.
        long bytes = 0;
        // items counts every entry seen, including skipped reparse points, up to 100,000. bytes
        // caps the total size of copied files at 4 GiB.
        int items = 0;
        var queue = new Queue<string>();
        queue.Enqueue(source);
        while (queue.TryDequeue(out var directory))
        {
            foreach (
                var entry in Directory.EnumerateFileSystemEntries(
                    directory
                )
            )
            {
                var attributes = File.GetAttributes(entry);
                if (++items > 100_000)
                    throw new IOException(
                        "安装目录文件过多，无法安全备份"
                    );
                if (
                    (attributes & FileAttributes.ReparsePoint) != 0
                )
                    continue;
                var relative = Path.GetRelativePath(
                    source,
                    entry
                );
                var key = relative.Replace(
                    Path.DirectorySeparatorChar,
                    '/'
                );
                // A directory is kept when a declared path lies beneath it; for example, key bin
                // matches declared bin/x.dll. A file must match a declared path exactly, ignoring
                // case.
                if (
                    manifest is null
                    || manifest.Contains(key)
                    || manifest.Any(
                        path => path.StartsWith(
                            key + "/",
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                )
                {
                    var destination = Path.Combine(
                        target,
                        relative
                    );
                    if (
                        (attributes & FileAttributes.Directory) != 0
                    )
                    {
                        Directory.CreateDirectory(destination);
                        queue.Enqueue(entry);
                    }
                    else
                    {
                        bytes += new FileInfo(entry).Length;
                        if (bytes > 4L * 1024 * 1024 * 1024)
                            throw new IOException(
                                "安装目录超过允许的备份大小"
                            );
                        // With overwrite set to false, an existing destination file makes the copy
                        // throw.
                        File.Copy(entry, destination, false);
                    }
                }
            }
        }
    }
}
