/*
 * Draws a button as a rounded, gradient-filled "glass" shape instead of the stock look. Mouse,
 * keyboard, focus and enabled-state events update two flags, hovered and pressed, and each change
 * calls Invalidate so OnPaint redraws with the new state. OnPaint stacks a drop shadow, a gradient
 * body, a clipped gloss highlight, a border, an optional blue ring and the text; in high-contrast
 * mode it hands painting back to the base Button. Rounded is static and internal, so other code
 * can build the same outline.
 */
using System.Drawing.Drawing2D;

namespace RemotePC;

internal sealed class GlassButton : Button
{
    private bool hovered;
    private bool pressed;

    public GlassButton()
    {
        // UserPaint makes OnPaint responsible for every pixel, double buffering avoids flicker,
        // and ResizeRedraw repaints the whole face on resize so the corners follow the new size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        // Leaving also clears pressed, so dragging off with the button held does not leave it
        // drawn pushed in.
        pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button shows the pushed look; any other button sets pressed back to false.
        pressed = e.Button == MouseButtons.Left;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only Space sets the pushed look; the base class still receives every key.
        if (e.KeyCode == Keys.Space)
        {
            pressed = true;
            Invalidate();
        }
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Any key release clears pressed, not just Space.
        pressed = false;
        Invalidate();
        base.OnKeyUp(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        pressed = false;
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        pressed = false;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    internal static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is clamped to the shorter side: radius 13 on a 20-high rectangle
        // gives min(26, 20) = 20, so the short ends become full semicircles.
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        // Corner arcs go clockwise from top-left, each sweeping 90 degrees; CloseFigure adds the
        // straight closing edge and AddArc links consecutive arcs with the straight sides.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
        var g = e.Graphics;
        // Clearing to the parent's colour makes the corners outside the rounded path blend into
        // the background.
        g.Clear(Parent?.BackColor ?? SystemColors.Control);
        if (Width < 8 || Height < 8) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // At 144 DPI scale is 1.5, so the body starts 3 px in and is Width - 7.5 by Height - 9,
        // leaving room below for the shadow shifted down by 3 px.
        var scale = DeviceDpi / 96f;
        var r = new RectangleF(2 * scale, 2 * scale, Width - 5 * scale, Height - 6 * scale);
        if (r.Width <= 0 || r.Height <= 0) return;
        // ARGB values are compared because Color equality also compares names, so a colour with
        // the same value but no name would not match.
        var accent = BackColor.ToArgb() == Color.Orange.ToArgb();
        var shadowBounds = r;
        shadowBounds.Offset(0, 2 * scale);
        using var shadowPath = Rounded(shadowBounds, 13 * scale);
        using var shadow = new SolidBrush(Color.FromArgb(Enabled ? 28 : 12, 60, 83, 120));
        g.FillPath(shadow, shadowPath);
        using var path = Rounded(r, 13 * scale);
        // Disabled overrides everything; otherwise pressed tints the top, and the bottom is orange
        // for the accent colour, then blue when hovered.
        var start = !Enabled ? Color.FromArgb(246, 247, 249) : pressed ? Color.FromArgb(204, 225, 249) : Color.White;
        var end = !Enabled ? Color.FromArgb(230, 233, 238) : accent ? Color.FromArgb(255, 203, 119) : hovered ? Color.FromArgb(195, 222, 253) : Color.FromArgb(222, 234, 249);
        using var bg = new LinearGradientBrush(r, start, end, LinearGradientMode.Vertical);
        g.FillPath(bg, path);
        // The graphics state is saved before clipping so Restore removes the clip; the gloss
        // ellipse reaches above the body and the clip keeps it inside the rounded path.
        var state = g.Save();
        g.SetClip(path);
        using var gloss = new LinearGradientBrush(new RectangleF(r.X, r.Y, r.Width, r.Height * .56f), Color.FromArgb(160, Color.White), Color.FromArgb(12, Color.White), LinearGradientMode.Vertical);
        g.FillEllipse(gloss, r.X - r.Width * .12f, r.Y - r.Height * .62f, r.Width * 1.24f, r.Height * 1.2f);
        g.Restore(state);
        using var border = new Pen(Color.FromArgb(230, Color.White), scale);
        g.DrawPath(border, path);
        // && binds tighter than ||, so this is (Enabled and hovered) or (Focused and cues shown);
        // focus draws the ring more opaque than hover alone.
        if (Enabled && hovered || Focused && ShowFocusCues)
        {
            using var focus = new Pen(Color.FromArgb(Focused ? 200 : 90, 50, 128, 228), 1.5f * scale);
            g.DrawPath(focus, path);
        }
        var textBounds = Rectangle.Round(r);
        textBounds.Inflate((int)(-5 * scale), 0);
        // Pressed text drops by at least one pixel even below 96 DPI.
        if (pressed && Enabled) textBounds.Offset(0, (int)Math.Max(1, scale));
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        // Without mnemonics an ampersand prints literally; with them, the underline stays hidden
        // until keyboard cues are shown.
        if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix; else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
        TextRenderer.DrawText(g, Text, Font, textBounds, Enabled ? SettingsPaint.Ink : Color.FromArgb(120, 128, 141), flags);
    }
}
