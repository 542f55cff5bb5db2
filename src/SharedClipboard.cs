/*
 * Bridges the Windows clipboard with a backend process that moves files, images and text across a
 * connection. Read sends the current file drop list out, or returns the clipboard image as PNG
 * base64 or its text. Write receives remote files into a local cache and puts them, an image or
 * text on the clipboard. Both capture the clipboard sequence number and a cancel generation first,
 * and drop their result if either changed during the awaits. Received cache directories are
 * tracked in shared static state and released by Collect, which runs on a one-second timer and
 * after each operation, once nothing references them.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Cage.Windows;

internal static class SharedClipboard
{
    /// <summary>
    /// Maps a cache id to the local paths received for it; filled by Write and from the backend's
    /// cached list.
    /// </summary>
    private static readonly Dictionary<string, string[]> copies = [];
    /// <summary>
    /// File lists that Read is currently sending; Collect keeps any cache directory these point
    /// into.
    /// </summary>
    private static readonly List<string[]> readers = [];
    /// <summary>
    /// Cache ids received by Write but not yet placed on the clipboard, so Collect cannot release
    /// them partway through a write.
    /// </summary>
    private static readonly HashSet<string> pending = [];
    private static readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// Incremented by Cancel; an in-flight Read or Write that later sees a different value drops
    /// its result.
    /// </summary>
    private static int generation;
    private static bool watching;
    /// <summary>
    /// Whether copies has been seeded from the backend list; it is reset when a receive fails, so
    /// the next Collect reloads the list.
    /// </summary>
    private static bool loaded;
    /// <summary>
    /// Stops Collect from running twice at once, since timer ticks and the finally blocks can start
    /// it while an earlier run is still awaiting.
    /// </summary>
    private static bool collecting;
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint GetClipboardSequenceNumber();
    public static void Cancel() => generation++;
    /// <summary>
    /// Returns the Win32 clipboard sequence number, which changes whenever the clipboard content
    /// changes; the first read also starts the polling timer that drives Collect.
    /// </summary>
    public static uint Revision
    {
        get
        {
            if (!watching)
            {
                watching = true;
                timer.Tick += async (_, _) => await Collect();
                timer.Start();
            }
            return GetClipboardSequenceNumber();
        }
    }
    /// <summary>
    /// Runs a cache action (list, release or publish) through the backend with a 10 second timeout
    /// and a 30 MB reply limit; a nonzero exit code becomes an IOException.
    /// </summary>
    private static async Task<JsonElement> Cache(string action, string id = "")
    {
        string request = JsonSerializer.Serialize(new { action, id });
        var reply = await Backend.Json(["clipboard-files", "--json", "cache", request], default, TimeSpan.FromSeconds(10), 30 * 1024 * 1024);
        if (reply.code != 0) throw new IOException("clipboard_cache_operation_failed");
        return reply.value;
    }
    /// <summary>
    /// A cached copy counts as in use when any selected path is its directory, lies inside it, or
    /// is an ancestor of it. For owned[0] = C:\c\a\f.txt the root is C:\c\a, so C:\c\a\f.txt and
    /// C:\c match, while C:\c\ab does not, because a separator is appended before the prefix test.
    /// </summary>
    private static bool References(string[] selected, string[] owned)
    {
        string root = Path.GetDirectoryName(owned[0])!;
        return selected.Any(path => Path.GetFullPath(path).Equals(root, StringComparison.OrdinalIgnoreCase) || Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || root.StartsWith(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Failures are swallowed, so the entry stays in copies and a later Collect tries again.
    /// </summary>
    private static async Task ReleaseLocal(string id)
    { try { await Cache("release", id); copies.Remove(id); } catch { } }
    private static async Task Collect()
    {
        if (collecting) return;
        collecting = true;
        try
        {
            if (!loaded)
            {
                var cached = await Cache("list");
                foreach (var selection in cached.GetProperty("selections").EnumerateArray())
                    copies.TryAdd(Backend.Text(selection, "cache_id"), selection.GetProperty("paths").EnumerateArray().Select(path => path.GetString()!).ToArray());
                loaded = true;
            }
            // Loops over a snapshot because ReleaseLocal removes entries from copies during the
            // loop; the clipboard is read again for each entry because it can change across the
            // awaits.
            foreach (var copy in copies.ToArray())
            {
                string[] referenced = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToArray() : [];
                if (pending.Contains(copy.Key) || References(referenced, copy.Value) ||
                    readers.Any(paths => References(paths, copy.Value))) continue;
                await ReleaseLocal(copy.Key);
            }
        }
        catch { }
        finally { collecting = false; }
    }
    private static async Task ReleaseRemote(string connection, string id, CancellationToken token)
    {
        var reply = await Backend.Json(["clipboard-files", "--json", "--connection", connection, "release", id], token, TimeSpan.FromSeconds(10));
        if (reply.code != 0) throw new IOException("clipboard_selection_release_failed");
    }
    /// <summary>
    /// The id must parse as a GUID before it is passed to the backend as an argument.
    /// </summary>
    public static async Task<object> Release(JsonElement request, CancellationToken token)
    {
        string id = Backend.Text(request, "files");
        if (!Guid.TryParse(id, out _)) throw new InvalidDataException("剪贴板文件标识无效");
        await ReleaseRemote(Backend.Text(request, "connection_id"), id, token);
        return new { ok = true };
    }
    public static async Task<object> Read(JsonElement request, CancellationToken token)
    {
        // Both values are taken before any await, so the later comparison catches a clipboard
        // change or a Cancel that happened during the send.
        uint revision = Revision;
        int capturedGeneration = generation;
        if (Clipboard.ContainsFileDropList())
        {
            var selected = Clipboard.GetFileDropList().Cast<string>().ToArray();
            // Registering the selection keeps Collect from releasing a cache directory whose files
            // are being sent back out.
            readers.Add(selected);
            try
            {
                var args = new List<string> { "clipboard-files", "--json", "--connection", Backend.Text(request, "connection_id"), "send" };
                args.AddRange(selected);
                var reply = await Backend.Json([.. args], token, TimeSpan.FromMinutes(30));
                if (reply.code != 0) throw new IOException(Backend.Text(reply.value, "message"));
                string files = Backend.Text(reply.value, "files");
                // The clipboard changed or was cancelled during the send. The remote selection is
                // released and skipped; the old revision tells the page to read again.
                if (capturedGeneration != generation || revision != Revision)
                {
                    try { await ReleaseRemote(Backend.Text(request, "connection_id"), files, default); } catch { }
                    return new { revision, skipped = true };
                }
                return new { revision, files };
            }
            finally { readers.Remove(selected); await Collect(); }
        }
        if (Clipboard.ContainsImage())
        {
            using var image = Clipboard.GetImage() ?? throw new IOException("无法读取剪贴板图片");
            // Width times height is computed as long so the product cannot overflow int; the
            // encoded PNG is also capped at 20 MB.
            if ((long)image.Width * image.Height > 40_000_000) throw new IOException("图片不能超过 4000 万像素");
            using var memory = new MemoryStream();
            image.Save(memory, ImageFormat.Png);
            if (memory.Length > 20 * 1024 * 1024) throw new IOException("图片不能超过 20 MB");
            return new { revision, png = Convert.ToBase64String(memory.ToArray()) };
        }
        // Returns an empty string when the clipboard holds no text.
        return new { revision, text = Clipboard.ContainsText() ? Clipboard.GetText() : "" };
    }
    public static async Task<object> Write(JsonElement request, CancellationToken token)
    {
        // Reading Revision here only makes sure the polling timer is running.
        _ = Revision;
        int currentGeneration = generation;
        string[]? received = null;
        string cache = "";
        if (Backend.Text(request, "files") is { Length: > 0 } id)
        {
            if (!Guid.TryParse(id, out _)) throw new InvalidDataException("剪贴板文件标识无效");
            // On any failure loaded is cleared before rethrowing, so the next Collect rebuilds
            // copies from the backend list.
            try
            {
                var final = await Backend.Json(["clipboard-files", "--json", "--connection", Backend.Text(request, "connection_id"), "receive", id], token, TimeSpan.FromMinutes(30));
                if (final.code != 0) throw new IOException(Backend.Text(final.value, "message"));
                received = final.value.GetProperty("paths").EnumerateArray().Select(value => value.GetString()!).ToArray();
                cache = Backend.Text(final.value, "cache_id");
                if (cache.Length != 0)
                {
                    // Marked pending so that a Collect during the remaining awaits keeps the
                    // freshly received directory.
                    copies[cache] = received;
                    pending.Add(cache);
                }
            }
            catch { loaded = false; throw; }
        }
        // The finally clears the pending mark and runs Collect, so a copy from a skipped or failed
        // write can then be released.
        try
        {
            // && binds tighter than ||, so the revision test applies only when the caller supplied
            // one. If Cancel ran or the clipboard has moved past that revision, the received copy
            // is released and the current revision is returned.
            if (currentGeneration != generation || request.TryGetProperty("revision", out var supplied) && supplied.GetUInt32() != Revision)
            {
                if (cache.Length != 0) await ReleaseLocal(cache);
                return new { revision = Revision, skipped = true };
            }
            else if (received is not null)
            {
                var drop = new StringCollection();
                drop.AddRange(received);
                Clipboard.SetFileDropList(drop);
            }
            else if (Backend.Text(request, "png") is { Length: > 0 } encoded)
            {
                // The decoded byte size is checked before the image is parsed.
                byte[] bytes = Convert.FromBase64String(encoded);
                if (bytes.Length > 20 * 1024 * 1024) throw new InvalidDataException("图片不能超过 20 MB");
                using var memory = new MemoryStream(bytes);
                using var image = Image.FromStream(memory);
                if ((long)image.Width * image.Height > 40_000_000) throw new InvalidDataException("图片不能超过 4000 万像素");
                Clipboard.SetImage(image);
            }
            else if (request.TryGetProperty("text", out var text))
            {
                string value = text.GetString() ?? "";
                if (System.Text.Encoding.UTF8.GetByteCount(value) > 2 * 1024 * 1024) throw new InvalidDataException("文本不能超过 2 MB");
                // An empty string clears the clipboard instead of setting empty text.
                if (value.Length == 0) Clipboard.Clear(); else Clipboard.SetText(value);
            }
            else throw new InvalidDataException("剪贴板格式无效");
            // Read straight after the write, so the returned revision is the one this write
            // produced.
            uint writtenRevision = Revision;
            // Publishing happens only once the files are on the clipboard, and a publish failure
            // does not fail the write.
            if (cache.Length != 0) { try { await Cache("publish", cache); } catch { } }
            return new { revision = writtenRevision };
        }
        finally { pending.Remove(cache); await Collect(); }
    }
}
