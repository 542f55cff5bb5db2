/*
 * Hosts a WebView2 workbench in a WinForms window that may only navigate to the localhost URL
 * returned by the backend, and bridges the page's requests to native dialogs, the clipboard and
 * backend commands. On Shown, Initialize creates the browser, locks down its settings and injects
 * the bridge script, then calls Bootstrap, which runs "desktop --json", records the URL's port in
 * expectedPort and navigates there. The page calls window.webkit.messageHandlers.cage.postMessage;
 * Receive dispatches on the request's action and replies with the request id, while Script pushes
 * native events the other way. Closing the window only hides it to the tray until allowQuit is
 * set. In smoke-test runs, CompleteSmoke writes a JSON result file and closes the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cage.Windows;

internal sealed class MainWindow : Form
{
    /// <summary>
    /// Injected only when Program.SmokeOutput is set; it stores up to 8 page errors in a
    /// non-writable window.__cageSmokeErrors array, which CompleteSmoke reads. scrub replaces the
    /// current values of any input or textarea with a placeholder, reduces same-origin URLs to
    /// their path and other URLs to "[external]", drops query and fragment text, and cuts the
    /// result to 768 characters. Stacks keep at most 6 frames that belong to this origin. The error
    /// listener uses the capture phase so that failed script and link loads, which do not bubble,
    /// are also seen.
    /// </summary>
    private const string SmokeDiagnosticsScript = """
(() => {
  if (window !== window.top || location.protocol !== 'http:' || location.hostname !== 'localhost') return;
  const errors = [];
  Object.defineProperty(window, '__cageSmokeErrors', { value: errors });
  const ownPath = value => {
    try { const url = new URL(value, location.href); return url.origin === location.origin ? url.pathname : ''; }
    catch { return ''; }
  };
  const scrub = value => {
    let text = String(value || '');
    for (const input of document.querySelectorAll('input,textarea'))
      if (input.value) text = text.split(input.value).join('[form-value]');
    return text.replace(/https?:\/\/[^\s"'<>`]+/g, value => ownPath(value) || '[external]')
      .replace(/[?#][^\s"'<>)]*/g, '[redacted]').slice(0, 768);
  };
  const stack = error => String(error?.stack || '').split('\n').slice(1)
    .filter(line => line.includes(location.origin + '/')).slice(0, 6).map(scrub);
  const record = value => { if (errors.length < 8) errors.push(value); };
  addEventListener('error', event => {
    if (event.target instanceof HTMLScriptElement || event.target instanceof HTMLLinkElement) {
      const source = ownPath(event.target.src || event.target.href);
      if (source) record({ type: 'module-load', source });
      return;
    }
    const source = ownPath(event.filename || location.href);
    if (source) record({ type: 'error', source, message: scrub(event.message), stack: stack(event.error) });
  }, true);
  addEventListener('unhandledrejection', event => {
    const frames = stack(event.reason);
    // Primitive/cross-origin rejections are counted without exporting arbitrary values.
    record({ type: 'unhandledrejection', message: frames.length ? scrub(event.reason?.message) : 'Unhandled rejection', stack: frames });
  });
})();
""";
    /// <summary>
    /// Not readonly because Initialize(true) swaps in a new control after a browser failure. It
    /// starts hidden so the status panel stays visible until a navigation succeeds.
    /// </summary>
    private WebView2 web = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly NativeInput nativeInput;
    private readonly Label message = new() { AutoSize = true, MaximumSize = new(720, 0), Text = "正在启动 Cage 工作台…", Margin = new(12) };
    private readonly FlowLayoutPanel status = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new(48), WrapContents = false };
    private readonly Button retry = new() { Text = "重试连接", AutoSize = true, Visible = false };
    private readonly Button existing = new() { Text = "打开现有环境保存文件", AutoSize = true, Visible = false };
    private readonly Button complete = new() { Text = "保存后停止环境并完成更新", AutoSize = true, Visible = false };
    private readonly NotifyIcon tray;
    private readonly AppUpdater updater;
    /// <summary>
    /// Port of the last entry URL from Bootstrap, and 0 before the first one. NavigationStarting
    /// and Receive both check page sources against it through UpdatePolicy.IsWorkbench.
    /// </summary>
    private int expectedPort;
    /// <summary>
    /// controllerNeedsUpdate is true whenever the backend status is not "ready". allowQuit turns
    /// FormClosing into a real close. bootstrapping stops Bootstrap runs from overlapping.
    /// webFailed makes Retry rebuild the browser. completingSmoke lets CompleteSmoke run only once.
    /// </summary>
    private bool controllerNeedsUpdate, allowQuit, bootstrapping, webFailed, completingSmoke;
    /// <summary>
    /// Last startup step reached, written into the smoke result so a failed run shows where it
    /// stopped.
    /// </summary>
    private string smokePhase = "starting";
    /// <summary>
    /// Cancelled in FormClosed; it aborts backend calls, clipboard sync and the smoke deadline.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Maps a random GUID token to validated local paths and a UTC expiry. The page only ever
    /// receives the token and the count, and uploadHostFiles swaps the token back for the paths.
    /// </summary>
    private readonly Dictionary<string, (string[] paths, DateTime expires)> fileSelections = new();
    /// <summary>
    /// Stays null until the page sends "appearance"; until then the tray menu is styled from a
    /// default chrome.
    /// </summary>
    private WindowChrome? chrome;

    /// <summary>
    /// Each request gets a random UUID; Receive replies with {id, result} or {id, error}, and the
    /// message listener settles the matching promise. Actions listed in fileActions time out after
    /// 3,600,000 ms (60 minutes), all others after 240,000 ms (4 minutes). On timeout the pending
    /// entry is removed, so a late reply is ignored.
    /// </summary>
    private const string BridgeScript = """
