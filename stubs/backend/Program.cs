// Stand-in for the Cage controller, the command-line program Cage.exe runs beside itself. This file
// reads the arguments, prints the one JSON answer and does the file work of an environment. All
// state lives under <LocalApplicationData>/Cage/controller: environments/<connection>/ holds
// desktop/<id>/, downloads/<id>/, uploads/<target>/<id>/, clipboard/<guid>/ and share.json;
// host/<id>/ holds copies brought out to the host; clipboard-cache/<cache_id>/ holds the front
// end's clipboard copies. The environment itself (VMs, guest desktop, cloud) is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cage.Controller;

internal static class Program
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cage");
    public static readonly string State = Path.Combine(Root, "controller");
    // Relaxed escaping keeps the Chinese messages readable; camelCase gives server.json its
    // pid/port/version names.
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        try { return Run(args); }
        catch (Exception ex)
        {
            var message = ex.Message.Any(c => c is >= '\u4e00' and <= '\u9fff') ? ex.Message : "Cage 后台操作失败：" + ex.Message;
            // The server's stdout has no reader once desktop returns, so a failed write is ignored.
            try { Print(new { message }); } catch (IOException) { }
            return 1;
        }
    }

    public static void Print(object value)
    {
        Console.Out.Write(JsonSerializer.Serialize(value, Json) + "\n");
        Console.Out.Flush();
    }

    private static int Run(string[] args)
    {
        if (args.Length == 0) throw new IOException("缺少后台命令");
        var flags = new HashSet<string>();
        var rest = new List<string>();
        var connection = "local";
        for (var i = 1; i < args.Length; i++)
        {
            if (args[i] == "--connection" && i + 1 < args.Length) connection = args[++i].Length == 0 ? "local" : args[i];
            else if (args[i] is "--json" or "--existing" or "--complete-update" or "--stop") flags.Add(args[i]);
            else rest.Add(args[i]);
        }
        string Arg(int index) => index < rest.Count && rest[index].Length != 0 ? rest[index] : throw new IOException("后台命令缺少参数");
        string Env() => Path.Combine(State, "environments", Name(connection, "连接标识无效"));

        object answer;
        switch (args[0])
        {
            case "serve": Workbench.Serve(rest.FirstOrDefault() ?? ""); return 0;
            case "desktop": answer = Workbench.Desktop(flags.Contains("--existing"), flags.Contains("--complete-update")); break;
            case "prepare-update": answer = Workbench.PrepareUpdate(); break;
            case "app-update": Workbench.AppUpdate(Arg(0)); return 0;
            case "diagnostics": answer = Diagnostics(Env(), Path.GetFullPath(Arg(0))); break;
            case "share-project": answer = Share(Env(), Arg(0), Arg(1)); break;
            case "upload-files": answer = Upload(Env(), Arg(0), Arg(1), rest.Skip(2).ToList()); break;
            case "desktop-file": answer = new { path = CopyOut(Single(Path.Combine(Env(), "desktop", Name(Arg(0), "找不到桌面文件")), "找不到桌面文件"), Arg(0)) }; break;
            case "browser-file": answer = BrowserFile(Env(), Arg(0), Arg(1), Arg(0) == "save" ? Arg(2) : ""); break;
            case "clipboard-files" when Arg(0) == "cache": answer = Cache(Arg(1)); break;
            case "clipboard-files": answer = Clipboard(Env(), Arg(0), rest.Skip(1).ToList()); break;
            default: throw new IOException("未知的后台命令：" + args[0]);
        }
        Print(answer);
        return 0;
    }

    /// <summary>Ids become folder names, so only plain letters, digits, '_' and '-' pass.</summary>
    private static string Name(string value, string message) => Regex.IsMatch(value, @"\A[A-Za-z0-9_-]+\z") ? value : throw new IOException(message);

    /// <summary>The one file kept in an id folder of the environment.</summary>
    private static string Single(string folder, string message)
    {
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        return files.Length == 1 ? files[0] : throw new IOException(message);
    }

    /// <summary>Brings a guest file out to host/&lt;id&gt;/, where the host can open it.</summary>
    private static string CopyOut(string source, string id)
    {
        var target = Path.Combine(State, "host", id, Path.GetFileName(source));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
        return target;
    }

    /// <summary>Copies a file, or a folder with its contents, into folder; clipboard drop lists may name folders.</summary>
    private static string CopyEntry(string source, string folder)
    {
        var target = Path.Combine(folder, Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        if (File.Exists(source)) { File.Copy(source, target, true); return target; }
        if (!Directory.Exists(source)) throw new IOException("找不到要复制的文件：" + source);
        Directory.CreateDirectory(target);
        foreach (var entry in Directory.GetFileSystemEntries(source)) CopyEntry(entry, target);
        return target;
    }

    private static string[] Entries(string folder) => Directory.GetFileSystemEntries(folder).OrderBy(path => path, StringComparer.Ordinal).ToArray();

    private static object Diagnostics(string environment, string path)
    {
        using (var zip = new ZipArchive(new FileStream(path, FileMode.Create), ZipArchiveMode.Create))
        {
            var logs = Directory.Exists(Root) ? Directory.GetFiles(Root) : new string[0];
            foreach (var log in logs.Where(file => Path.GetFileName(file) is var name && (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || name.IndexOf(".log.", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                // The front end may still be writing its log, so it is read with sharing allowed.
                using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var entry = zip.CreateEntry("logs/" + Path.GetFileName(log)).Open();
                source.CopyTo(entry);
            }
            var server = Path.Combine(State, "server.json");
            if (File.Exists(server)) zip.CreateEntryFromFile(server, "controller/server.json");
            var listing = new StringBuilder();
            if (!Directory.Exists(environment)) listing.AppendLine("（环境文件夹尚不存在）");
            else
                foreach (var file in Directory.GetFiles(environment, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
                    listing.AppendLine(file.Substring(environment.Length + 1).Replace('\\', '/') + "\t" + new FileInfo(file).Length);
            using var writer = new StreamWriter(zip.CreateEntry($"controller/environment-{Path.GetFileName(environment)}.txt").Open(), new UTF8Encoding(false));
            writer.Write(listing);
        }
        return new { path, size = new FileInfo(path).Length };
    }

    private static object Share(string environment, string mode, string folder)
    {
        if (mode is not ("read" or "write")) throw new IOException("共享方式无效");
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder)) throw new IOException("要共享的项目文件夹不存在");
        Directory.CreateDirectory(environment);
        File.WriteAllText(Path.Combine(environment, "share.json"), JsonSerializer.Serialize(new { path = folder, mode }, Json), new UTF8Encoding(false));
        return new { path = folder, mode };
    }

    private static object Upload(string environment, string target, string targetId, List<string> paths)
    {
        if (target is not ("browser" or "desktop" or "terminal")) throw new IOException("文件上传目标无效");
        if (paths.Count == 0) throw new IOException("没有要上传的文件");
        var folder = Path.Combine(environment, "uploads", target, Name(targetId, "文件上传目标无效"));
        // Every file is checked first, so a missing one does not leave half an upload behind.
        foreach (var path in paths.Where(path => !File.Exists(path))) throw new IOException("找不到要上传的文件：" + path);
        Directory.CreateDirectory(folder);
        foreach (var path in paths) File.Copy(path, Path.Combine(folder, Path.GetFileName(path)), true);
        return new { count = paths.Count, bytes = paths.Sum(path => new FileInfo(path).Length) };
    }

    private static object BrowserFile(string environment, string operation, string downloadId, string destination)
    {
        if (operation is not ("save" or "open" or "reveal")) throw new IOException("下载操作无效");
        var file = Single(Path.Combine(environment, "downloads", Name(downloadId, "找不到浏览器下载的文件")), "找不到浏览器下载的文件");
        if (operation != "save") return new { path = CopyOut(file, downloadId) };
        // The stand-in has no host shell to open or reveal with; the host copy is what it can give.
        destination = Path.GetFullPath(destination);
        File.Copy(file, destination, true);
        return new { path = destination };
    }

    /// <summary>The front end's own clipboard copies: list, release and publish by cache id.</summary>
    private static object Cache(string requestText)
    {
        JsonDocument request;
        try { request = JsonDocument.Parse(requestText); }
        catch (JsonException) { throw new IOException("剪贴板缓存请求无效"); }
        using var _ = request;
        var action = request.RootElement.TryGetProperty("action", out var a) ? a.GetString() : null;
        var cache = Path.Combine(State, "clipboard-cache");
        if (action == "list")
        {
            var selections = new List<object>();
            foreach (var folder in Directory.Exists(cache) ? Entries(cache).Where(Directory.Exists) : new string[0])
            {
                var paths = Entries(folder);
                // SharedClipboard finds a copy's folder from its first path, so an empty copy can
                // never be tracked and is removed instead of listed.
                if (paths.Length == 0) { Directory.Delete(folder, true); continue; }
                selections.Add(new { cache_id = Path.GetFileName(folder), paths });
            }
            return new { selections };
        }
        var id = Name(request.RootElement.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "", "剪贴板缓存标识无效");
        var target = Path.Combine(cache, id);
        switch (action)
        {
            case "release":
                if (Directory.Exists(target)) Directory.Delete(target, true);
                return new { ok = true };
            case "publish":
                if (!Directory.Exists(target)) throw new IOException("找不到剪贴板缓存");
                return new { cache_id = id, paths = Entries(target) };
            default: throw new IOException("剪贴板缓存操作无效");
        }
    }

    /// <summary>Clipboard file copies exchanged with the environment of a connection.</summary>
    private static object Clipboard(string environment, string action, List<string> rest)
    {
        if (action == "send")
        {
            if (rest.Count == 0) throw new IOException("没有要复制的文件");
            var id = Guid.NewGuid().ToString();
            var folder = Path.Combine(environment, "clipboard", id);
            Directory.CreateDirectory(folder);
            try { foreach (var path in rest) CopyEntry(path, folder); }
            catch { Directory.Delete(folder, true); throw; }
            return new { files = id };
        }
        if (rest.Count == 0 || !Guid.TryParse(rest[0], out var guid)) throw new IOException("剪贴板文件标识无效");
        var source = Path.Combine(environment, "clipboard", guid.ToString());
        if (!Directory.Exists(source)) throw new IOException("找不到剪贴板文件");
        switch (action)
        {
            case "receive":
                var cacheId = Guid.NewGuid().ToString("N");
                var cache = Path.Combine(State, "clipboard-cache", cacheId);
                Directory.CreateDirectory(cache);
                return new { paths = Entries(source).Select(path => CopyEntry(path, cache)).ToArray(), cache_id = cacheId };
            case "release":
                Directory.Delete(source, true);
                return new { ok = true };
            default: throw new IOException("剪贴板操作无效");
        }
    }
}
