/*
 * Drives a MainWindow through the shared harness to check three things. Window placement survives
 * a close and reopen, and a corrupt placement file falls back to the default layout. The
 * WindowLayout arithmetic clips to and scales within a working area. An appearance request
 * recolours the window, web view and tray menu, and bad parameters are rejected. Every read or
 * change of a control goes through Ui, and each test closes the windows it opens.
 */
using static Cage.Windows.Tests.Harness;

namespace Cage.Windows.Tests;

[Collection("Cage")]
public class WindowTests
{
    /// <summary>
    /// The placement file lives under Backend.Root, so the first test deletes it at the end to
    /// leave later tests without a saved placement.
    /// </summary>
    private static string Placement => Path.Combine(Backend.Root, "window-placement.json");
    /// <summary>
    /// A fixed 1280x1024 working area keeps the layout checks independent of the real monitor.
    /// </summary>
    private static readonly Rectangle area = new(0, 0, 1280, 1024);

    /// <summary>
    /// Reads the window's private "tray" field by reflection.
    /// </summary>
    private static ContextMenuStrip Tray(MainWindow window) => ((NotifyIcon)Field(window, "tray")!).ContextMenuStrip;

    [Fact]
    public void A_closed_window_comes_back_where_it_was_and_a_bad_file_gives_the_default()
    {
        var window = Ready();
        Ui(() => window.Bounds = new Rectangle(40, 30, 900, 600));
        // Closing without quitting hides to the tray and saves the placement all the same.
        Ui(window.Close);
        // Neither visible nor disposed, so the window is hidden rather than destroyed.
        Assert.False(Ui(() => window.Visible || window.IsDisposed));
        Close(window);
        window = Open();
        Assert.Equal(new Rectangle(40, 30, 900, 600), Ui(() => window.Bounds));
        Close(window);

        // Truncated JSON that cannot be parsed as a placement.
        File.WriteAllText(Placement, "{\"X\":");
        window = Open();
        // The expected bounds use a null placement on the window's own screen, so the check holds
        // on any monitor.
        var (bounds, expected) = Ui(() => (window.Bounds, WindowLayout.Bounds(Screen.FromHandle(window.Handle).WorkingArea, MonoDpi.DeviceDpi, null)));
        Assert.Equal(expected, bounds);
        Close(window);
        File.Delete(Placement);
    }

    [Fact]
    public void Layouts_keep_to_the_working_area_and_scale_with_the_dpi()
    {
        // Default at 96 DPI is 1280x800, centred vertically: (1024 - 800) / 2 = 112.
        Assert.Equal(new Rectangle(0, 112, 1280, 800), WindowLayout.Bounds(area, 96, null));
        Assert.Equal(new Size(640, 600), WindowLayout.Minimum(new Rectangle(0, 0, 640, 600), 144));
        // From a larger screen: cut to the working area and moved into it.
        Assert.Equal(area, WindowLayout.Bounds(area, 96, new WindowPlacement(3000, -500, 2560, 1440, 96, false)));
        // Saved at 192 DPI: half the size here, but not below the minimum.
        Assert.Equal(new Rectangle(1280 - 720, 100, 720, 480), WindowLayout.Bounds(area, 96, new WindowPlacement(1200, 100, 1000, 800, 192, false)));
        // Saved at 96 DPI and shown at 144 DPI, 800x600 scales by 1.5 to 1200x900. The position
        // stays because 10 + 1200 and 20 + 900 still fit.
        Assert.Equal(new Rectangle(10, 20, 1200, 900), WindowLayout.Bounds(area, 144, new WindowPlacement(10, 20, 800, 600, 96, false)));
    }

    [Fact]
    public void Appearance_colours_the_window_the_web_view_and_the_tray_menu()
    {
        var window = Ready();
        // Before any appearance the menu takes the window's own colours.
        Ui(() => Tray(window).Show(0, 0));
        Assert.Equal(Ui(() => window.BackColor), Ui(() => Tray(window).BackColor));
        Ui(() => Tray(window).Close());

        Assert.True(Ask(window, new { action = "appearance", mode = "dark", background = "#202124", variant = "dark" }).GetProperty("result").GetBoolean());
        Assert.Equal(Color.FromArgb(0x20, 0x21, 0x24), Ui(() => window.BackColor));
        Assert.Equal(Color.FromArgb(0x20, 0x21, 0x24), Ui(() => Web(window).DefaultBackgroundColor));
        Assert.Equal(Microsoft.Web.WebView2.Core.CoreWebView2PreferredColorScheme.Dark, Ui(() => Core(window).Profile.PreferredColorScheme));
        Ui(() => Tray(window).Show(0, 0));
        var (back, fore, widths) = Ui(() => (Tray(window).BackColor, Tray(window).ForeColor, Tray(window).Items.OfType<ToolStripMenuItem>().Select(item => item.Width).Distinct().Count()));
        Ui(() => Tray(window).Close());
        Assert.Equal(Color.FromArgb(0x20, 0x21, 0x24), back);
        // Without a foreground the text takes whichever of black and white stands out.
        Assert.Equal(Color.White.ToArgb(), fore.ToArgb());
        Assert.Equal(Color.Black, WindowChrome.ContrastingText(Color.FromArgb(0xf0, 0xf0, 0xf0)));
        // One distinct width means every menu item is laid out at the same width.
        Assert.Equal(1, widths);

        // An unknown mode and a non-hex background give the same error text.
        Assert.Equal("外观参数无效", Error(Ask(window, new { action = "appearance", mode = "sepia", background = "#202124" })));
        Assert.Equal("外观参数无效", Error(Ask(window, new { action = "appearance", mode = "light", background = "red" })));
        Close(window);
    }
}
