/*
 * Drives the page's native requests through a ready MainWindow and checks the replies. Each test
 * sends a JSON action and reads either its result or its error text. For actions that open a host
 * dialog, the test answers the dialog first and then reads the reply by its request id. Guest
 * files are written under the local environment's folder so that desktop and download actions have
 * something to find. xUnit makes a new instance for each test, so each test gets its own window,
 * which Dispose closes.
 */
using System.Collections.Specialized;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using static Cage.Windows.Tests.Harness;

namespace Cage.Windows.Tests;

/// <summary>The page's file, clipboard and other requests through MainWindow's bridge.</summary>
[Collection("Cage")]
public sealed class PageRequestTests : IDisposable
{
    private readonly MainWindow window = Ready();
    /// <summary>
    /// The local environment's state folder, where guest files, uploads, clipboard copies and
    /// share.json are looked for.
    /// </summary>
    private static string Environment => Path.Combine(State, "environments", "local");

    public void Dispose() => Close(window);

    /// <summary>
    /// Returns the reply's result property, or throws with the reply's error text, so a failing
    /// test shows the bridge's message instead of a missing-property error.
    /// </summary>
    private JsonElement Result(object request) => Ask(window, request) is var reply && reply.TryGetProperty("result", out var result) ? result : throw new InvalidOperationException(Error(reply));

    /// <summary>
    /// Send returns the request id without waiting. The dialog the request opens is then answered
    /// with value, where null cancels as the diagnostics test shows, and the reply is looked up by
    /// that id. The whole reply is returned, so callers read result or Error themselves.
    /// </summary>
    private JsonElement Answered(object request, string? value)
    {
        var id = Send(window, request);
        Answer(value);
        return Reply(Core(window), id);
    }

