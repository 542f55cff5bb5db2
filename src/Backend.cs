using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Cage.Windows;

/// <summary>
/// Runs the Cage controller, the command-line program beside Cage.exe that starts the workbench
/// and does the environment's work, and keeps the front end's own files under Root.
/// </summary>
internal static class Backend
{
    private static readonly object logLock = new();

    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cage");
    public static string Executable => UpdateRecovery.BackendPath(AppContext.BaseDirectory);
    /// <summary>
    /// The lightweight client is installed by its own installer, which puts this marker beside
    /// Cage.exe; such a copy is never updated in place.
    /// </summary>
    public static bool ClientOnly => File.Exists(Path.Combine(AppContext.BaseDirectory, "Cage.client-only"));

    /// <summary>
    /// net48 has no ArgumentList, so each argument is quoted as the Windows command line parses it:
    /// backslashes are doubled only before a quote or the closing quote.
    /// </summary>
    public static ProcessStartInfo StartInfo(string file, params string[] args) => new(file)
    {
        Arguments = string.Join(" ", args.Select(Quote)),
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = new UTF8Encoding(false),
        StandardErrorEncoding = new UTF8Encoding(false),
    };

    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return argument;
        var text = new StringBuilder("\"");
        for (var i = 0; i <= argument.Length; i++)
        {
            var slashes = 0;
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            if (i == argument.Length) text.Append('\\', slashes * 2);
            else if (argument[i] == '"') text.Append('\\', slashes * 2 + 1).Append('"');
            else text.Append('\\', slashes).Append(argument[i]);
        }
        return text.Append('"').ToString();
    }

    /// <summary>
    /// Runs the controller (or another copy of it) and parses the one JSON object it prints. When
    /// the timeout or the token ends the wait, the process is killed and the wait throws
    /// OperationCanceledException.
    /// </summary>
    public static async Task<(int code, JsonElement value)> Json(string[] args, CancellationToken token, TimeSpan? timeout = null, int limit = 1024 * 1024, string? file = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout ?? TimeSpan.FromMinutes(2));
        using var process = new Process { StartInfo = StartInfo(file ?? Executable, args) };
        process.Start();
        using var registration = deadline.Token.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        });
        var output = ReadLimited(process.StandardOutput, limit, deadline.Token);
        var errors = Drain(process.StandardError, deadline.Token);
        await process.WaitForExitAsync(deadline.Token);
        var text = await output;
        await errors;
        // A controller that died before printing anything leaves the value undefined, so callers
        // read "" from every property and fall back to their own message.
        return (process.ExitCode, text.Trim().Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>Reads a redirected stream to its end so a full pipe never blocks the child.</summary>
    public static Task Drain(StreamReader reader, CancellationToken token) => ReadLimited(reader, 0, token);

    /// <summary>Reads to the end like Drain but keeps at most limit characters.</summary>
    public static async Task<string> ReadLimited(StreamReader reader, int limit, CancellationToken token)
    {
        var text = new StringBuilder();
        var buffer = new char[8192];
        int count;
        while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            text.Append(buffer, 0, Math.Min(count, limit - text.Length));
        }
        return text.ToString();
    }

    /// <summary>
    /// Appends to the front end's log; past 1 MiB the log moves to cage-windows.log.1, so at most
    /// two files are kept. It never throws, since the unhandled-exception handlers call it.
    /// </summary>
    public static Task Report(string text)
    {
        try
        {
            lock (logLock)
            {
                Directory.CreateDirectory(Root);
                var log = Path.Combine(Root, "cage-windows.log");
                if (File.Exists(log) && new FileInfo(log).Length > 1024 * 1024)
                {
                    File.Delete(log + ".1");
                    File.Move(log, log + ".1");
                }
                File.AppendAllText(log, $"{DateTime.UtcNow:O} {text}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
        return Task.CompletedTask;
    }

    /// <summary>The controller processes running now from Executable, the workbench server among them.</summary>
    public static Process[] CaptureSmokeControllers()
    {
        var controllers = new List<Process>();
        // Mono runs a managed controller as mono with the executable as its first argument, so
        // there the command line names it instead of the main module.
        foreach (var process in OperatingSystem.IsWindows() ? Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Executable)) : Process.GetProcesses())
        {
            try
            {
                if (OperatingSystem.IsWindows() ? string.Equals(process.MainModule?.FileName, Executable, StringComparison.OrdinalIgnoreCase) : File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').Contains(Executable))
                {
                    controllers.Add(process);
                    continue;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException) { }
            process.Dispose();
        }
        return [.. controllers];
    }
}
