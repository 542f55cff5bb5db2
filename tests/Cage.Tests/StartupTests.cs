/*
 * Takes MainWindow from launch to quit. The tests cover the status screen shown while the
 * controller starts, controller failures and retry, and a server of another version. They also
 * cover the bridge's request rules, shortcuts and the tray menu, and smoke runs that write a
 * result file and close the window. The window is observed through the scripts its web core
 * executed, the messages it posted and its buttons. Tests that move the controller or replace
 * State restore them in finally blocks.
 */
using System.Text.Json;
using static Cage.Windows.Tests.Harness;

namespace Cage.Windows.Tests;

[Collection("Cage")]
public class StartupTests
{
    /// <summary>
    /// Joins all executed scripts, so that one Contains check can find a call anywhere in them.
    /// </summary>
    private static string Scripts(MainWindow window) => string.Join("\n", Core(window).ExecutedScripts);

    /// <summary>
    /// The click is queued with BeginInvoke and the call returns at once, so the test can go on to
    /// answer whatever the click opens.
    /// </summary>
    private static void Click(Button button) => button.BeginInvoke(new Action(button.PerformClick));

    [Fact]
    public void Cage_exe_refuses_bad_arguments_before_its_requirement_check()
    {
        // A relative smoke-test path and an unknown flag both end with exit code 2.
        foreach (var args in new[] { new[] { "--smoke-test", "relative/path" }, ["--bogus"] })
        {
            using var process = Start("Cage.exe", args);
            Assert.True(process.WaitForExit(60_000));
            Assert.Equal(2, process.ExitCode);
        }
    }

    [Fact]
    public void Start_up_shows_the_status_then_the_workbench()
    {
        // The window is built on the UI thread, and its status text is set before Show is ever
        // called.
        var window = Ui(() => new MainWindow());
        Assert.Equal("正在启动 Cage 工作台…", Message(window));
        Ui(window.Show);
        Until(() => Web(window).Visible);
        Assert.False(Ui(() => Status(window).Visible));
        // The page's address must pass the same workbench rule the bridge uses, with the port the
        // window expects.
        Assert.True(UpdatePolicy.IsWorkbench(Ui(() => Web(window).Source!.AbsoluteUri), (int)Field(window, "expectedPort")!));
        Assert.Equal("Cage", Ui(() => window.Text));
        Close(window);
    }

    [Fact]
    public void A_failing_controller_shows_its_reason_and_retry_reaches_the_workbench()
    {
        var controller = Backend.Executable;
        // Moving the controller away makes start-up fail. It is moved back in finally so later
        // tests still find it.
        File.Move(controller, controller + ".away");
        MainWindow window;
        try
        {
            window = Open();
            Until(() => Button(window, "重试连接").Visible);
            Assert.StartsWith("启动工作台失败", Message(window));
        }
        finally { File.Move(controller + ".away", controller); }
        // A file where the controller keeps its state makes it exit non-zero with a message.
        StopWorkbench();
        // State becomes an empty file where the controller expects a folder.
        if (Directory.Exists(State)) Directory.Delete(State, true);
        File.WriteAllText(State, "");
        try
        {
            Ui(() => Button(window, "重试连接").PerformClick());
            // Retry now reaches the controller, which fails with its own message, and the retry
            // button shows again.
            Until(() => Message(window).StartsWith("Cage 后台操作失败") && Button(window, "重试连接").Visible);
        }
        finally { File.Delete(State); }
        // With the file removed, a further retry starts normally.
        Ui(() => Button(window, "重试连接").PerformClick());
        Until(() => Web(window).Visible);
        Close(window);
    }

    [Fact]
    public void A_server_of_another_version_offers_both_ways_on()
    {
        StopWorkbench();
        // A server started with version 0.0.1 leaves server.json in State, so the window meets a
        // version other than its own.
        Start("cage-controller.exe", "serve", "0.0.1").Dispose();
        Until(() => File.Exists(Path.Combine(State, "server.json")));
        var window = Open();
        Until(() => Button(window, "打开现有环境保存文件").Visible && Button(window, "保存后停止环境并完成更新").Visible);
        Assert.Contains("0.0.1", Message(window));

        // Opening the existing environment shows the workbench under a title that marks the update
        // as pending, and workbenchReady is refused until the versions agree.
        Click(Button(window, "打开现有环境保存文件"));
        Until(() => Web(window).Visible);
        Assert.Equal("Cage（更新待完成）", Ui(() => window.Text));
        Assert.Equal("后台版本尚未同步，更新未完成", Error(Ask(window, new { action = "workbenchReady" })));

        // reconnect brings the two choices back. Finishing the update asks for a confirmation,
        // which is answered OK.
        Ask(window, new { action = "reconnect" });
        Until(() => Button(window, "保存后停止环境并完成更新").Visible);
        Click(Button(window, "保存后停止环境并完成更新"));
        Answer("OK");
        // Once the update is finished the title is Cage again and workbenchReady succeeds.
        Until(() => window.Text == "Cage" && Web(window).Visible);
        Assert.True(Ask(window, new { action = "workbenchReady" }).GetProperty("result").GetBoolean());
        Close(window);
    }

