// Stand-in for the Cage controller: the workbench server and app updates. Instead of the real
// environment, `serve VERSION` runs this same executable as a small HTML page on
// http://localhost:PORT/ and records itself in <LocalApplicationData>/Cage/controller/server.json
// ({pid, port, version}); controller/server.lock keeps desktop and prepare-update calls apart.
// Updates are offered from controller/update-source/*.exe and downloaded into Cage/updates/<guid>/.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Cage.Controller;

internal sealed class Server
{
    public int Pid { get; set; }
    public int Port { get; set; }
    public string Version { get; set; } = "";
    [JsonIgnore] public string Url => $"http://localhost:{Port}/";
}

internal static class Workbench
{
    private static string ServerFile => Path.Combine(Program.State, "server.json");

    /// <summary>ProductVersion of the Cage.exe beside this executable; "" when there is none.</summary>
    private static string CurrentVersion()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cage.exe");
        return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim() ?? "" : "";
    }

    public static object Desktop(bool existing, bool completeUpdate)
    {
        using var guard = Lock();
        var version = CurrentVersion();
        var server = Running();
        if (server is not null && server.Version != version)
        {
            if (existing) return new { status = "existing", url = server.Url };
            if (!completeUpdate)
                return new { status = "upgrade_pending", message = $"另一个版本（{(server.Version.Length == 0 ? "未知" : server.Version)}）的 Cage 工作台仍在运行。请选择“打开现有环境保存文件”保存工作，再选择“保存后停止环境并完成更新”。" };
            Stop(server);
            server = null;
        }
        return new { status = "ready", url = (server ?? Start(version)).Url };
    }

    public static object PrepareUpdate()
    {
        using var guard = Lock();
        if (Running() is { } server) Stop(server);
        return new { status = "prepared" };
    }

    private static Server? Read()
    {
        try { return JsonSerializer.Deserialize<Server>(File.ReadAllText(ServerFile), Program.Json); }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    /// <summary>The recorded server when it still runs; stale state is removed.</summary>
    private static Server? Running()
    {
        var server = Read();
        if (server is not null && Alive(server.Pid) && Accepts(server.Port)) return server;
        File.Delete(ServerFile);
        return null;
    }

    private static bool Alive(int pid)
    {
        try
        {
            // On Linux an exited server whose parent never reaps it stays a zombie that
            // GetProcessById still finds; its state letter in /proc tells it apart.
            var stat = $"/proc/{pid}/stat";
            if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(stat) && File.ReadAllText(stat) is var text && text.Substring(text.LastIndexOf(')') + 2, 1) is "Z" or "X") return false;
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { return false; }
    }

    private static bool Accepts(int port)
    {
        using var client = new TcpClient();
        try { return client.ConnectAsync(IPAddress.Loopback, port).Wait(2000) && client.Connected; }
        catch (AggregateException) { return false; }
    }

    /// <summary>Asks the server to stop and waits until its process has exited.</summary>
    private static void Stop(Server server)
    {
        var request = (HttpWebRequest)WebRequest.Create(server.Url + "shutdown");
        request.Proxy = null; request.Timeout = 5000;
        // A server that closes before answering is still judged by whether its process exits.
        try { using var response = request.GetResponse(); } catch (WebException) { }
        for (var deadline = DateTime.UtcNow.AddSeconds(20); Alive(server.Pid); Thread.Sleep(100))
            if (DateTime.UtcNow > deadline) throw new IOException("工作台未能在 20 秒内停止，请稍后重试");
        if (Read()?.Pid == server.Pid) File.Delete(ServerFile);
    }

    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int which);
    [DllImport("kernel32.dll")] private static extern bool SetHandleInformation(IntPtr handle, int mask, int flags);

    private static Server Start(string version)
    {
        // On Windows a redirected start lets the child inherit every inheritable handle, and this
        // process's own stdout is the caller's pipe: clearing the flag keeps the server from
        // holding that pipe open after desktop answers. Mono closes such descriptors itself.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            foreach (var which in new[] { -10, -11, -12 }) SetHandleInformation(GetStdHandle(which), 1, 0);
        // All three streams are redirected and never read: the server writes nothing, and must
        // not keep the caller's stdout open.
        var info = new ProcessStartInfo(typeof(Workbench).Assembly.Location, $"serve \"{version}\"")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info) ?? throw new IOException("无法启动工作台服务");
        for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; Thread.Sleep(100))
        {
            if (Read() is { } server && server.Pid == process.Id) return server;
            if (process.HasExited) throw new IOException("工作台服务启动后立即退出");
        }
        try { process.Kill(); } catch (InvalidOperationException) { }
        throw new IOException("工作台服务未能在 15 秒内启动");
    }

    /// <summary>Only one desktop or prepare-update call works on the server at a time; a file
    /// created exclusively works across processes under Windows and Mono alike.</summary>
    private static IDisposable Lock()
    {
        Directory.CreateDirectory(Program.State);
        var path = Path.Combine(Program.State, "server.lock");
        for (var deadline = DateTime.UtcNow.AddSeconds(45); ; Thread.Sleep(100))
        {
            try { return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow > deadline) throw new IOException("另一个工作台操作仍在进行，请稍后重试");
                // A holder needs at most 35 seconds, so an older lock was left by a crashed call.
                try { if (File.Exists(path) && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddMinutes(-1)) File.Delete(path); }
                catch (Exception stale) when (stale is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>`serve VERSION`: the workbench page until GET /shutdown.</summary>
    public static void Serve(string version)
    {
        using var listener = Listen(out var port);
        var pid = Process.GetCurrentProcess().Id;
        // Written only once listening, and through a temporary file, so readers never see a
        // half-written record or a port that does not answer yet.
        Directory.CreateDirectory(Program.State);
        var temporary = ServerFile + "." + pid;
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Server { Pid = pid, Port = port, Version = version }, Program.Json));
        File.Delete(ServerFile);
        File.Move(temporary, ServerFile);
        var page = Encoding.UTF8.GetBytes("<!DOCTYPE html>\n<html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>Cage 工作台</title></head>\n<body><h1>Cage 工作台</h1>\n" +
            $"<p>这是 Cage 控制器替身提供的页面，并非真实的工作环境。版本：{(version.Length == 0 ? "未知" : WebUtility.HtmlEncode(version))}</p></body></html>\n");
        try
        {
            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath;
                var (status, type, body) = path == "/shutdown" ? (200, "application/json", Encoding.UTF8.GetBytes("{\"status\":\"stopping\"}"))
                    : path is "/" or "/index.html" ? (200, "text/html; charset=utf-8", page)
                    : (404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("未找到"));
                context.Response.StatusCode = status; context.Response.ContentType = type; context.Response.ContentLength64 = body.Length;
                try { context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); }
                catch (Exception ex) when (ex is IOException or HttpListenerException) { }
                if (path == "/shutdown") return;
            }
        }
        finally { if (Read()?.Pid == pid) File.Delete(ServerFile); }
    }

    private static HttpListener Listen(out int port)
    {
        for (var attempt = 1; ; attempt++)
        {
            // The free port found here could be taken before HttpListener binds it, so a few
            // fresh ports are tried.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            try { listener.Start(); return listener; }
            catch (HttpListenerException) when (attempt < 5) { listener.Close(); }
        }
    }

    /// <summary>Numeric dotted version with build metadata dropped, padded to four parts.</summary>
    private static Version? Parse(string text)
    {
        var parts = text.Split('+')[0].Trim().Split('.');
        if (parts.Length > 4 || parts.Any(part => part.Length == 0 || part.Any(c => c is < '0' or > '9'))) return null;
        return System.Version.TryParse(string.Join(".", parts.Concat(Enumerable.Repeat("0", 4 - parts.Length))), out var version) ? version : null;
    }

    /// <summary>`app-update check|download`: JSON lines, as AppUpdater.Run reads them.</summary>
    public static void AppUpdate(string mode)
    {
        if (mode is not ("check" or "download")) throw new IOException("更新操作无效");
        Program.Print(new { phase = "checking", message = "正在检查更新" });
        var current = CurrentVersion();
        var source = Path.Combine(Program.State, "update-source");
        var newest = (Directory.Exists(source) ? Directory.GetFiles(source) : new string[0])
            .Where(path => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .Select(path => (path, version: FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim() ?? ""))
            .Where(item => Parse(item.version) is not null)
            .OrderByDescending(item => Parse(item.version)).FirstOrDefault();
        // Without a readable current version any offered installer counts as newer.
        if (newest.path is null || Parse(newest.version) <= (Parse(current) ?? new Version(0, 0, 0, 0)))
        {
            Program.Print(new { phase = "current", latestVersion = current, message = "Cage 已是最新版本" });
            return;
        }
        if (mode == "check")
        {
            Program.Print(new { phase = "available", latestVersion = newest.version, message = $"发现新版本 Cage {newest.version}" });
            return;
        }
        Program.Print(new { phase = "downloading", latestVersion = newest.version, message = $"正在下载 Cage {newest.version}" });
        // Each download gets a new folder, so an earlier archive still being verified is never replaced.
        var archive = Path.Combine(Program.Root, "updates", Guid.NewGuid().ToString(), Path.GetFileName(newest.path));
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        File.Copy(newest.path, archive);
        using var stream = File.OpenRead(archive);
        using var sha = SHA256.Create();
        var digest = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        Program.Print(new { phase = "downloaded", archivePath = archive, latestVersion = newest.version, sha256 = digest, message = $"已下载 Cage {newest.version}" });
    }
}
