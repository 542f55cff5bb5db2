// Stand-in for the Edge WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which cannot
// run on this OS. It is a plain Control that owns a stand-in CoreWebView2 (see Core.cs): it shows
// no page, and disposing it reports the browser process as exited, as the real control does.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private bool exited;

    // Null until EnsureCoreWebView2Async; unannotated like the real package, so callers that
    // checked it once get no nullable warnings.
#nullable disable
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

    public Uri? Source => CoreWebView2?.Source;

    public double ZoomFactor { get; set; } = 1.0;

    public Color DefaultBackgroundColor { get; set; } = Color.White;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        // Callers await this on the UI thread, so its context is where navigation results go.
        CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment(), SynchronizationContext.Current);
        return Task.CompletedTask;
    }

#nullable disable
    public Task<string> ExecuteScriptAsync(string script) =>
        CoreWebView2?.ExecuteScriptAsync(script) ?? throw new InvalidOperationException("CoreWebView2 is not initialized.");
#nullable restore

    protected override void Dispose(bool disposing)
    {
        // Dispose may run more than once; the browser process exits only once.
        if (disposing && CoreWebView2 is { } core && !exited)
        {
            exited = true;
            core.Close();
            core.Environment.OnBrowserProcessExited();
        }
        base.Dispose(disposing);
    }
}
