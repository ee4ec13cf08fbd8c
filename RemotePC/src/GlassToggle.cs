using System.ComponentModel;

namespace RemotePC;

/// <summary>
/// A check box drawn as a settings row: title and detail on the left, a switch on the right.
/// </summary>
internal sealed class GlassToggle : CheckBox
{
    private bool hovered;
    private string detail = "";

    public GlassToggle()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // An & in the title is drawn as is, not as an access key.
        UseMnemonic = false;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Detail
    {
        get => detail;
        // Null becomes "". The text doubles as the accessible description.
        set { detail = value ?? ""; AccessibleDescription = detail; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // In high contrast the standard check box drawing is used.
        if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
        var g = e.Graphics;
        var r = SettingsPaint.Face(g, this, false, hovered, Focused && ShowFocusCues);
        // An empty face rectangle means there is nothing to draw.
        if (r.IsEmpty) return;
        var scale = DeviceDpi / 96f;
        // The switch is 38 x 20 at 96 DPI; the knob sits right when checked.
        var track = new RectangleF(r.Right - 52 * scale, r.Y + (r.Height - 20 * scale) / 2, 38 * scale, 20 * scale);
        using (var path = SettingsPaint.Round(track, track.Height / 2))
        using (var fill = new SolidBrush(!Enabled ? Color.FromArgb(214, 219, 226) : Checked ? Color.FromArgb(50, 128, 228) : Color.FromArgb(190, 199, 212)))
            g.FillPath(fill, path);
        // At 96 DPI the knob is 14 x 14, inset 3 from the 20-high track. Checked, it starts 17
        // from the track's right edge.
        var knob = new RectangleF(Checked ? track.Right - track.Height + 3 * scale : track.X + 3 * scale, track.Y + 3 * scale, track.Height - 6 * scale, track.Height - 6 * scale);
        using (var white = new SolidBrush(Color.White)) g.FillEllipse(white, knob);
        int left = (int)(r.X + 14 * scale);
        // The text width is kept at least 1 when the row is narrower than the switch.
        SettingsPaint.Text(g, this, Text, detail, new(left, (int)r.Y, Math.Max(1, (int)(track.X - left - 10 * scale)), (int)r.Height));
    }
}
