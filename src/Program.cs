/*
 * Starts the Windows client: handles the update-installer and smoke-test switches, installs
 * exception reporting, and checks the OS build and architecture. It then enforces one instance per
 * user and install root. A second launch signals the first over a named pipe to restore its window
 * and exits. The first instance serves that pipe on a background task while the main window runs,
 * and in smoke mode the exit code comes from the JSON result file.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Cage.Windows;

internal static class Program
{
    public static string? SmokeOutput { get; private set; }

    [STAThread]
    private static int Main(string[] args)
    {
        // Any arguments other than these two forms end with exit code 2.
        if (args is not null && args.Length == 1 && args[0] == "--install-update")
            return UpdateInstaller.Run().GetAwaiter().GetResult();
        if (args is not null && args.Length == 2 && args[0] == "--smoke-test")
        {
            if (!Path.IsPathFullyQualified(args[1])) return 2;
            SmokeOutput = args[1];
            // A stale result file is removed so an older run cannot report success.
            if (File.Exists(SmokeOutput)) File.Delete(SmokeOutput);
        }
        else if (args!.Length != 0) return 2;
        // Every handler reports through Backend.Report. The unhandled-exception and UI-thread
        // handlers wait for the report to finish, while the task handler lets it run on.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Backend.Report(e.ExceptionObject as Exception is { } exception ? exception.ToString() : "Unhandled native exception").GetAwaiter().GetResult();
        Application.ThreadException += (_, e) =>
        {
            Backend.Report(e.Exception.ToString()).GetAwaiter().GetResult();
            using var dialog = new ThreadExceptionDialog(e.Exception);
            if (dialog.ShowDialog() == DialogResult.Abort) Application.Exit();
        };
        TaskScheduler.UnobservedTaskException += (_, e) => _ = Backend.Report(e.Exception.ToString());
        ApplicationConfiguration.Initialize();
        if (RuntimeInformation.OSArchitecture != Architecture.X64 || Environment.OSVersion.Version.Build < 19045)
        {
            MessageBox.Show("Cage 需要 Windows 10 22H2（19045）或 Windows 11，x64（Intel/AMD）系统。", "Cage");
            return 1;
        }
        // Single instance is per user and bound to this portable root; names stay kernel-safe.
        var user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // The hash input is the user's SID, or the user name, plus a NUL separator and the
        // upper-cased full root path without a trailing separator. Its first 24 hex characters
        // name both the mutex and the pipe.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user + "\0" + Path.GetFullPath(Backend.Root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))).Substring(0, 24);
        using var singleInstance = new Mutex(true, @"Local\Cage-" + fingerprint, out var owned);
        if (!owned)
        {
            // A smoke test never signals a running instance; it fails with code 3.
            if (SmokeOutput is not null) return 3;
            try
            {
                using var pipe = new NamedPipeClientStream(".", "Cage-" + fingerprint, PipeDirection.Out,
                    PipeOptions.CurrentUserOnly);
                pipe.Connect(3000);
                // Byte 1 asks the running instance to restore its window.
                pipe.WriteByte(1);
            }
            catch (IOException)
            {
                MessageBox.Show("Cage 已在运行，但窗口暂时无法唤起。请从任务栏打开 Cage。", "Cage");
            }
            catch (TimeoutException)
            {
                MessageBox.Show("Cage 正在启动，请稍候。", "Cage");
            }
            return 0;
        }
        using var form = new MainWindow();
        using var cancellation = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // Each pass serves one connection. IO errors restart the loop, and cancellation after
            // the window closes ends it.
            while (!cancellation.IsCancellationRequested)
                try
                {
                    using var pipe = new NamedPipeServerStream("Cage-" + fingerprint, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(cancellation.Token);
                    var data = new byte[1];
                    // The restore request is acted on only once the window handle exists, and is
                    // marshalled onto the UI thread.
                    if (await pipe.ReadAsync(data, cancellation.Token) == 1 && data[0] == 1 && form.IsHandleCreated)
                        form.BeginInvoke(form.RestoreWindow);
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { }
        });
        Application.Run(form);
        cancellation.Cancel();
        if (SmokeOutput is null) return 0;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(SmokeOutput));
            // Success requires a JSON root whose success property is literally true; unreadable or
            // malformed files return 1.
            return document.RootElement.TryGetProperty("success", out var value) && value.ValueKind == JsonValueKind.True ? 0 : 1;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return 1;
        }
    }
}
