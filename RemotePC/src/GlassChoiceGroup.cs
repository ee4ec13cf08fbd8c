using System.ComponentModel;

namespace RemotePC;

/// <summary>One choice of a GlassChoiceGroup; the title is what the choice reads as in text.</summary>
internal sealed record SettingsOption(string Title, string Detail)
{
    public override string ToString() => Title;
}

/// <summary>
/// A column of title-and-detail choices with at most one selected; -1 means none. Each choice is a
/// radio button, so Tab and the arrow keys move through them as in any radio group. The group sizes
/// its own height to its choices.
/// </summary>
internal sealed class GlassChoiceGroup : Control
{
    private readonly List<Choice> choices = [];
    private SettingsOption[] options = [];
    private int selectedIndex = -1;
    private bool syncing;

    internal event EventHandler? SelectedIndexChanged;

    public GlassChoiceGroup()
    {
        // Like a Panel, the group itself never takes focus; Tab goes straight to its choices.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Fit();
    }

    /// <summary>
    /// Setting it from code raises SelectedIndexChanged too, as a ComboBox does; callers that roll
    /// back a failed change guard against that themselves.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, -1);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(value, choices.Count);
            if (value == selectedIndex) return;
            selectedIndex = value;
            // The choices' own CheckedChanged events are ignored while they are brought in line.
            syncing = true;
            try { for (int i = 0; i < choices.Count; i++) choices[i].Checked = i == value; }
            finally { syncing = false; }
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal SettingsOption? SelectedItem => selectedIndex < 0 ? null : options[selectedIndex];

    internal void SetOptions(SettingsOption[] next)
    {
        ClearOptions();
        options = [.. next];
        foreach (var option in options)
        {
            var choice = new Choice { Text = option.Title, Detail = option.Detail, AccessibleDescription = option.Detail };
            choice.CheckedChanged += (_, _) => { if (!syncing && choice.Checked) SelectedIndex = choices.IndexOf(choice); };
            choices.Add(choice);
            Controls.Add(choice);
        }
        Fit();
    }

    internal void ClearOptions()
    {
        SelectedIndex = -1;
        // Removing the focused choice would make the form focus the next control, and a radio
        // button focused from code clicks itself, which could select a choice in another group.
        if (ContainsFocus && FindForm() is { } form) form.ActiveControl = null;
        foreach (var choice in choices) { Controls.Remove(choice); choice.Dispose(); }
        choices.Clear();
        options = [];
        Fit();
    }

    private int Px(int n) => (int)Math.Ceiling(n * DeviceDpi / 96f);

    /// <summary>Rows are 48 pixels high with 6 between them, at 96 DPI.</summary>
    private void Fit()
    {
        Height = Math.Max(1, choices.Count * Px(54) - Px(6));
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        for (int i = 0; i < choices.Count; i++)
            choices[i].SetBounds(0, i * Px(54), Width, Px(48));
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        Fit();
    }

    private sealed class Choice : RadioButton
    {
        private bool hovered;
        internal string Detail = "";

        public Choice()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            UseMnemonic = false;
        }

        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (SystemInformation.HighContrast) { base.OnPaint(e); return; }
            var g = e.Graphics;
            var r = SettingsPaint.Face(g, this, Checked, hovered, Focused && ShowFocusCues);
            if (r.IsEmpty) return;
            var scale = DeviceDpi / 96f;
            // A radio mark on the left: a ring, filled with a dot when selected.
            var diameter = 14 * scale;
            var mark = new RectangleF(r.X + 12 * scale, r.Y + (r.Height - diameter) / 2, diameter, diameter);
            var tone = Enabled ? Color.FromArgb(50, 128, 228) : Color.FromArgb(160, 168, 180);
            using (var ring = new Pen(tone, 1.5f * scale)) g.DrawEllipse(ring, mark);
            if (Checked)
            {
                mark.Inflate(-3.5f * scale, -3.5f * scale);
                using var dot = new SolidBrush(tone);
                g.FillEllipse(dot, mark);
            }
            int left = (int)(r.X + 38 * scale);
            SettingsPaint.Text(g, this, Text, Detail, new(left, (int)r.Y, Math.Max(1, (int)(r.Right - left - 8 * scale)), (int)r.Height));
        }
    }
}
