namespace Cage.Windows;

/// <summary>The window's normal bounds as saved in window-placement.json, with the DPI they had.</summary>
internal sealed record WindowPlacement(int X, int Y, int Width, int Height, int Dpi, bool Maximized);

internal static class WindowLayout
{
    /// <summary>The smallest window, scaled for the DPI and never larger than the working area.</summary>
    public static Size Minimum(Rectangle area, int dpi) => new(Math.Min(Scale(720, dpi), area.Width), Math.Min(Scale(480, dpi), area.Height));

    /// <summary>
    /// Without a usable placement the window gets a default size centred in the working area; a
    /// saved one is scaled from its DPI to this one, kept between the minimum and the working area
    /// and moved inside it.
    /// </summary>
    public static Rectangle Bounds(Rectangle area, int dpi, WindowPlacement? saved)
    {
        if (saved is null || saved.Width <= 0 || saved.Height <= 0 || saved.Dpi <= 0)
        {
            var size = new Size(Math.Min(Scale(1280, dpi), area.Width), Math.Min(Scale(800, dpi), area.Height));
            return new(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height);
        }
        var minimum = Minimum(area, dpi);
        // Computed in long so that a size from a corrupt file cannot overflow before the clamp.
        var width = (int)Math.Min(Math.Max((long)saved.Width * dpi / saved.Dpi, minimum.Width), area.Width);
        var height = (int)Math.Min(Math.Max((long)saved.Height * dpi / saved.Dpi, minimum.Height), area.Height);
        return new(Math.Min(Math.Max(saved.X, area.Left), area.Right - width), Math.Min(Math.Max(saved.Y, area.Top), area.Bottom - height), width, height);
    }

    private static int Scale(int logical, int dpi) => logical * dpi / 96;
}
