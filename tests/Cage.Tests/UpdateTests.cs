/*
 * Follows the app updater through check, install, cancel and start-up confirmation. A small
 * installer is compiled with a chosen version into State's update-source folder. The tests then
 * read the states that AppUpdater pushes to the page as cage-app-update scripts. Further tests run
 * the install helper as a separate Cage.exe process fed a plan on standard input, and call
 * UpdateInstaller's archive check and its private CopyTree. The last test runs the embedded
 * PowerShell script through its prepare, move, restore and cleanup steps. On this system installs
 * stop at the Windows signature check, so that failure marks how far a valid path gets.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using static Cage.Windows.Tests.Harness;

namespace Cage.Windows.Tests;

[Collection("Cage")]
public class UpdateTests
{
    /// <summary>
    /// Gives the upper-case hex SHA-256 of the file's bytes without dashes. Callers lower-case it
    /// or cut it short to probe the hash check.
    /// </summary>
    private static string Sha256(string path) => BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "");

    /// <summary>An installer that the stand-in's update folder offers, built with the version given.</summary>
    private static void Offer(string version)
    {
        var source = Path.Combine(State, "update-source");
        Directory.CreateDirectory(source);
        // Compiles an empty program whose assembly attributes carry the product name and the
        // informational version; the test below expects latestVersion to equal the version passed
        // in.
        var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(source, "CageSetup.exe") },
            $"[assembly: System.Reflection.AssemblyProduct(\"Cage\")][assembly: System.Reflection.AssemblyInformationalVersion(\"{version}\")] class Setup {{ static void Main() {{ }} }}");
        Assert.Empty(result.Errors);
    }

    /// <summary>The states the page received as cage-app-update events.</summary>
    private static JsonElement[] Events(MainWindow window) => Core(window).ExecutedScripts
        .Where(script => script.Contains("'cage-app-update'"))
        .Select(script => JsonDocument.Parse(script.Substring(script.IndexOf("{detail:") + 8).TrimEnd(')', ';', '}') + "}").RootElement).ToArray();

    private static string Phase(JsonElement state) => state.GetProperty("phase").GetString()!;

    // Each check that starts announces itself with this message.
    private static bool Started(JsonElement state) => state.GetProperty("message").GetString() == "正在通过所选代理检查更新";

    [Fact]
    public void Checks_from_the_tray_and_the_page_reach_the_page_as_events()
    {
        // The installer is offered before the window opens, so the first check finds 9.0.0.
        Offer("9.0.0");
        var window = Ready();
        var core = Core(window);
        // The page asks while the tray's check still runs: it gets the state and no second check starts.
        var during = Ui(() =>
        {
            ((NotifyIcon)Field(window, "tray")!).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "检查应用更新…").PerformClick();
            // Send returns the id at once, and the reply is read after Ui has returned.
            return Send(window, new { action = "appUpdate", operation = "check" });
        });
        // The page's request gets a result even while the tray's check is still running.
        Assert.True(Reply(Core(window), during).TryGetProperty("result", out _));
        Until(() => Events(window).Any(state => Phase(state) == "available"));
        Assert.Equal("9.0.0", Events(window).Last().GetProperty("latestVersion").GetString());
        // Exactly one event carries the start message, so the page's request did not start a
        // second check.
        Assert.Single(Events(window), Started);

        // Operations outside the known set are refused.
        Assert.Equal("更新操作无效", Error(Ask(window, new { action = "appUpdate", operation = "upgrade" })));
        // A retryAt in the future holds checks back.
        var updater = Field(window, "updater")!;
        ((Dictionary<string, object?>)Field(updater, "state")!)["retryAt"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O");
        // retryAt is written straight into the updater's state dictionary through reflection. With
        // it an hour ahead, this check adds no start event, and the count stays at one.
        Ask(window, new { action = "appUpdate", operation = "check" });
        Assert.Single(Events(window), Started);

        // A Cage.client-only file beside the program turns status into manual. It is deleted in
        // finally.
        var marker = Path.Combine(AppContext.BaseDirectory, "Cage.client-only");
        File.WriteAllText(marker, "");
        try { Assert.Equal("manual", Phase(Ask(window, new { action = "appUpdate", operation = "status" }).GetProperty("result"))); }
        finally { File.Delete(marker); }
        Close(window);
    }

    [Fact]
    public void An_install_downloads_then_stops_at_the_windows_signature_here()
    {
        Offer("9.0.0");
        var window = Ready();
        // The install passes through verifying and then fails at the signature check, marked
        // retryable.
        Ask(window, new { action = "appUpdate", operation = "install" });
        Until(() => Events(window).Any(state => Phase(state) == "failed"), 60);
        var failed = Events(window).Last();
        Assert.Contains(Events(window), state => Phase(state) == "verifying");
        Assert.StartsWith("此系统无法验证 Windows 签名", failed.GetProperty("message").GetString());
        Assert.True(failed.GetProperty("retryable").GetBoolean());
        // AppUpdater.Root has no subfolders afterwards, so the download's folder does not outlive
        // the failure.
        Assert.Empty(Directory.GetDirectories(AppUpdater.Root));
        Close(window);

        // A cancel during a check pauses it.
        var states = new ConcurrentQueue<Dictionary<string, object?>>();
        // This updater records each state it publishes into the queue, and its other two callbacks
        // do nothing.
        using var updater = new AppUpdater(states.Enqueue, () => { }, () => { });
        updater.Handle("check");
        updater.Handle("cancel");
        // The cancel turns the running check into failed with the paused message.
        Until(() => states.Any(state => state["phase"] as string == "failed"));
        Assert.Equal("更新已暂停，可稍后重试", states.Last()["message"]);
        // Once installing, a cancel is ignored.
        ((Dictionary<string, object?>)Field(updater, "state")!)["phase"] = "installing";
        // The phase is forced to installing through reflection, and Handle returns the state with
        // that phase kept.
        Assert.Equal("installing", updater.Handle("cancel")["phase"]);
    }

    [Fact]
    public void The_last_result_shows_at_start_and_a_ready_launch_is_confirmed()
    {
        Directory.CreateDirectory(AppUpdater.Root);
        // A stored failed result is what status reports at start.
        File.WriteAllText(Path.Combine(AppUpdater.Root, "last-result.json"), "{\"success\":false,\"message\":\"更新未完成：测试\"}");
        var token = Guid.NewGuid().ToString();
        // The token comes in through this environment variable. workbenchReady writes
        // launch-<token>.json with the running version, and the variable is then found cleared.
        Environment.SetEnvironmentVariable("CAGE_UPDATE_CONFIRMATION", token);
        var window = Ready();
        var status = Ask(window, new { action = "appUpdate", operation = "status" }).GetProperty("result");
        Assert.Equal(("failed", "更新未完成：测试"), (Phase(status), status.GetProperty("message").GetString()));

        Ask(window, new { action = "workbenchReady" });
        var launch = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppUpdater.Root, $"launch-{token}.json"))).RootElement;
        Assert.Equal(AppUpdater.Version, launch.GetProperty("version").GetString());
        Assert.Null(Environment.GetEnvironmentVariable("CAGE_UPDATE_CONFIRMATION"));
        Close(window);
        // The stored result is removed so later windows do not start with this failure.
        File.Delete(Path.Combine(AppUpdater.Root, "last-result.json"));
    }

    [Fact]
    public void The_install_helper_refuses_plans_it_cannot_trust()
    {
        var result = Path.Combine(AppUpdater.Root, "last-result.json");
        // Starts the helper with --install-update, writes the plan, if any, as one line on
        // standard input and closes it. It expects exit code 1 each time and returns the message
        // from last-result.json, or an empty string when none was written.
        string Run(string? plan)
        {
            File.Delete(result);
            var info = Backend.StartInfo(Path.Combine(AppContext.BaseDirectory, "Cage.exe"), "--install-update");
            info.RedirectStandardInput = true;
            using var process = Process.Start(info)!;
            // Both output streams are drained without being awaited, so a full pipe cannot stall
            // the helper.
            _ = Backend.Drain(process.StandardOutput, default);
            _ = Backend.Drain(process.StandardError, default);
            if (plan is not null) process.StandardInput.WriteLine(plan);
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60_000));
            Assert.Equal(1, process.ExitCode);
            return File.Exists(result) ? Backend.Text(JsonDocument.Parse(File.ReadAllText(result)).RootElement, "message") : "";
        }
        // Only the target varies between plans; the other fields are fixed, with a fresh GUID
        // last.
        string Plan(string target) => JsonSerializer.Serialize(new InstallPlan("/x/setup.exe", "", "9.0.0", "Cage", target, 1, 0, Guid.NewGuid().ToString()));

        // No plan at all ends before anything is recorded.
        Assert.Equal("", Run(null));
        // Malformed JSON is recorded as an incomplete update.
        Assert.StartsWith("更新未完成：", Run("{"));
        // A relative target is refused.
        Assert.Equal("更新未完成：安装目标无效", Run(Plan("relative/target")));
        var target = Path.GetDirectoryName(Temp("Cage.exe"))!;
        // A target with no Cage.install-id is refused with a message naming that file.
        Assert.Contains("Cage.install-id", Run(Plan(target)));
        // A marker holding another product id is refused.
        File.WriteAllText(Path.Combine(target, "Cage.install-id"), "another.product");
        Assert.Equal("更新未完成：请先使用 Cage 安装程序安装应用，再自动更新", Run(Plan(target)));
        // A marked installation gets as far as the helper's own signature.
        File.WriteAllText(Path.Combine(target, "Cage.install-id"), "io.github.example-dev.claude-cage\n");
        // With the expected id, followed by a newline, the plan clears every earlier check.
        Assert.StartsWith("更新未完成：此系统无法验证 Windows 签名", Run(Plan(target)));
    }

    [Fact]
    public void Archives_and_installation_copies_keep_to_their_rules()
    {
        // An archive outside AppUpdater.Root is refused before any other check.
        Assert.Equal("安装包不在更新目录内", Assert.Throws<IOException>(() => UpdateInstaller.VerifyArchive(Temp("setup.exe", "x"), "", "9.0.0", "Cage")).Message);
        var archive = Path.Combine(AppUpdater.Root, Guid.NewGuid().ToString(), "setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        File.WriteAllText(archive, "");
        // An empty file fails the size check.
        Assert.Equal("安装包大小无效", Assert.Throws<IOException>(() => UpdateInstaller.VerifyArchive(archive, "", "9.0.0", "Cage")).Message);
        File.WriteAllText(archive, "installer");
        // A hash cut to 62 of its 64 digits does not match. The full hash in lower case does, so
        // verification goes on to the signature.
        Assert.Equal("安装包下载后发生变化，请重新下载", Assert.Throws<IOException>(() => UpdateInstaller.VerifyArchive(archive, Sha256(archive).Substring(0, 62), "9.0.0", "Cage")).Message);
        Assert.StartsWith("此系统无法验证 Windows 签名", Assert.Throws<IOException>(() => UpdateInstaller.VerifyArchive(archive, Sha256(archive).ToLowerInvariant(), "9.0.0", "Cage")).Message);

        // A valid manifest limits the backup to the declared files and the folders leading to them.
        var source = Path.GetDirectoryName(Temp("Cage.exe", "app"))!;
        // notes.txt is not in the manifest, so the backup must leave it out.
        File.WriteAllText(Path.Combine(source, "notes.txt"), "mine");
        Directory.CreateDirectory(Path.Combine(source, "lib"));
        File.WriteAllText(Path.Combine(source, "lib", "a.dll"), "lib");
        File.WriteAllText(Path.Combine(source, "Cage.install-files.json"), JsonSerializer.Serialize(new
        {
            version = 1,
            files = new[] { new { path = "Cage.exe", sha256 = Sha256(Path.Combine(source, "Cage.exe")) }, new { path = "lib/a.dll", sha256 = Sha256(Path.Combine(source, "lib", "a.dll")) } },
        }));
        // CopyTree is private and static, so it is reached through reflection.
        var copy = typeof(UpdateInstaller).GetMethod("CopyTree", BindingFlags.NonPublic | BindingFlags.Static)!;
        var backup = source + ".backup";
        copy.Invoke(null, [source, backup]);
        // Only the two listed files and the manifest itself are copied, compared in ordinal order.
        Assert.Equal(["Cage.exe", "Cage.install-files.json", "lib/a.dll"], Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Select(path => path.Substring(backup.Length + 1)).OrderBy(path => path, StringComparer.Ordinal));
        // Copying into a folder inside the source is refused, and reflection wraps the
        // InvalidDataException in a TargetInvocationException.
        var inside = Assert.Throws<TargetInvocationException>(() => copy.Invoke(null, [source, Path.Combine(source, "backup")]));
        Assert.IsType<InvalidDataException>(inside.InnerException);
    }

    [Fact]
    public void The_installation_files_script_keeps_personal_files_across_a_rollback()
    {
        var helper = Path.GetDirectoryName(Temp("x"))!;
        // The script and a C# source file are copied out of the installer assembly's manifest
        // resources into a temp folder, under the names the test uses.
        foreach (var (resource, name) in new[] { ("Cage.InstallationFiles.ps1", "installation-files.ps1"), ("Cage.VerifiedFileDeletion.cs", "verified-file-deletion.cs") })
            using (var stream = typeof(UpdateInstaller).Assembly.GetManifestResourceStream(resource)!)
            using (var file = File.Create(Path.Combine(helper, name)))
                stream.CopyTo(file);
        // pwsh is taken from a .tools folder five levels above the test output.
        var pwsh = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../.tools/pwsh"));
        var receipt = Path.Combine(helper, "Cage.cage-installation.json");
        (int Code, string Errors) Script(string operation, string source, string target, params string[] backup)
        {
            // Every run passes the same receipt file, and any extra arguments are appended after
            // -LegacyTarget.
            using var process = Process.Start(Backend.StartInfo(pwsh, ["-NoProfile", "-File", Path.Combine(helper, "installation-files.ps1"), "-Operation", operation, "-Source", source, "-Target", target, "-Receipt", receipt, "-LegacyTarget", .. backup]))!;
            _ = Backend.Drain(process.StandardOutput, default);
            // Standard error is read up to a limit of 4096 and returned as the failure reason.
            var errors = Backend.ReadLimited(process.StandardError, 4096, default);
            process.WaitForExit();
            return (process.ExitCode, errors.Result);
        }
        // Makes a folder whose Cage.exe holds the given text, with a manifest that lists that file
        // and its hash.
        string Installation(string folder, string program)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Cage.exe"), program);
            File.WriteAllText(Path.Combine(folder, "Cage.install-files.json"), JsonSerializer.Serialize(new { version = 1, files = new[] { new { path = "Cage.exe", sha256 = Sha256(Path.Combine(folder, "Cage.exe")) } } }));
            return folder;
        }

        var target = Installation(Path.Combine(helper, "Cage"), "new");
        // notes/mine.txt is not in the manifest, so it counts as a personal file the steps must
        // carry along.
        Directory.CreateDirectory(Path.Combine(target, "notes"));
        File.WriteAllText(Path.Combine(target, "notes", "mine.txt"), "personal");
        var staged = Installation(target + ".restore", "old");
        var failed = target + ".failed";
        // prepare records the staged folder in the receipt as stagePath.
        Assert.Equal(0, Script("prepare", target, staged, "-Backup", failed).Code);
        Assert.Equal(staged, Backend.Text(JsonDocument.Parse(File.ReadAllText(receipt)).RootElement, "stagePath"));
        // The current install is moved aside as the failed one, and move then carries its personal
        // files into the staged folder.
        Directory.Move(target, failed);
        Assert.Equal(0, Script("move", failed, staged).Code);
        Assert.True(File.Exists(Path.Combine(staged, "notes", "mine.txt")));
        // restore puts the personal files back into the failed folder, and a second move carries
        // them forward again.
        Assert.Equal(0, Script("restore", staged, failed).Code);
        Assert.Equal("personal", File.ReadAllText(Path.Combine(failed, "notes", "mine.txt")));
        Assert.Equal(0, Script("move", failed, staged).Code);
        Directory.Move(staged, target);
        // With staged renamed to target, cleanup removes both the failed folder and the receipt.
        Assert.Equal(0, Script("cleanup", failed, target).Code);
        Assert.False(Directory.Exists(failed) || File.Exists(receipt));
        Assert.Equal("personal", File.ReadAllText(Path.Combine(target, "notes", "mine.txt")));
        // With the failed folder gone, move exits non-zero and explains why on standard error.
        var (code, reason) = Script("move", failed, target);
        Assert.NotEqual(0, code);
        Assert.NotEmpty(reason);
    }
}
