using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// The tests share one data folder, one UI thread and the stand-in's workbench server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cage.Windows.Tests;

/// <summary>Every test class joins this collection, so the run ends by stopping the workbench server.</summary>
[CollectionDefinition("Cage")]
public sealed class Session : ICollectionFixture<Session>, IDisposable
{
    // Points the data folder at the tests' own before any test reads it.
    public Session() => Directory.CreateDirectory(Harness.Home);

    public void Dispose()
    {
        Harness.StopWorkbench();
        try { Directory.Delete(Harness.Home, true); }
        catch (IOException) { }
    }
}

/// <summary>
/// Program's OS check refuses this system, so the tests begin behind it: they point the data
/// folder and HOME at a temporary folder and drive MainWindow, as Program would, on one UI thread
/// with both stand-ins.
/// </summary>
internal static class Harness
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "cage-tests-" + Guid.NewGuid().ToString("N"));
    public static string State => Path.Combine(Backend.Root, "controller");
    private static readonly Control ui;

    static Harness()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Control? created = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            created = new Control();
            created.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        ui = created!;
    }

    public static void StopWorkbench() => Backend.Json(["prepare-update", "--json"], default).GetAwaiter().GetResult();

    public static T Ui<T>(Func<T> work) => (T)ui.Invoke(work);
    public static void Ui(Action work) => ui.Invoke(work);

    public static void Until(Func<bool> condition, int seconds = 30)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !Ui(condition); Thread.Sleep(50))
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
    }

    public static MainWindow Open() => Ui(() => { var window = new MainWindow(); window.Show(); return window; });

    /// <summary>A window whose workbench has loaded.</summary>
    public static MainWindow Ready()
    {
        var window = Open();
        Until(() => Web(window).Visible);
        return window;
    }

    public static WebView2 Web(MainWindow window) => Ui(() => window.Controls.OfType<WebView2>().Single());
    public static CoreWebView2 Core(MainWindow window) => Ui(() => Web(window).CoreWebView2);
    public static FlowLayoutPanel Status(MainWindow window) => Ui(() => window.Controls.OfType<FlowLayoutPanel>().Single());
    public static string Message(MainWindow window) => Ui(() => Status(window).Controls[0].Text);
    public static Button Button(MainWindow window, string text) => Ui(() => Status(window).Controls.OfType<Button>().Single(button => button.Text == text));

    public static object? Field(object target, string name) => target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target);
    public static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    public static void Close(MainWindow window)
    {
        Ui(() =>
        {
            if (window.IsDisposed) return;
            window.GetType().GetField("allowQuit", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, true);
            window.Close();
        });
    }

    /// <summary>Posts a request as the page does, without waiting, since it may open a dialog.</summary>
    public static string Send(MainWindow window, object request, string? id = null)
    {
        id ??= Guid.NewGuid().ToString();
        var core = Core(window);
        var json = JsonSerializer.Serialize(new { id, request });
        ui.BeginInvoke(new Action(() => core.SendFromPage(json)));
        return id;
    }

    /// <summary>The reply the window posted under the id: its "result" or its "error".</summary>
    public static JsonElement Reply(CoreWebView2 core, string id)
    {
        JsonElement? reply = null;
        Until(() => (reply = core.PostedMessages.Select(message => JsonDocument.Parse(message).RootElement).FirstOrDefault(message => message.GetProperty("id").GetString() == id)) is { ValueKind: JsonValueKind.Object });
        return reply!.Value;
    }

    // The core is taken first: a request such as quitNow may close the window before its reply is read.
    public static JsonElement Ask(MainWindow window, object request)
    {
        var core = Core(window);
        return Reply(core, Send(window, request));
    }

    public static string Error(JsonElement reply) => reply.TryGetProperty("error", out var error) ? error.GetString()! : "";

    /// <summary>
    /// Answers the modal dialog that Mono shows: null cancels it; a file dialog gets the name; a
    /// folder dialog picks the home folder; a message box is confirmed.
    /// </summary>
    public static void Answer(string? value)
    {
        Form? dialog = null;
        Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form.Visible)) is not null);
        Ui(() =>
        {
            var controls = Descendants(dialog!).ToArray();
            var buttons = controls.OfType<Button>().ToArray();
            if (value is null) buttons.First(button => button.DialogResult == DialogResult.Cancel || button.Text == "Cancel").PerformClick();
            else if (controls.OfType<TreeView>().FirstOrDefault() is { } tree)
            {
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(node => node.Text == "Personal");
                buttons.First(button => button.Text == "OK").PerformClick();
            }
            else if (controls.OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle != ComboBoxStyle.DropDownList) is { } name)
            {
                name.Text = value;
                buttons.First(button => button.Text is "Open" or "Save").PerformClick();
            }
            else buttons.First(button => button.Text == "OK").PerformClick();
        });
    }

    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    public static string Temp(string name, string text = "")
    {
        var path = Path.Combine(Home, Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static Process Start(string file, params string[] args)
    {
        var process = Process.Start(Backend.StartInfo(Path.Combine(AppContext.BaseDirectory, file), args))!;
        _ = Backend.Drain(process.StandardError, default);
        return process;
    }
}
