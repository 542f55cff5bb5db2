/*
 * Checks UpdatePolicy's rules and Backend's controller process handling without a window. The
 * rules covered are which URLs count as the workbench, how versions compare, where downloads may
 * be written, how arguments and deadlines reach the controller, and how the log rotates. The
 * controller and lock tests touch the shared State folder. Being in the Cage collection keeps them
 * from running in parallel with the other window tests.
 */
using System.Diagnostics;
using static Cage.Windows.Tests.Harness;

namespace Cage.Windows.Tests;

/// <summary>The rules that the page, start-up and updates rest on: UpdatePolicy's and Backend's.</summary>
[Collection("Cage")]
public class PolicyTests
{
    [Fact]
    public void Only_http_localhost_with_its_port_is_the_workbench()
    {
        // Only http on localhost with an explicit port is accepted, and Port is read from it. Each
        // refused URL differs in scheme, host or port, or is empty.
        Assert.Equal(8123, UpdatePolicy.Entry("http://localhost:8123/app").Port);
        foreach (var url in new[] { "https://localhost:8123/", "http://127.0.0.1:8123/", "http://localhost/", "file:///c:/x", "" })
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.Entry(url));
        // Path and query do not matter; scheme, host and port must match the expected port.
        Assert.True(UpdatePolicy.IsWorkbench("http://localhost:8123/x?y", 8123));
        // Another port, another host, or no bootstrap yet (port 0): messages and navigation are refused.
        Assert.False(UpdatePolicy.IsWorkbench("http://localhost:8124/", 8123));
        Assert.False(UpdatePolicy.IsWorkbench("http://example.com:8123/", 8123));
        Assert.False(UpdatePolicy.IsWorkbench("http://localhost:8123/", 0));
    }

    [Fact]
    public void Versions_compare_as_dotted_numbers()
    {
        // Parts compare as numbers, so 10 beats 9 even though "1.10" sorts below "1.9" as text.
        // The next lines show the other cases: a shorter form is not newer than the same numbers
        // with a trailing zero, build metadata after + does not make a version newer, a
        // non-numeric part gives false, and any numeric version is newer than an empty one.
        Assert.True(UpdatePolicy.IsNewer("1.10.0", "1.9.9"));
        Assert.False(UpdatePolicy.IsNewer("1.2", "1.2.0"));
        Assert.False(UpdatePolicy.IsNewer("2.0.0+build.7", "2.0.0"));
        Assert.False(UpdatePolicy.IsNewer("2.x", "1.0"));
        Assert.True(UpdatePolicy.IsNewer("0.1", ""));
    }

    [Fact]
    public void Downloads_stay_in_a_folder_of_their_own_with_no_link_on_the_way()
    {
        var root = Path.Combine(Home, "downloads");
        var own = Path.Combine(root, "a", "setup.exe");
        // A file one folder below root comes back unchanged. A file directly in root, one outside
        // root, or a relative path each throws IOException.
        Assert.Equal(own, UpdatePolicy.DownloadPath(own, root));
        foreach (var path in new[] { Path.Combine(root, "setup.exe"), Path.Combine(Home, "setup.exe"), "a/setup.exe" })
            Assert.Throws<IOException>(() => UpdatePolicy.DownloadPath(path, root));

        Directory.CreateDirectory(Path.Combine(Home, "real"));
        Directory.CreateDirectory(root);
        // ln -s makes a symbolic link inside root. A path through it is refused even though, by
        // name, it stays under root.
        Process.Start("ln", $"-s {Path.Combine(Home, "real")} {Path.Combine(root, "link")}")!.WaitForExit();
        Assert.Throws<IOException>(() => UpdatePolicy.DownloadPath(Path.Combine(root, "link", "setup.exe"), root));
        // Parts that do not exist yet are fine.
        UpdatePolicy.PlainPath(Path.Combine(root, "later", "deeper"));
    }

    [Fact]
    public void The_controller_gets_each_argument_whole_and_a_deadline()
    {
        // Quotes, a space and a backslash in the file name check that the argument reaches the
        // controller as one piece.
        var file = Temp("a \"quoted\" name\\.txt", "x");
        var id = Guid.NewGuid().ToString();
        // The empty --connection value is passed as its own argument, and the file lands in the
        // local environment's desktop upload folder.
        var (code, result) = Backend.Json(["upload-files", "--json", "--connection", "", "desktop", id, file], default).GetAwaiter().GetResult();
        Assert.Equal((0, 1), (code, result.GetProperty("count").GetInt32()));
        Assert.True(File.Exists(Path.Combine(State, "environments", "local", "uploads", "desktop", id, Path.GetFileName(file))));

        (code, result) = Backend.Json(["no-such-command"], default).GetAwaiter().GetResult();
        // An unknown command exits with code 1 and names itself in the message.
        Assert.Equal(1, code);
        Assert.Contains("no-such-command", Backend.Text(result, "message"));

        // A controller that waits for another's lock outlives the deadline and is stopped.
        Directory.CreateDirectory(State);
        // An empty server.lock is enough to make prepare-update wait, and the 2-second deadline
        // then cancels it. The lock is deleted in finally so later tests are not held up.
        File.WriteAllText(Path.Combine(State, "server.lock"), "");
        try { Assert.ThrowsAny<OperationCanceledException>(() => Backend.Json(["prepare-update", "--json"], default, TimeSpan.FromSeconds(2)).GetAwaiter().GetResult()); }
        finally { File.Delete(Path.Combine(State, "server.lock")); }
    }

    [Fact]
    public void The_log_keeps_to_two_files_of_bounded_size()
    {
        var log = Path.Combine(Backend.Root, "cage-windows.log");
        Directory.CreateDirectory(Backend.Root);
        // 1 MiB plus one byte, one past the size limit.
        File.WriteAllText(log, new string('x', 1024 * 1024 + 1));
        Backend.Report("after the limit").Wait();
        // The whole old file moves to .1 untouched, and the new line starts a fresh log.
        Assert.Equal(1024 * 1024 + 1, new FileInfo(log + ".1").Length);
        Assert.EndsWith("after the limit" + Environment.NewLine, File.ReadAllText(log));
    }
}
