/*
 * Context menu for the tray with no image or check margins and a 9.5 pt menu font. Each time it
 * opens, it resizes its items so they all share one DPI-scaled width.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cage.Windows;

internal sealed class TrayMenu : ContextMenuStrip
{
    public TrayMenu()
    {
        ShowImageMargin = false;
        ShowCheckMargin = false;
        DropShadowEnabled = true;
        Font = new Font(SystemFonts.MenuFont!.FontFamily, 9.5f, FontStyle.Regular, GraphicsUnit.Point);
    }

    protected override void OnOpening(System.ComponentModel.CancelEventArgs e)
    {
        base.OnOpening(e);
        // The width starts at 208 logical units and grows to the widest item's preferred width
        // plus padding. Every item then gets that width minus padding and keeps its own height,
        // except separators, which are fixed at 9 units.
        Padding = new Padding(LogicalToDeviceUnits(6));
        int width = LogicalToDeviceUnits(208);
        foreach (ToolStripItem item in Items)
        {
            if (item is ToolStripSeparator) continue;
            item.Padding = new Padding(LogicalToDeviceUnits(12), LogicalToDeviceUnits(7), LogicalToDeviceUnits(12), LogicalToDeviceUnits(7));
            width = Math.Max(width, item.GetPreferredSize(Size.Empty).Width + Padding.Horizontal);
        }
        foreach (ToolStripItem item in Items)
        {
            int height = item is ToolStripSeparator ? LogicalToDeviceUnits(9) : item.GetPreferredSize(Size.Empty).Height;
            item.AutoSize = false;
            item.Size = new Size(width - Padding.Horizontal, height);
        }
        MinimumSize = new Size(width, 0);
    }
}
