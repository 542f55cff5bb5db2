using System.Runtime.InteropServices;

namespace Cage.Windows;

/// <summary>
/// Colours the title bar, the menu strip and the tray menu with the workbench's appearance.
/// </summary>
internal sealed class WindowChrome(Color background, Color foreground, bool dark)
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private readonly Color background = background, foreground = foreground;
    // Hover and separators are the text colour blended into the background.
    private readonly Color hover = Blend(background, foreground, 0.12), separator = Blend(background, foreground, 0.25);

    public void Apply(nint handle, MenuStrip? menuStrip)
    {
        // Dark title bars came with Windows 10 20H1 and caption colours with Windows 11; older
        // builds, and other systems, keep their own chrome.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)) Attribute(handle, 20, dark ? 1 : 0);
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            Attribute(handle, 35, ColorTranslator.ToWin32(background));
            Attribute(handle, 36, ColorTranslator.ToWin32(foreground));
        }
        if (menuStrip is not null) ApplyMenu(menuStrip);
    }

    private static void Attribute(nint handle, int attribute, int value) => DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int));

    public void ApplyMenu(ToolStrip menu)
    {
        menu.BackColor = background;
        menu.ForeColor = foreground;
        menu.Renderer = new ToolStripProfessionalRenderer(new Colors(this)) { RoundedEdges = false };
        foreach (ToolStripItem item in menu.Items) item.ForeColor = foreground;
    }

    /// <summary>Black or white text, whichever stands out on the background by its luminance.</summary>
    public static Color ContrastingText(Color color) =>
        0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B) > 0.179 ? Color.Black : Color.White;

    private static double Linear(byte channel) => channel / 255.0 <= 0.04045 ? channel / 255.0 / 12.92 : Math.Pow((channel / 255.0 + 0.055) / 1.055, 2.4);

    private static Color Blend(Color from, Color to, double amount) =>
        Color.FromArgb((int)(from.R + (to.R - from.R) * amount), (int)(from.G + (to.G - from.G) * amount), (int)(from.B + (to.B - from.B) * amount));

    private sealed class Colors(WindowChrome chrome) : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => chrome.background;
        public override Color ImageMarginGradientBegin => chrome.background;
        public override Color ImageMarginGradientMiddle => chrome.background;
        public override Color ImageMarginGradientEnd => chrome.background;
        public override Color MenuStripGradientBegin => chrome.background;
        public override Color MenuStripGradientEnd => chrome.background;
        public override Color MenuBorder => chrome.separator;
        public override Color MenuItemBorder => chrome.hover;
        public override Color MenuItemSelected => chrome.hover;
        public override Color MenuItemSelectedGradientBegin => chrome.hover;
        public override Color MenuItemSelectedGradientEnd => chrome.hover;
        public override Color SeparatorDark => chrome.separator;
        public override Color SeparatorLight => chrome.separator;
    }
}