(() => {
  if (window !== window.top || location.protocol !== 'http:' || location.hostname !== 'localhost') return;
  window.cageNativeIMEAvailable = true;
  const pending = new Map();
  const fileActions = new Set([
    'uploadHostFiles', 'chooseUploadFiles', 'clipboardSyncRead', 'clipboardSyncWrite',
    'saveBrowserDownload', 'browserDownloadAction', 'desktopFileAction', 'exportDiagnostics',
    'importTheme', 'exportTheme', 'shareLocalProject', 'chooseFolder', 'chooseGuestMedia',
  ]);
  chrome.webview.addEventListener('message', ({data}) => {
    const item = pending.get(data.id); if (!item) return;
    pending.delete(data.id); clearTimeout(item.timer);
    data.error ? item.reject(new Error(data.error)) : item.resolve(data.result);
  });
  const cage = {postMessage(request) { return new Promise((resolve, reject) => {
    const id = crypto.randomUUID();
    // File commands have a 30-minute backend deadline. Leave time for
    // the native file dialog and the final subprocess response.
    const timer = setTimeout(() => { pending.delete(id); reject(new Error('原生操作超时，请重试')); }, fileActions.has(request.action) ? 3600000 : 240000);
    pending.set(id, {resolve, reject, timer}); chrome.webview.postMessage({id, request});
  }); }};
  Object.defineProperty(window, 'webkit', {value: {messageHandlers: {cage}}, writable: false});
})();
""";

    /// <summary>
    /// Only wires up controls, the tray, the updater and window events; the browser itself is
    /// created later from Shown. The nativeInput callback JSON-serializes each value so it lands in
    /// the script as a valid literal.
    /// </summary>
    public MainWindow()
    { nativeInput = new NativeInput(value => Script($"window.dispatchEvent(new CustomEvent('cage-native-input',{{detail:{JsonSerializer.Serialize(value)}}}));"));
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new(96, 96); Text = "Cage"; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(247, 247, 247);
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        status.Controls.AddRange([message, retry, existing, complete]); Controls.Add(web); Controls.Add(status); Controls.Add(nativeInput);
        // If the browser crashed or never initialized, the WebView is rebuilt; otherwise only the
        // backend handshake runs again.
        retry.Click += async (_, _) => { if (webFailed || web.CoreWebView2 is null) await Initialize(true); else await Bootstrap(); };
        existing.Click += async (_, _) => await Bootstrap("--existing");
        // The stop-and-update path asks the user first; cancelling the dialog does nothing.
        complete.Click += async (_, _) => { if (ConfirmStop()) await Bootstrap("--complete-update"); };
        var trayMenu = new TrayMenu();
        trayMenu.Items.Add("打开 Cage", null, (_, _) => RestoreWindow());
        trayMenu.Items.Add("检查应用更新…", null, (_, _) => updater.Handle("check"));
        trayMenu.Items.Add("关于 Cage", null, (_, _) => MessageBox.Show(this, $"Cage {AppUpdater.Version}\n本机隔离编码工作区", "关于 Cage"));
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("退出 Cage…", null, (_, _) => RequestQuit());
        // Styles the menu each time it opens, using the page-chosen chrome if there is one, or a
        // non-dark chrome built from the form's own colors.
        trayMenu.Opening += (_, _) => (chrome ?? new WindowChrome(BackColor, ForeColor, false)).ApplyMenu(trayMenu);
        tray = new() { Icon = Icon, Text = "Cage", Visible = true, ContextMenuStrip = trayMenu };
        tray.DoubleClick += (_, _) => RestoreWindow();
        // Gives the updater three callbacks: forward state to the page, quit for real by setting
        // allowQuit before Close, and rerun Bootstrap without awaiting it.
        updater = new(PublishUpdate, () => { allowQuit = true; Close(); }, () => _ = Bootstrap());
        // In smoke runs the 120-second deadline starts unawaited before initialization, so a hang
        // inside Initialize still ends the run.
        Shown += async (_, _) => { if (Program.SmokeOutput is not null) _ = SmokeDeadline(); await Initialize(); };
        Resize += (_, _) => PublishVisibility();
        VisibleChanged += (_, _) => PublishVisibility();
        FormClosing += (_, e) => {
            SaveWindowPlacement();
            // Unless quitting was allowed, or Windows is shutting down, or Task Manager is closing
            // the app, a close is cancelled and the window is hidden to the tray. The placement is
            // saved in both cases.
            if (!allowQuit && e.CloseReason is not (CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing))
            { e.Cancel = true; Hide(); }
        };
        // Cancels lifetime first so pending backend awaits stop before the controls they report to
        // are disposed.
        FormClosed += (_, _) => { lifetime.Cancel(); updater.Dispose(); tray.Dispose(); trayMenu.Dispose(); web.Dispose(); };
    }

    /// <summary>
    /// A missing, unreadable or malformed placement file leaves saved null, and WindowLayout then
    /// picks bounds from the current screen's working area and DPI.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        WindowPlacement? saved = null;
        try { saved = JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(Path.Combine(Backend.Root, "window-placement.json"))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        var area = Screen.FromHandle(Handle).WorkingArea;
        MinimumSize = WindowLayout.Minimum(area, DeviceDpi);
        // Manual positioning keeps CenterScreen from overriding the bounds set on the next line.
        StartPosition = FormStartPosition.Manual;
        Bounds = WindowLayout.Bounds(area, DeviceDpi, saved);
        if (saved?.Maximized == true) WindowState = FormWindowState.Maximized;
    }

    private void SaveWindowPlacement()
    {
        // When the window is maximized or minimized, RestoreBounds holds its normal size. The
        // maximized state is stored as a separate flag, so restoring gives back both the normal
        // bounds and the maximized state.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        // A zero or negative size is never written, so it cannot be restored later; write failures
        // are ignored as well.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        try
        {
            Directory.CreateDirectory(Backend.Root);
            File.WriteAllText(Path.Combine(Backend.Root, "window-placement.json"),
                JsonSerializer.Serialize(new WindowPlacement(bounds.X, bounds.Y, bounds.Width, bounds.Height, DeviceDpi, WindowState == FormWindowState.Maximized)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// ProcessCmdKey sees keys before the focused control does. The listed combinations go to the
    /// page as cageNativeAction names and are marked handled by returning true; all other keys go
    /// to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var action = keyData switch
        {
            Keys.Control | Keys.O => "openProject",
            Keys.Control | Keys.T => "newTab",
            Keys.Control | Keys.Shift | Keys.Enter => "newTerminal",
            Keys.Control | Keys.W => "closeTab",
            Keys.Control | Keys.Oemcomma => "settings",
            _ => null,
        };
        if (action is null) return base.ProcessCmdKey(ref msg, keyData);
        Action(action);
        return true;
    }

    /// <summary>
    /// Does nothing while chrome is null. The window part waits until a handle exists, and tray is
    /// null-checked because this also runs from OnHandleCreated.
    /// </summary>
    private void ApplyWindowChrome()
    {
        if (IsHandleCreated) chrome?.Apply(Handle, MainMenuStrip);
        if (tray?.ContextMenuStrip is { } menu) chrome?.ApplyMenu(menu);
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyWindowChrome(); }
    protected override void OnSystemColorsChanged(EventArgs e) { base.OnSystemColorsChanged(e); ApplyWindowChrome(); }

    private bool ConfirmStop() =>
        MessageBox.Show(this, "请先保存编辑器中的文件并结束正在运行的工作。继续后 Cage 会停止环境、安装已验证的更新并重新启动。", "保存并停止环境后安装重启", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
    /// <summary>
    /// Also republishes visibility so the page learns that it is on screen again.
    /// </summary>
    public void RestoreWindow() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); PublishVisibility(); }
    /// <summary>
    /// While the page is showing, quitting is handed to it as the "quit" action, and the page may
    /// answer with quitNow; without a visible page the window closes directly.
    /// </summary>
    private void RequestQuit() { RestoreWindow(); if (web.Visible) Action("quit"); else { allowQuit = true; Close(); } }
    /// <summary>
    /// The action name is passed as a JSON string literal, and the optional call means a page
    /// without the handler ignores it.
    /// </summary>
    private void Action(string name) => Script($"window.cageNativeAction?.({JsonSerializer.Serialize(name)})");
    /// <summary>
    /// The page counts as visible only when the form is shown and not minimized; it gets both a
    /// global flag and a 'cage-window-visibility' event.
    /// </summary>
    private void PublishVisibility() => Script($"window.cageWindowVisible = {(Visible && WindowState != FormWindowState.Minimized ? "true" : "false")}; window.dispatchEvent(new Event('cage-window-visibility'));");

    private void PublishUpdate(Dictionary<string, object?> state)
    {
        // A "failed" phase is also logged through Backend.Report before the state reaches the
        // page.
        if (state.TryGetValue("phase", out var phase) && phase as string == "failed")
            Backend.Report("App update failed: " + state.GetValueOrDefault("message"));
        Script($"window.dispatchEvent(new CustomEvent('cage-app-update',{{detail:{JsonSerializer.Serialize(state)}}}));");
    }
    /// <summary>
    /// Fire-and-forget: it returns without doing anything before CoreWebView2 exists or once the
    /// form or control is disposed, and script results are discarded.
    /// </summary>
    private async void Script(string script)
    { if (web.IsDisposed || web.CoreWebView2 is null || IsDisposed) return;
        try { await web.ExecuteScriptAsync(script); }
        // Window teardown can reject an already queued script. Native input
        // must not turn that narrow close race into an unhandled process error.
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }
    /// <summary>
    /// Logs the text, shows it in the status panel with Retry, and hides the browser.
    /// </summary>
    private void Error(string text) { Backend.Report(text); message.Text = text; status.Show(); status.BringToFront(); retry.Show(); web.Hide(); }

    private async Task Initialize(bool recreate = false)
    {
        // Retry is disabled for the whole call so a second click cannot start a parallel
        // initialization; finally turns it back on.
        smokePhase = "initializing_webview"; retry.Enabled = false;
        try
        {
            // Replaces the control with a fresh hidden one and keeps the status panel above it
            // while the new browser starts.
            if (recreate)
            {
                Controls.Remove(web);
                web.Dispose();
                web = new() { Dock = DockStyle.Fill, Visible = false };
                Controls.Add(web);
                status.BringToFront();
            }
            // Browser profile data lives in a "webview2" folder under Backend.Root.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Backend.Root, "webview2"));
            await web.EnsureCoreWebView2Async(environment);
            smokePhase = "webview_initialized";
            // Developer tools, context menus, the status bar, zoom, browser accelerator keys,
            // password saving and autofill are all turned off.
            var core = web.CoreWebView2; core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false; core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Only the workbench URL on expectedPort may load; new windows are swallowed,
            // downloads cancelled and permission prompts denied.
            core.NavigationStarting += (_, e) => { if (!UpdatePolicy.IsWorkbench(e.Uri, expectedPort)) e.Cancel = true; };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += Receive;
            // The runtime restarts the GPU and other helper processes itself; only the browser or
            // the page's renderer failing takes the workbench down.
            core.ProcessFailed += (_, e) => { if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) { webFailed = true; Error("工作台显示进程已退出。后台任务保留，可重试连接。"); } };
            core.NavigationCompleted += (_, e) =>
            {
                // Known WebErrorStatus names get specific messages, and any other status is named
                // in the text. A successful load swaps the status panel for the browser and tells
                // the page it is visible.
                if (!e.IsSuccess) { var detail = e.WebErrorStatus.ToString() switch { "Timeout" => "等待本机后台响应超时", "CannotConnect" => "本机后台没有接受连接，可能尚未启动或已经退出", "ConnectionAborted" or "ConnectionReset" => "本机工作台连接在加载完成前中断", _ => "内置网页组件未能加载本机工作台（错误类型 " + e.WebErrorStatus + "）" }; Error($"打开工作台失败：{detail}。请点击“重试连接”；仍失败时请保留此错误提示并反馈给维护者。后台任务不会因此自动结束。"); return; }
                status.Hide(); web.Show(); web.Focus(); PublishVisibility();
            };
            // Scripts are registered before Bootstrap navigates so they run on the first workbench
            // document.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);
            // The diagnostics collector is injected only in smoke-test runs.
            if (Program.SmokeOutput is not null) await core.AddScriptToExecuteOnDocumentCreatedAsync(SmokeDiagnosticsScript);
            // Cleared before Bootstrap so that later Retry clicks only repeat the backend
            // handshake.
            webFailed = false;
            await Bootstrap();
        }
        catch (WebView2RuntimeNotFoundException) { Error("缺少 Microsoft Edge WebView2 Runtime。请运行 Cage 安装程序安装随附运行时后重试。"); webFailed = true; }
        catch (Exception ex) { webFailed = true; Error("无法初始化工作台：" + ex.Message); }
        finally { retry.Enabled = true; }
    }

    /// <summary>
    /// If the page has not sent workbenchReady within 120 seconds, the run is completed as failed
    /// with nativeBridgeReady false, which also captures the page. When completion has already
    /// started, the call returns at once; closing the form cancels the delay.
    /// </summary>
    private async Task SmokeDeadline()
    { try { await Task.Delay(TimeSpan.FromSeconds(120), lifetime.Token); await CompleteSmoke(false, "工作台未在自检期限内确认就绪"); }
      catch (OperationCanceledException) { } }

    /// <summary>
    /// Writes the smoke result exactly once: it captures page state on failure, stops the backend
    /// and browser within 20 seconds, records the outcome under "success", which Program.Main reads,
    /// and then closes.
    /// </summary>
    private async Task CompleteSmoke(bool nativeBridgeReady = true, string? failure = null)
    {
        if (Program.SmokeOutput is null || completingSmoke) return;
        completingSmoke = true;
        JsonElement? state = null;
        // GetLeftPart(UriPartial.Path) drops the query and fragment before the address is
        // recorded.
        var sourcePath = web.Source?.GetLeftPart(UriPartial.Path);
        var environment = web.CoreWebView2?.Environment;
        var runtimeVersion = environment?.BrowserVersionString;
        // One 20-second budget, linked to lifetime, covers the backend stop, the controller exits
        // and the browser exit together.
        using var shutdown = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        shutdown.CancelAfter(TimeSpan.FromSeconds(20));
        var failures = new List<string>();
        int? backendExit = null;
        string? backendStatus = null;
        if (failure is not null) failures.Add(failure);
        try
        {
            // Only a failed run captures page state, including collected errors, and writes a PNG
            // screenshot next to the result file with the same name and a .png extension.
            if (!nativeBridgeReady && web.CoreWebView2 is not null)
            {
                try
                {
                    var scriptText = await web.CoreWebView2.ExecuteScriptAsync("({title:document.title,ready:document.readyState,text:(document.body?.innerText||'').slice(0,4096),errors:window.__cageSmokeErrors||[]})");
                    // Clone detaches the element from the parsed document so it can be serialized
                    // later.
                    state = JsonDocument.Parse(scriptText).RootElement.Clone();
                    using var image = File.Create(Path.ChangeExtension(Program.SmokeOutput, ".png"));
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                }
                catch (Exception ex) { failures.Add("无法保存工作台画面：" + ex.Message); }
            }
            // Controller processes are captured before stopping so the code can wait for them to
            // exit; finally disposes them however the stop turns out.
            var smokeOwnedControllers = Backend.CaptureSmokeControllers();
            try
            {
                if (nativeBridgeReady) smokePhase = "stopping_backend";
                var (stopCode, stop) = await Backend.Json(["prepare-update", "--json"], shutdown.Token, TimeSpan.FromSeconds(20));
                backendExit = stopCode;
                var actualStatus = Backend.Text(stop, "status");
                // Any status other than the three known values is recorded as "unexpected".
                backendStatus = actualStatus is "prepared" or "stop_required" or "error" ? actualStatus : "unexpected";
                // Only exit code 0 together with status "prepared" counts as a confirmed stop.
                if (stopCode != 0 || actualStatus != "prepared") throw new IOException("自检结束时无法确认后台已停止");
                await Task.WhenAll(smokeOwnedControllers.Select(process => process.WaitForExitAsync(shutdown.Token)));
            }
            finally { foreach (var process in smokeOwnedControllers) process.Dispose(); }
        }
        catch (Exception ex) { failures.Add(ex.Message); }

        if (environment is not null)
        {
            // RunContinuationsAsynchronously keeps the continuation from running inline inside the
            // runtime's exit event.
            var browserExit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnBrowserExited(object? sender, CoreWebView2BrowserProcessExitedEventArgs args) => browserExit.TrySetResult();
            // Subscribes before disposing the control so an immediate browser exit is not missed.
            environment.BrowserProcessExited += OnBrowserExited;
            try
            {
                // The phase only advances while no failure has been recorded, so it names the last
                // step that went cleanly.
                if (nativeBridgeReady && failures.Count == 0) smokePhase = "stopping_browser";
                web.Dispose();
                await browserExit.Task.WaitAsync(shutdown.Token);
            }
            catch (Exception ex) { failures.Add("自检浏览器尚未退出：" + ex.Message); }
            finally { environment.BrowserProcessExited -= OnBrowserExited; }
        }
        try
        {
            if (nativeBridgeReady && failures.Count == 0) smokePhase = "completed";
            // success needs both a ready bridge and no failures; it is written beside the phase,
            // backend results, page state and window geometry.
            File.WriteAllText(Program.SmokeOutput, JsonSerializer.Serialize(new
            {
                success = nativeBridgeReady && failures.Count == 0, nativeBridgeReady,
                frontendVersion = AppUpdater.Version,
                smokePhase,
                text = message.Text, backendExit, backendStatus, failures, state, sourcePath, runtimeVersion,
                bounds = Bounds, workingArea = Screen.FromHandle(Handle).WorkingArea, dpi = DeviceDpi, hasMenu = MainMenuStrip is not null,
            }));
        }
        catch (Exception ex) { Error(ex.Message); }
        finally { allowQuit = true; BeginInvoke(Close); }
    }

    /// <summary>
    /// Runs the backend "desktop --json" command plus any options, such as "--existing" or
    /// "--complete-update". It returns early while another run is active or before the browser
    /// exists.
    /// </summary>
    private async Task Bootstrap(params string[] options)
    {
        if (bootstrapping || web.CoreWebView2 is null) return;
        bootstrapping = true;
        message.Text = "正在连接 Cage 工作台…"; status.Show(); status.BringToFront(); retry.Hide(); existing.Hide(); complete.Hide();
        try
        {
            smokePhase = "starting_backend";
            var (code, result) = await Backend.Json(["desktop", "--json", .. options], lifetime.Token);
            smokePhase = "backend_returned";
            // A non-zero exit uses the backend's message when it is not empty, and a generic one
            // otherwise.
            if (code != 0) throw new IOException(Backend.Text(result, "message") is { Length: > 0 } message ? message : "工作台未能启动");
            // Any status other than "ready" marks an update as pending; refreshSession then adds
            // --existing, and workbenchReady is refused.
            controllerNeedsUpdate = Backend.Text(result, "status") != "ready";
            // A pending upgrade stops here and offers the two buttons instead of loading the page.
            if (Backend.Text(result, "status") == "upgrade_pending")
            {
                message.Text = Backend.Text(result, "message");
                existing.Show(); complete.Show();
                return;
            }
            var entry = UpdatePolicy.Entry(Backend.Text(result, "url"));
            // The port is stored before Navigate so NavigationStarting lets this URL through; the
            // title shows when an update is still pending.
            expectedPort = entry.Port; smokePhase = "loading_workbench"; Text = controllerNeedsUpdate ? "Cage（更新待完成）" : "Cage"; web.CoreWebView2.Navigate(entry.AbsoluteUri);
        }
        catch (OperationCanceledException) { if (!lifetime.IsCancellationRequested) Error("启动工作台失败：等待本机后台响应超时。请点击“重试连接”；仍失败时请保留此提示并反馈给维护者。"); }
        catch (Exception ex) { Backend.Report("Workbench startup failed: " + ex); Error(ex.Message.Any(c => c is >= '\u4e00' and <= '\u9fff') ? ex.Message : $"启动工作台失败：本机后台未返回可识别的原因（错误类型 {ex.GetType().Name}）。请点击“重试连接”；仍失败时请保留此提示并反馈给维护者。"); }
        finally { bootstrapping = false; }
    }

    /// <summary>
    /// Every path must be an absolute local path, not starting with "\\", that points to an
    /// existing regular file that is neither a directory nor a reparse point and is no larger than
    /// 2,147,483,648 bytes (exactly 2 GiB is allowed). One bad path throws, and nothing is stored.
    /// </summary>
    private object? RememberFiles(string[] paths)
    {
        if (paths.Length is > 100 or 0) throw new InvalidDataException("请选择 1 至 100 个文件");
        foreach (var path in paths)
        {
            if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException("请选择本机文件");
            var item = new FileInfo(path);
            if (!item.Exists || (item.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new InvalidDataException("请选择普通文件，暂不支持文件夹或链接");
            if (item.Length > 2147483648L) throw new InvalidDataException("每个文件不能超过 2 GB");
        }
        var now = DateTime.UtcNow;
        // Expired entries are purged first. If 16 live entries remain, the one expiring soonest is
        // evicted. Every entry expires 10 minutes after it is stored, so that is the oldest: with
        // 16 stored, one is removed and the new token brings the count back to 16.
        foreach (var key in fileSelections.Where(item => item.Value.expires <= now).Select(item => item.Key).ToArray()) fileSelections.Remove(key);
        if (fileSelections.Count >= 16) fileSelections.Remove(fileSelections.MinBy(item => item.Value.expires).Key);
        var selection = Guid.NewGuid().ToString();
        fileSelections[selection] = (paths, now.AddMinutes(10));
        // Returns only the token and the file count, as "selection" and "Length"; the paths stay
        // on the native side.
        return new { selection, paths.Length };
    }

    /// <summary>
    /// Messages from any page other than the workbench are dropped without a reply. A non-GUID id
    /// is also dropped, since no promise could match a reply.
    /// </summary>
    private async void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!UpdatePolicy.IsWorkbench(e.Source, expectedPort)) return;
        string id = "";
        try
        {
            var json = e.WebMessageAsJson;
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            id = Backend.Text(root, "id");
            if (!Guid.TryParse(id, out _)) return;
            // Checked after the id is read so the error can still reach the caller; the limit is
            // 31,457,280 characters (30 × 1024 × 1024).
            if (json.Length > 31_457_280) throw new InvalidDataException("请求内容过大，请减少图片或文本内容后重试");
            var request = root.GetProperty("request");
            object? output;
            switch (Backend.Text(request, "action"))
            {
                case "remoteInput":
                    // Hands the request to NativeInput together with the browser control and its
                    // current zoom factor.
                    output = nativeInput.ProcessRequest(request, web, web.ZoomFactor);
                    break;
                case "exportDiagnostics":
                {
                    // Cancelling the dialog returns {cancelled:true}; an empty connection_id means
                    // "local", and the backend gets 60 seconds.
                    using var dialog = new SaveFileDialog { Title = "导出诊断包", Filter = "诊断包 (*.zip)|*.zip", FileName = "cage-diagnostics.zip", DefaultExt = "zip", AddExtension = true };
                    if (dialog.ShowDialog(this) != DialogResult.OK) { output = new { cancelled = true }; break; }
                    var connection = Backend.Text(request, "connection_id");
                    var (code, result) = await Backend.Json(["diagnostics", "--json", "--connection", string.IsNullOrEmpty(connection) ? "local" : connection, dialog.FileName], lifetime.Token, TimeSpan.FromSeconds(60));
                    if (code != 0) throw new IOException(Backend.Text(result, "message"));
                    output = result;
                    break;
                }
                case "workbenchReady":
                    // Refused while the backend still needs an update. Otherwise the updater is
                    // told the page is ready and smoke completion starts, which does nothing
                    // outside smoke runs.
                    if (controllerNeedsUpdate) throw new IOException("后台版本尚未同步，更新未完成");
                    updater.MarkReady();
                    output = true;
                    _ = CompleteSmoke();
                    break;
                case "appUpdate":
                    output = updater.Handle(Backend.Text(request, "operation"));
                    break;
                case "importTheme":
                {
                    // Cancelling returns an empty string. Files larger than 262,144 bytes (256
                    // KiB) are rejected by stream length before reading, and the strict
                    // UTF8Encoding throws on invalid bytes. The text is returned unparsed.
                    using var dialog = new OpenFileDialog { Filter = "Cage 主题 (*.json)|*.json", Title = "导入主题", Multiselect = false };
                    if (dialog.ShowDialog(this) != DialogResult.OK) { output = ""; break; }
                    using var stream = File.OpenRead(dialog.FileName);
                    if (stream.Length > 262144) throw new InvalidDataException("主题文件不能超过 256 KB");
                    using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
                    output = reader.ReadToEnd();
                    break;
                }
                case "exportTheme":
                {
                    var text = Backend.Text(request, "text");
                    // The size check counts UTF-8 bytes, not characters. The text must then parse
                    // as JSON with format "cage-theme" and version 1; a missing version property
                    // throws as well.
                    if (Encoding.UTF8.GetByteCount(text) > 262144) throw new InvalidDataException("主题文件不能超过 256 KB");
                    var theme = JsonDocument.Parse(text).RootElement;
                    if (Backend.Text(theme, "format") != "cage-theme" || theme.GetProperty("version").GetInt32() != 1) throw new InvalidDataException("主题文件格式无效");
                    // GetFileName strips any directory part from the suggested name; the file is
                    // written without a BOM.
                    using var dialog = new SaveFileDialog { Filter = "Cage 主题 (*.json)|*.json", Title = "导出主题", FileName = Path.GetFileName(Backend.Text(request, "filename")), DefaultExt = "json", AddExtension = true };
                    if (dialog.ShowDialog(this) != DialogResult.OK) { output = false; break; }
                    File.WriteAllText(dialog.FileName, text, new UTF8Encoding(false));
                    output = true;
                    break;
                }
                case "shareLocalProject":
                {
                    var connection = Backend.Text(request, "connection_id");
                    var mode = Backend.Text(request, "mode");
                    // Both a connection and a mode of "read" or "write" are required; the dialog
                    // text tells the user what the chosen mode allows, and the backend gets 90
                    // seconds.
                    if (connection.Length == 0 || mode is not ("read" or "write")) throw new InvalidDataException("请在云端工作台重新选择项目");
                    using var dialog = new FolderBrowserDialog { Description = mode == "write" ? "云端 Cage 可以读取、修改和删除所选项目中的文件。" : "云端 Cage 可以读取所选项目中的文件。", UseDescriptionForTitle = true, ShowNewFolderButton = false };
                    if (dialog.ShowDialog(this) != DialogResult.OK) { output = new { cancelled = true }; break; }
                    var (code, result) = await Backend.Json(["share-project", "--json", "--connection", connection, mode, dialog.SelectedPath], lifetime.Token, TimeSpan.FromSeconds(90));
                    if (code != 0) throw new IOException(Backend.Text(result, "message"));
                    output = result;
                    break;
                }
                case "chooseFolder":
                {
                    // The dialog text depends on purpose; cancelling returns an empty string.
                    using var dialog = new FolderBrowserDialog { Description = Backend.Text(request, "purpose") == "environmentStorage" ? "请选择用于保存镜像和虚拟磁盘的空文件夹。" : "仅此文件夹会与 Cage 共享。请选择具体项目。", UseDescriptionForTitle = true, ShowNewFolderButton = true };
                    output = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : "";
                    break;
                }
                case "clipboardRead":
                    output = System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : "";
                    break;
                case "clipboardRevision":
                    // These clipboard-sync actions delegate to SharedClipboard with the request
                    // and the lifetime token.
                    output = SharedClipboard.Revision;
                    break;
                case "clipboardSyncCancel":
                    SharedClipboard.Cancel();
                    output = true;
                    break;
                case "clipboardSyncRead":
                    output = await SharedClipboard.Read(request, lifetime.Token);
                    break;
                case "clipboardSyncWrite":
                    output = await SharedClipboard.Write(request, lifetime.Token);
                    break;
                case "clipboardSyncRelease":
                    output = await SharedClipboard.Release(request, lifetime.Token);
                    break;
                case "desktopFileAction":
                {
                    var fileId = Backend.Text(request, "id");
                    // The file id must be a GUID before it reaches the backend, which then gets up
                    // to 30 minutes.
                    if (!Guid.TryParse(fileId, out _)) throw new InvalidDataException("文件打开标识无效");
                    var connection = Backend.Text(request, "connection_id");
                    var (code, result) = await Backend.Json(["desktop-file", "--json", "--connection", string.IsNullOrEmpty(connection) ? "local" : connection, fileId], lifetime.Token, TimeSpan.FromMinutes(30));
                    if (code != 0) throw new IOException(Backend.Text(result, "message"));
                    output = result;
                    break;
                }
                case "saveBrowserDownload":
                case "browserDownloadAction":
                {
                    var downloadId = Backend.Text(request, "id");
                    if (!Guid.TryParse(downloadId, out _)) throw new InvalidDataException("下载标识无效");
                    // saveBrowserDownload always means "save"; browserDownloadAction must give
                    // "open" or "reveal", and "save" is also accepted there.
                    var operation = Backend.Text(request, "action") == "saveBrowserDownload" ? "save" : Backend.Text(request, "operation");
                    if (operation is not ("save" or "open" or "reveal")) throw new InvalidDataException("下载操作无效");
                    var connection = Backend.Text(request, "connection_id");
                    var arguments = new List<string> { "browser-file", "--json", "--connection", string.IsNullOrEmpty(connection) ? "local" : connection, operation, downloadId };
                    if (operation == "save")
                    {
                        var name = Path.GetFileName(Backend.Text(request, "name"));
                        // The page-suggested name is cut to its last segment, and invalid
                        // characters become '_', so "report?.pdf" becomes "report_.pdf". The
                        // chosen destination is then passed as the last argument.
                        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
                        using var dialog = new SaveFileDialog { Title = "将下载另存为到本机", FileName = name, OverwritePrompt = true, AddExtension = false };
                        if (dialog.ShowDialog(this) != DialogResult.OK) { output = new { cancelled = true }; break; }
                        arguments.Add(dialog.FileName);
                    }
                    var (code, result) = await Backend.Json(arguments.ToArray(), lifetime.Token, TimeSpan.FromMinutes(30));
                    if (code != 0) throw new IOException(Backend.Text(result, "message"));
                    output = result;
                    break;
                }
                case "clipboardReadContent":
                {
                    // Checks a file list first, then an image, then text. Files go through
                    // RememberFiles, so the page only gets a selection token.
                    if (System.Windows.Forms.Clipboard.ContainsFileDropList())
                    {
                        output = RememberFiles(System.Windows.Forms.Clipboard.GetFileDropList().Cast<string>().ToArray());
                        break;
                    }
                    if (System.Windows.Forms.Clipboard.ContainsImage())
                    {
                        using var image = System.Windows.Forms.Clipboard.GetImage() ?? throw new InvalidDataException("无法读取剪贴板图片");
                        // The pixel count is multiplied as long: 50,000 × 50,000 is 2.5 billion,
                        // which would overflow int. Images above 40,000,000 pixels are rejected.
                        if ((long)image.Width * image.Height > 40_000_000) throw new InvalidDataException("图片不能超过 4000 万像素");
                        using var stream = new MemoryStream();
                        image.Save(stream, ImageFormat.Png);
                        // The encoded PNG must be at most 20,971,520 bytes (20 MiB) before it is
                        // returned as base64.
                        if (stream.Length > 20971520) throw new InvalidDataException("图片不能超过 20 MB");
                        output = new { image = Convert.ToBase64String(stream.ToArray()) };
                        break;
                    }
                    output = new { text = System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : "" };
                    break;
                }
                case "chooseGuestMedia":
                {
                    using var dialog = new OpenFileDialog { Title = "选择 Windows 11 x64 安装镜像", Filter = "Windows ISO (*.iso)|*.iso", Multiselect = false };
                    output = dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : "";
                    break;
                }
                case "guestInstallReference":
                {
                    // Only two fixed kinds map to fixed pages, and any other kind throws; the page
                    // is opened through the shell.
                    var reference = Backend.Text(request, "kind") switch
                    {
                        "windows-media" => "https://www.microsoft.com/software-download/windows11",
                        "editor-license" => "https://aka.ms/vscode-server-license",
                        _ => throw new InvalidDataException("未知的安装参考页面"),
                    };
                    Process.Start(new ProcessStartInfo(reference) { UseShellExecute = true });
                    output = true;
                    break;
                }
                case "chooseUploadFiles":
                {
                    // Multiple selection is allowed only when "multiple" is JSON true; cancelling
                    // returns {cancelled:true}.
                    using var dialog = new OpenFileDialog { Title = "选择本机文件", Multiselect = request.TryGetProperty("multiple", out var multiple) && multiple.ValueKind == JsonValueKind.True, CheckFileExists = true };
                    output = dialog.ShowDialog(this) == DialogResult.OK ? RememberFiles(dialog.FileNames) : new { cancelled = true };
                    break;
                }
                case "uploadHostFiles":
                {
                    var target = Backend.Text(request, "target");
                    var targetId = Backend.Text(request, "id");
                    // Terminal targets need exactly 16 lowercase hex characters, while browser and
                    // desktop targets need a GUID.
                    if (target is not ("browser" or "desktop" or "terminal") || !(target == "terminal" ? Regex.IsMatch(targetId, "^[a-f0-9]{16}$") : Guid.TryParse(targetId, out _)))
                        throw new InvalidDataException("文件上传目标无效");
                    // The token is removed before the expiry check, so each token can be used only
                    // once, even when this attempt then fails.
                    if (!fileSelections.Remove(Backend.Text(request, "selection"), out var selection) || selection.expires <= DateTime.UtcNow)
                        throw new InvalidDataException("文件选择已过期，请重新复制或选择文件");
                    var connection = Backend.Text(request, "connection_id");
                    var (code, result) = await Backend.Json(["upload-files", "--json", "--connection", string.IsNullOrEmpty(connection) ? "local" : connection, target, targetId, .. selection.paths], lifetime.Token, TimeSpan.FromMinutes(30));
                    if (code != 0) throw new IOException(Backend.Text(result, "message"));
                    output = result;
                    break;
                }
                case "clipboardWrite":
                {
                    var text = Backend.Text(request, "text");
                    // An empty or missing text clears the clipboard instead of setting it.
                    if (text is { Length: > 0 }) System.Windows.Forms.Clipboard.SetText(text);
                    else System.Windows.Forms.Clipboard.Clear();
                    output = true;
                    break;
                }
                case "appearance":
                {
                    var mode = Backend.Text(request, "mode");
                    var background = Backend.Text(request, "background");
                    // Mode and a #RRGGBB background are required. An invalid or missing foreground
                    // falls back to a text color that contrasts with the background.
                    if (mode is not ("system" or "light" or "dark") || !Regex.IsMatch(background, "^#[0-9a-fA-F]{6}$")) throw new InvalidDataException("外观参数无效");
                    var foreground = Backend.Text(request, "foreground");
                    BackColor = ColorTranslator.FromHtml(background);
                    web.DefaultBackgroundColor = BackColor;
                    var textColor = Regex.IsMatch(foreground, "^#[0-9a-fA-F]{6}$") ? ColorTranslator.FromHtml(foreground) : WindowChrome.ContrastingText(BackColor);
                    chrome = new WindowChrome(BackColor, textColor, Backend.Text(request, "variant") == "dark");
                    ApplyWindowChrome();
                    // "system" maps to Auto, so the page follows the operating system's scheme.
                    web.CoreWebView2.Profile.PreferredColorScheme = mode == "dark" ? CoreWebView2PreferredColorScheme.Dark : mode == "light" ? CoreWebView2PreferredColorScheme.Light : CoreWebView2PreferredColorScheme.Auto;
                    output = true;
                    break;
                }
                case "accountDevice":
                    // Only the "status" query is answered, and it always reports that the feature
                    // is unsupported.
                    if (Backend.Text(request, "operation") != "status") throw new InvalidDataException("此平台暂不支持快捷登录");
                    output = new { supported = false };
                    break;
                case "refreshSession":
                {
                    // Adds --existing while an update is pending, as Bootstrap would; only the
                    // entry URL is returned to the page.
                    var (code, result) = await Backend.Json(controllerNeedsUpdate ? new[] { "desktop", "--json", "--existing" } : new[] { "desktop", "--json" }, lifetime.Token);
                    if (code != 0) throw new IOException("工作台会话恢复失败");
                    output = new { url = UpdatePolicy.Entry(Backend.Text(result, "url")).AbsoluteUri };
                    break;
                }
                case "reconnect":
                    output = true;
                    // The reply goes out before the new Bootstrap finishes, because Bootstrap runs
                    // unawaited.
                    _ = Bootstrap();
                    break;
                case "quitNow":
                    output = true;
                    allowQuit = true;
                    // Close is posted so the reply below is sent before the window starts closing.
                    BeginInvoke(Close);
                    break;
                default:
                    throw new InvalidDataException("未知原生操作");
            }
            // The control may already be disposed, for example by smoke completion, in which case
            // no reply is sent.
            if (!web.IsDisposed) web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, result = output }));
        }
        catch (Exception ex)
        {
            // Every failure is logged; the error reaches the page only when the id is known and
            // both form and browser still exist.
            Backend.Report(ex.ToString());
            if (id.Length != 0 && !IsDisposed && !web.IsDisposed)
                web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, error = ex.Message }));
        }
    }
}