    [Fact]
    public void The_bridge_answers_only_guid_requests_under_their_id()
    {
        var window = Ready();
        // A request whose id is not a GUID gets no reply. No posted message carries that id, while
        // the next well-formed request is answered as usual.
        Send(window, new { action = "accountDevice", operation = "status" }, "not-a-guid");
        // Device status reports supported as false.
        Assert.False(Ask(window, new { action = "accountDevice", operation = "status" }).GetProperty("result").GetProperty("supported").GetBoolean());
        Assert.DoesNotContain(Core(window).PostedMessages, message => message.Contains("not-a-guid"));

        Assert.Equal("未知原生操作", Error(Ask(window, new { action = "bogus" })));
        // The failure is reported to the front end's log as well.
        Assert.Contains("未知原生操作", File.ReadAllText(Path.Combine(Backend.Root, "cage-windows.log")));
        Close(window);
    }

    [Fact]
    public void Session_reconnect_shortcuts_and_quit_reach_the_page()
    {
        var window = Ready();
        Assert.Equal(Ui(() => Web(window).Source!.AbsoluteUri), Ask(window, new { action = "refreshSession" }).GetProperty("result").GetProperty("url").GetString());

        // Counting the visibility scripts before reconnect lets the wait tell a new one from
        // earlier ones.
        var shown = Core(window).ExecutedScripts.Count(script => script.Contains("cage-window-visibility"));
        Ask(window, new { action = "reconnect" });
        Until(() => Core(window).ExecutedScripts.Count(script => script.Contains("cage-window-visibility")) > shown && !Status(window).Visible);

        // The window handles Ctrl+T itself (true) and passes it to the page as a newTab action.
        Assert.True((bool)Ui(() => Call(window, "ProcessCmdKey", new Message(), Keys.Control | Keys.T))!);
        Assert.Contains("window.cageNativeAction?.(\"newTab\")", Scripts(window));
        // The tray's quit item only asks the page to quit. The window stays open until the page
        // sends quitNow.
        Ui(() => ((NotifyIcon)Field(window, "tray")!).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "退出 Cage…").PerformClick());
        Assert.Contains("window.cageNativeAction?.(\"quit\")", Scripts(window));
        Assert.False(Ui(() => window.IsDisposed));

        Ask(window, new { action = "quitNow" });
        Until(() => window.IsDisposed);
    }

    [Fact]
    public void Smoke_runs_write_their_verdict_under_success()
    {
        var output = Path.Combine(Home, "smoke", "result.json");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // SmokeOutput is set through reflection and reset to null in finally, so later tests run
        // without a smoke result path.
        var smoke = typeof(Program).GetProperty(nameof(Program.SmokeOutput))!;
        smoke.SetValue(null, output);
        try
        {
            var window = Ready();
            // Controller processes are captured before workbenchReady so the test can check
            // afterwards that each one has exited.
            var controllers = Backend.CaptureSmokeControllers();
            Assert.NotEmpty(controllers);
            Send(window, new { action = "workbenchReady" });
            Until(() => window.IsDisposed, 60);
            var result = JsonDocument.Parse(File.ReadAllText(output)).RootElement;
            Assert.True(result.GetProperty("success").GetBoolean());
            Assert.Equal("completed", result.GetProperty("smokePhase").GetString());
            Assert.All(controllers, process => Assert.True(process.HasExited));

            // Without the page's workbenchReady the result fails and keeps the page's state and picture.
            window = Ready();
            // CompleteSmoke is called directly with false and a reason, as if the page never
            // reported ready.
            Ui(() => Call(window, "CompleteSmoke", false, "工作台未在自检期限内确认就绪"));
            Until(() => window.IsDisposed, 60);
            result = JsonDocument.Parse(File.ReadAllText(output)).RootElement;
            Assert.False(result.GetProperty("success").GetBoolean());
            Assert.True(result.TryGetProperty("state", out _));
            Assert.Contains("工作台未在自检期限内确认就绪", result.GetProperty("failures").EnumerateArray().Select(failure => failure.GetString()));
            // A non-empty PNG beside the JSON, with the same name, holds the window's picture.
            Assert.True(new FileInfo(Path.ChangeExtension(output, ".png")).Length > 0);
        }
        finally { smoke.SetValue(null, null); }
    }
}
