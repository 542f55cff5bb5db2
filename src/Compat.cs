using System.IO.Pipes;

namespace Cage.Windows;

/// <summary>
/// Members of newer .NET that the files call and that net48 lacks, where the Polyfill package
/// does not supply them.
/// </summary>
internal static class Compat
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            // A drive letter with a separator, or a UNC or device path; "C:x" and "\x" are relative.
            : path.Length >= 3 && (path[0] is '\\' or '/' ? path[1] is '\\' or '/' or '?' : path[1] == ':' && path[2] is '\\' or '/' && char.IsLetter(path[0]));
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(PipeOptions)
    {
        // net48's pipe constructors refuse the newer bit, so the pipe keeps its default security
        // there.
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }

    extension(FolderBrowserDialog dialog)
    {
        // net48's dialog always shows its own title, so the description stays in the dialog body.
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}

/// <summary>
/// Mono's Windows Forms has no per-monitor DPI, nor Control.DeviceDpi and LogicalToDeviceUnits:
/// built there (see Cage.csproj), the calls bind to these, at the screen's DPI. Built on Windows
/// they bind to the framework's own members.
/// </summary>
internal static class MonoDpi
{
    public static int DeviceDpi
    {
        get { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)graphics.DpiX; }
    }

    public static int LogicalToDeviceUnits(int value) => value * DeviceDpi / 96;

    extension(Control control)
    {
        public int DeviceDpi => MonoDpi.DeviceDpi;
    }
}

/// <summary>Generated on .NET 6+ only: the same start-up settings for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