    /// <summary>
    /// Writes one file into a new GUID-named folder under the environment's desktop or downloads
    /// folder and returns the GUID, which is the id that page requests use to name the file.
    /// </summary>
    private static string Guest(string folder, string name, string text)
    {
        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.Combine(Environment, folder, id));
        File.WriteAllText(Path.Combine(Environment, folder, id, name), text);
        return id;
    }

    [Fact]
    public void Diagnostics_and_a_shared_project_go_through_their_dialogs()
    {
        // Reporting first puts an entry in the log, so the export has a log file to pack.
        Backend.Report("diagnostics entry");
        var zip = Path.Combine(Home, "export", "cage-diagnostics.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        // The save dialog is answered with the zip path, and the reply's size must equal the
        // length of the file that was written.
        var result = Answered(new { action = "exportDiagnostics" }, zip).GetProperty("result");
        Assert.Equal(new FileInfo(zip).Length, result.GetProperty("size").GetInt64());
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Contains(archive.Entries, entry => entry.FullName == "logs/cage-windows.log");
        // Answering the dialog with null is a cancel, which the reply marks as cancelled rather
        // than as an error.
        Assert.True(Answered(new { action = "exportDiagnostics" }, null).GetProperty("result").GetProperty("cancelled").GetBoolean());

        // The delete mode is refused before any dialog opens, so a plain Ask is enough here.
        Assert.Equal("请在云端工作台重新选择项目", Error(Ask(window, new { action = "shareLocalProject", connection_id = "local", mode = "delete" })));
        // An empty answer to the folder dialog falls back to the user's Personal (Documents)
        // folder, and the chosen mode is written into share.json.
        var shared = Answered(new { action = "shareLocalProject", connection_id = "local", mode = "write" }, "").GetProperty("result");
        Assert.Equal(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), shared.GetProperty("path").GetString());
        Assert.Contains("write", File.ReadAllText(Path.Combine(Environment, "share.json")));
    }

    [Fact]
    public void Guest_desktop_files_and_browser_downloads_come_out_to_the_host()
    {
        // The name has non-ASCII characters, and the file must still be readable at the host path
        // the action returns.
        var file = Guest("desktop", "报告.txt", "desktop");
        Assert.Equal("desktop", File.ReadAllText(Result(new { action = "desktopFileAction", id = file }).GetProperty("path").GetString()!));
        // An id with path parts is refused as invalid, while a well-formed GUID with no folder
        // behind it gets a not-found message instead.
        Assert.Equal("文件打开标识无效", Error(Ask(window, new { action = "desktopFileAction", id = "../x" })));
        Assert.Contains("找不到桌面文件", Error(Ask(window, new { action = "desktopFileAction", id = Guid.NewGuid() })));

        var download = Guest("downloads", "data.csv", "1,2");
        // The reveal operation returns the host path of the download's file.
        Assert.Equal("1,2", File.ReadAllText(Result(new { action = "browserDownloadAction", id = download, operation = "reveal" }).GetProperty("path").GetString()!));
        var destination = Path.Combine(Home, "saved.csv");
        // The suggested name carries ../, yet the copy lands at the path the save dialog returns,
        // here destination.
        Answered(new { action = "saveBrowserDownload", id = download, name = "../data.csv" }, destination);
        Assert.Equal("1,2", File.ReadAllText(destination));
        // The delete operation is not accepted.
        Assert.Equal("下载操作无效", Error(Ask(window, new { action = "browserDownloadAction", id = download, operation = "delete" })));
        // An open on an unknown id fails; only a non-empty message is checked.
        Assert.NotEmpty(Error(Ask(window, new { action = "browserDownloadAction", id = Guid.NewGuid(), operation = "open" })));
    }

    [Fact]
    public void A_host_file_selection_uploads_once_to_a_valid_target()
    {
        // The space in the name must survive both the selection and the upload.
        var chosen = Temp("notes v2.txt", "chosen");
        // The reply carries a selection token and a Length count, and the upload names the token
        // rather than the path.
        var selection = Answered(new { action = "chooseUploadFiles", multiple = false }, chosen).GetProperty("result");
        Assert.Equal(1, selection.GetProperty("Length").GetInt32());
        // upload is an anonymous type, so the with expression below copies it with only target
        // changed.
        var upload = new { action = "uploadHostFiles", target = "browser", id = Guid.NewGuid().ToString(), selection = selection.GetProperty("selection").GetString() };
        // A bad target is refused before the selection is used.
        Assert.Equal("文件上传目标无效", Error(Ask(window, upload with { target = "printer" })));
        // Uploaded files land under uploads/<target>/<id>/ with their original names.
        Assert.Equal(1, Result(upload).GetProperty("count").GetInt32());
        Assert.Equal("chosen", File.ReadAllText(Path.Combine(Environment, "uploads", "browser", upload.id, "notes v2.txt")));
        // The selection token works once: sending the same upload again finds it expired.
        Assert.Equal("文件选择已过期，请重新复制或选择文件", Error(Ask(window, upload)));

        // Files copied on the host become a selection too; folders are refused.
        var copied = Temp("copied.txt", "copied");
        // The clipboard is set through Ui, since Windows Forms clipboard access needs an STA
        // thread.
        Ui(() => Clipboard.SetFileDropList(new StringCollection { copied }));
        var fromClipboard = Result(new { action = "clipboardReadContent" }).GetProperty("selection").GetString();
        // The terminal target takes a 16-hex-digit id rather than a GUID.
        Assert.Equal(1, Result(new { action = "uploadHostFiles", target = "terminal", id = "0123456789abcdef", selection = fromClipboard }).GetProperty("count").GetInt32());
        // Home is a folder, so reading this drop list is refused.
        Ui(() => Clipboard.SetFileDropList(new StringCollection { Home }));
        Assert.Equal("请选择普通文件，暂不支持文件夹或链接", Error(Ask(window, new { action = "clipboardReadContent" })));
    }

    [Fact]
    public void Clipboard_requests_read_and_write_the_host_clipboard()
    {
        // The write replies true, and both the plain read and the content read return the
        // non-ASCII text unchanged.
        Assert.True(Result(new { action = "clipboardWrite", text = "你好" }).GetBoolean());
        Assert.Equal("你好", Result(new { action = "clipboardRead" }).GetString());
        Assert.Equal("你好", Result(new { action = "clipboardReadContent" }).GetProperty("text").GetString());
        // An empty string is accepted and reads back as empty.
        Result(new { action = "clipboardWrite", text = "" });
        Assert.Equal("", Result(new { action = "clipboardRead" }).GetString());

        // A copy sent into the environment is released there.
        var (_, sent) = Backend.Json(["clipboard-files", "--json", "--connection", "local", "send", Temp("a.txt")], default).GetAwaiter().GetResult();
        // The controller is asked directly to send a host file into the environment, and its JSON
        // reply names the files entry that release then takes.
        var files = Backend.Text(sent, "files");
        Assert.True(Result(new { action = "clipboardSyncRelease", connection_id = "local", files }).GetProperty("ok").GetBoolean());
        // Release removes the environment's clipboard/<files> folder.
        Assert.False(Directory.Exists(Path.Combine(Environment, "clipboard", files)));
        // A files value that is not a well-formed id is refused.
        Assert.Equal("剪贴板文件标识无效", Error(Ask(window, new { action = "clipboardSyncRelease", files = "x" })));
        Assert.True(Result(new { action = "clipboardSyncCancel" }).GetBoolean());

        // Revision, sync read and sync write start at Windows' clipboard sequence number.
        foreach (var action in new[] { "clipboardRevision", "clipboardSyncRead", "clipboardSyncWrite" })
            Assert.Contains("GetClipboardSequenceNumber", Error(Ask(window, new { action, text = "x" })));
    }

    [Fact]
    public void Themes_are_checked_for_size_encoding_and_format()
    {
        // A minimal theme with the accepted format name and version 1.
        var theme = "{\"format\":\"cage-theme\",\"version\":1,\"name\":\"夜\"}";
        // Version 2 is refused, and so is another format name.
        Assert.Equal("主题文件格式无效", Error(Ask(window, new { action = "exportTheme", text = "{\"format\":\"cage-theme\",\"version\":2}" })));
        Assert.Equal("主题文件格式无效", Error(Ask(window, new { action = "exportTheme", text = "{\"format\":\"other\",\"version\":1}" })));
        // 262145 characters is 256 × 1024 + 1, the first size past the limit.
        Assert.Equal("主题文件不能超过 256 KB", Error(Ask(window, new { action = "exportTheme", text = new string('x', 262145) })));
        var exported = Path.Combine(Home, "night.json");
        // The save dialog is answered with exported. The reply is true, and the file holds the
        // text unchanged.
        Assert.True(Answered(new { action = "exportTheme", text = theme, filename = "night.json" }, exported).GetProperty("result").GetBoolean());
        Assert.Equal(theme, File.ReadAllText(exported));

        Assert.Equal(theme, Answered(new { action = "importTheme" }, exported).GetProperty("result").GetString());
        // 0xff is never valid in UTF-8, so the import fails; only a non-empty error is checked.
        File.WriteAllBytes(exported, [0x7b, 0xff, 0x7d]);
        Assert.NotEmpty(Error(Answered(new { action = "importTheme" }, exported)));
        // 262145 spaces put the file one byte past 256 KB, which gets the size message rather than
        // a format error.
        File.WriteAllText(exported, new string(' ', 262145));
        Assert.Equal("主题文件不能超过 256 KB", Error(Answered(new { action = "importTheme" }, exported)));
    }

    [Fact]
    public void Other_page_requests_keep_to_what_they_allow()
    {
        // Cancelling the folder dialog yields an empty string, not an error.
        Assert.Equal("", Answered(new { action = "chooseFolder", purpose = "environmentStorage" }, null).GetProperty("result").GetString());
        var iso = Temp("win11.iso");
        // The path picked in the media dialog comes back unchanged.
        Assert.Equal(iso, Answered(new { action = "chooseGuestMedia" }, iso).GetProperty("result").GetString());
        Assert.Equal("未知的安装参考页面", Error(Ask(window, new { action = "guestInstallReference", kind = "other" })));
        Assert.Equal("此平台暂不支持快捷登录", Error(Ask(window, new { action = "accountDevice", operation = "login" })));

        var owner = Guid.NewGuid().ToString();
        // Each of the next three calls changes one thing from the valid activation below: an owner
        // that is not a GUID, x of 40000, or a caret for an owner never activated. Each replies
        // false rather than failing.
        Assert.False(Result(new { action = "remoteInput", owner = "x", operation = "activate", x = 1, y = 1, height = 20 }).GetBoolean());
        Assert.False(Result(new { action = "remoteInput", owner, operation = "activate", x = 40000, y = 1, height = 20 }).GetBoolean());
        Assert.False(Result(new { action = "remoteInput", owner = Guid.NewGuid(), operation = "caret", x = 1, y = 1, height = 20 }).GetBoolean());
        // A valid activation goes on to Windows' IME calls.
        Assert.Contains("imm32", Error(Ask(window, new { action = "remoteInput", owner, operation = "activate", x = 1, y = 1, height = 20 })));
        // AltGr, which Windows reports as Control with Alt, is left to the edit to type its character.
        var input = Field(window, "nativeInput")!;
        // 0x100 is WM_KEYDOWN. A false return means Ctrl+Alt+Q is not taken as a command key and
        // goes on to the edit.
        Assert.False((bool)Ui(() => Call(input, "ProcessCmdKey", System.Windows.Forms.Message.Create(nint.Zero, 0x100, nint.Zero, nint.Zero), Keys.Control | Keys.Alt | Keys.Q))!);
    }
}
