using System.Drawing.Drawing2D;

namespace RemotePC;

/// <summary>Colours and shapes shared by the settings pane and its glass controls.</summary>
internal static class SettingsPaint
{
    internal static Color Ink => Color.FromArgb(31, 49, 74);
    internal static Color Muted => Color.FromArgb(92, 106, 126);

    internal static GraphicsPath Round(RectangleF bounds, float radius) => GlassButton.Rounded(bounds, radius);

    /// <summary>
    /// Draws the rounded face of a settings row: white when idle, blue-tinted when hovered or
    /// selected, grey when disabled, with a dotted inner ring when focused. Returns the face.
    /// </summary>
    internal static RectangleF Face(Graphics g, Control control, bool selected, bool hovered, bool focused)
    {
        g.Clear(control.Parent?.BackColor ?? SystemColors.Control);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = control.DeviceDpi / 96f;
        var r = new RectangleF(scale, scale, control.Width - 2 * scale - 1, control.Height - 2 * scale - 1);
        if (r.Width <= 0 || r.Height <= 0) return RectangleF.Empty;
        using var path = Round(r, 10 * scale);
        var start = !control.Enabled ? Color.FromArgb(246, 247, 249) : selected ? Color.FromArgb(236, 244, 255) : Color.White;
        var end = !control.Enabled ? Color.FromArgb(230, 233, 238) : selected ? Color.FromArgb(204, 225, 249) : hovered ? Color.FromArgb(222, 234, 249) : Color.FromArgb(244, 248, 253);
        using var bg = new LinearGradientBrush(r, start, end, LinearGradientMode.Vertical);
        g.FillPath(bg, path);
        using var border = new Pen(selected && control.Enabled ? Color.FromArgb(50, 128, 228) : Color.FromArgb(196, 213, 235), (selected ? 1.5f : 1f) * scale);
        g.DrawPath(border, path);
        if (focused)
        {
            using var focus = new Pen(Color.FromArgb(200, 50, 128, 228), 1.5f * scale) { DashStyle = DashStyle.Dot };
            var inner = RectangleF.Inflate(r, -3 * scale, -3 * scale);
            if (inner.Width > 0 && inner.Height > 0) { using var ring = Round(inner, 8 * scale); g.DrawPath(focus, ring); }
        }
        return r;
    }

    /// <summary>Title on the upper half of the text area and detail on the lower half.</summary>
    internal static void Text(Graphics g, Control control, string title, string detail, Rectangle area)
    {
        var upper = area with { Height = area.Height / 2 };
        var lower = area with { Y = area.Y + area.Height / 2, Height = area.Height - area.Height / 2 };
        var flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        var disabled = Color.FromArgb(120, 128, 141);
        TextRenderer.DrawText(g, title, control.Font, upper, control.Enabled ? Ink : disabled, flags | TextFormatFlags.Bottom);
        TextRenderer.DrawText(g, detail, control.Font, lower, control.Enabled ? Muted : disabled, flags | TextFormatFlags.Top);
    }
}
