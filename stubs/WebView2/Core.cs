// Stand-in for the Edge WebView2 runtime (Microsoft.Web.WebView2.Core), which cannot run on this OS.
// It keeps only the members Cage uses. It renders no page and runs no JavaScript: Navigate fetches
// the address over HTTP just to report success or the kind of failure, scripts and posted messages
// are recorded for tests, and SendFromPage plays the page's side of the web-message bridge.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    internal CoreWebView2Environment() { }

    public string BrowserVersionString => "stand-in";

    public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs>? BrowserProcessExited;

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        // The real runtime creates the user data folder, so callers may rely on it existing.
        if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    internal void OnBrowserProcessExited() => BrowserProcessExited?.Invoke(this, new CoreWebView2BrowserProcessExitedEventArgs());
}

public sealed class CoreWebView2
{
    // One client for all cores, as HttpClient is meant to be shared; 30 s stands in for the
    // browser's own load timeout.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Control control;
    private readonly SynchronizationContext? ui;
    private readonly List<string> documentScripts = new(), executed = new(), posted = new();
    private bool closed;

    internal CoreWebView2(Control control, CoreWebView2Environment environment, SynchronizationContext? ui)
    { this.control = control; Environment = environment; this.ui = ui; }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; } = new();
    public CoreWebView2Environment Environment { get; }
    internal Uri? Source { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    // There is no page to open windows, start downloads, ask permissions or crash, so these are
    // never raised; empty accessors say so without "never used" warnings.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting { add { } remove { } }
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested { add { } remove { } }
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }

    /// <summary>What the app sent with PostWebMessageAsJson, in order.</summary>
    public IReadOnlyList<string> PostedMessages { get { lock (posted) return posted.ToArray(); } }
    /// <summary>What the app passed to ExecuteScriptAsync, in order.</summary>
    public IReadOnlyList<string> ExecutedScripts { get { lock (executed) return executed.ToArray(); } }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
    {
        lock (documentScripts) { documentScripts.Add(script); return Task.FromResult(documentScripts.Count.ToString()); }
    }

    public Task<string> ExecuteScriptAsync(string script)
    {
        lock (executed) executed.Add(script);
        // The JSON the runtime answers for a script whose value is undefined.
        return Task.FromResult("null");
    }

    public void PostWebMessageAsJson(string json) { lock (posted) posted.Add(json); }

    public void Navigate(string uri)
    {
        var target = new Uri(uri);
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = target;
        _ = LoadAsync(target);
    }

    /// <summary>Plays the page: raises WebMessageReceived as if the current document posted json.</summary>
    public void SendFromPage(string json) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source?.AbsoluteUri ?? "", json));

    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream stream)
    {
        try
        {
            // Nothing renders a page, so the preview is whatever the control itself paints.
            using var bitmap = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height));
            control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(stream, format == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            return Task.CompletedTask;
        }
        catch (Exception ex) { return Task.FromException(ex); }
    }

    // After the control is disposed a load still in flight must not raise events on it.
    internal void Close() => closed = true;

    private async Task LoadAsync(Uri target)
    {
        CoreWebView2NavigationCompletedEventArgs result;
        try
        {
            // ConfigureAwait(false) keeps the fetch off the UI thread; only the event goes back to it.
            using var response = await Http.GetAsync(target).ConfigureAwait(false);
            result = new(response.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown);
        }
        catch (Exception ex) { result = new(false, Classify(ex)); }
        void Raise(object? _) { if (!closed) NavigationCompleted?.Invoke(this, result); }
        if (ui is null) Raise(null); else ui.Post(Raise, null);
    }

    // Maps what HttpClient throws on .NET Framework/Mono to the browser's error kinds: a timeout
    // cancels the request; transport failures are HttpRequestException wrapping a WebException
    // (.NET Framework) or IOException (Mono) and, deeper, the SocketException naming the cause.
    // A bare IOException on Mono means the server closed the connection without a whole answer.
    private static CoreWebView2WebErrorStatus Classify(Exception ex)
    {
        if (ex is OperationCanceledException) return CoreWebView2WebErrorStatus.Timeout;
        var status = CoreWebView2WebErrorStatus.Unknown;
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is WebException web && status == CoreWebView2WebErrorStatus.Unknown)
                status = web.Status switch
                {
                    WebExceptionStatus.ConnectFailure or WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.CannotConnect,
                    WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                    WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure or WebExceptionStatus.SendFailure
                        or WebExceptionStatus.KeepAliveFailure => CoreWebView2WebErrorStatus.ConnectionAborted,
                    _ => CoreWebView2WebErrorStatus.Unknown,
                };
            if (e is IOException && status == CoreWebView2WebErrorStatus.Unknown) status = CoreWebView2WebErrorStatus.ConnectionAborted;
            if (e is SocketException socket)
                return socket.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.NetworkUnreachable
                        or SocketError.HostNotFound => CoreWebView2WebErrorStatus.CannotConnect,
                    SocketError.TimedOut => CoreWebView2WebErrorStatus.Timeout,
                    SocketError.ConnectionReset => CoreWebView2WebErrorStatus.ConnectionReset,
                    SocketError.ConnectionAborted => CoreWebView2WebErrorStatus.ConnectionAborted,
                    _ => status,
                };
        }
        return status;
    }
}

// The real runtime throws this when it is not installed; the stand-in never does.
public sealed class WebView2RuntimeNotFoundException : Exception { }

public sealed class CoreWebView2Settings
{
    // The runtime's defaults; the stand-in only stores them.
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
}

public sealed class CoreWebView2Profile
{
    public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
}

public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, ConnectionAborted, ConnectionReset }
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

public sealed class CoreWebView2NavigationStartingEventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
    { IsSuccess = isSuccess; WebErrorStatus = status; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs { internal CoreWebView2NewWindowRequestedEventArgs() { } public bool Handled { get; set; } }
public sealed class CoreWebView2DownloadStartingEventArgs { internal CoreWebView2DownloadStartingEventArgs() { } public bool Cancel { get; set; } }
public sealed class CoreWebView2PermissionRequestedEventArgs { internal CoreWebView2PermissionRequestedEventArgs() { } public CoreWebView2PermissionState State { get; set; } }
public sealed class CoreWebView2ProcessFailedEventArgs { internal CoreWebView2ProcessFailedEventArgs() { } public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } }
public sealed class CoreWebView2BrowserProcessExitedEventArgs { internal CoreWebView2BrowserProcessExitedEventArgs() { } }
