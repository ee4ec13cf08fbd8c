/*
 * A side panel for viewer settings that takes controls built by the caller and stacks them under
 * bold section headings, in a scrollable area below a fixed header with a title, subtitle and
 * close button. Each row is recorded with a height in 96-DPI units. ArrangeRows lays the rows out
 * top to bottom whenever the panel lays out, the scroller's client size changes or the monitors
 * group resizes. Closing is raised through CloseRequested, from the close button or from Escape. A
 * nested scroller blocks automatic scroll jumps on activation and scrolls only when a button-type
 * control gains focus.
 */
using System.Windows.Forms;

namespace RemotePC;

internal sealed class ViewerSettingsPanel : Panel
{
    /// <summary>
    /// Re-entry guard: ArrangeRows resizes content and changes scroll settings, which can raise
    /// ClientSizeChanged and call ArrangeRows again.
    /// </summary>
    private bool arranging;
    private readonly Panel header = new();
    private readonly Panel content = new();
    /// <summary>
    /// Rows in display order, each with its height in 96-DPI units; a height of 0 leaves the
    /// control's own height in place.
    /// </summary>
    private readonly List<(Control Control, int Height)> rows = new();
    private readonly Label title = new() { Text = L.T("Setări"), AutoSize = false };
    private readonly Label subtitle = new() { Text = L.T("Pentru această cameră · se salvează automat"), AutoEllipsis = true };
    private readonly Button close = new GlassButton
    {
        Name = "CloseSettings",
        Text = "×",
        AccessibleName = L.T("Închide setările"),
    };

    internal Panel Scroller { get; } = new SettingsScroller { Name = "SettingsScroll", AutoScroll = true, TabStop = false };
    internal event EventHandler? CloseRequested;

    internal ViewerSettingsPanel(
        GlassChoiceGroup quality,
        GlassChoiceGroup audio,
        CheckBox video,
        CheckBox smoothing,
        CheckBox actualSize,
        Label imageStatus,
        Label audioStatus,
        Button update,
        Button transfer,
        GlassChoiceGroup? monitors = null)
    {
        Name = "ViewerSettings";
        Visible = false;
        TabStop = false;
        BackColor = Color.FromArgb(240, 245, 252);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Font = new Font("Segoe UI", 9.0f);
        header.BackColor = Color.FromArgb(230, 239, 251);
        title.ForeColor = SettingsPaint.Ink;
        title.Font = new Font(Font.FontFamily, 15.0f, FontStyle.Bold);
        subtitle.ForeColor = SettingsPaint.Muted;
        header.Controls.AddRange([title, subtitle, close]);
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        // Records the row, places it in the content panel and hooks focus tracking for any buttons
        // inside it.
        void Row(Control item, int height)
        {
            rows.Add((item, height));
            content.Controls.Add(item);
            ((SettingsScroller)Scroller).TrackFocus(item);
        }

        // Text is aligned bottom-left in a 34-unit row, so the heading sits just above the rows it
        // introduces.
        void Heading(string text)
        {
            Row(new Label
            {
                Text = text,
                ForeColor = SettingsPaint.Ink,
                Font = new(Font, FontStyle.Bold),
                TextAlign = ContentAlignment.BottomLeft,
            }, 34);
        }

        Controls.Add(Scroller);
        Controls.Add(header);
        Scroller.Controls.Add(content);
        content.BackColor = BackColor;

        // The monitors row has height 0 and keeps its own height, so its size changes must trigger
        // a fresh layout.
        if (monitors is not null)
        {
            Heading(L.T("MONITOARE"));
            Row(monitors, 0);
            monitors.SizeChanged += (_, _) => ArrangeRows();
        }

        Heading(L.T("IMAGINE"));
        quality.AccessibleName = L.T("Calitatea imaginii");
        Row(quality, 0);
        imageStatus.Name = "ImageStatus";
        imageStatus.AutoSize = false;
        imageStatus.AutoEllipsis = true;
        imageStatus.ForeColor = SettingsPaint.Muted;
        Row(imageStatus, 38);

        Heading("AUDIO");
        audio.AccessibleName = L.T("Sursa audio");
        Row(audio, 0);
        audioStatus.Name = "AudioStatus";
        audioStatus.AutoSize = false;
        audioStatus.AutoEllipsis = true;
        audioStatus.MaximumSize = Size.Empty;
        audioStatus.ForeColor = SettingsPaint.Muted;
        Row(audioStatus, 44);

        Heading(L.T("AFIȘARE"));
        Row(video, 72);
        Row(smoothing, 72);
        Row(actualSize, 72);

        Heading(L.T("INSTRUMENTE"));
        Row(transfer, 44);
        Row(update, 44);

        // A scroll bar appearing or vanishing changes the client size, so the rows are laid out
        // again.
        Scroller.ClientSizeChanged += (_, _) => ArrangeRows();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Converts 96-DPI units to device pixels and rounds up; at 144 DPI, Px(480) is 720.
        static int Px(int n, Control control) => (int)Math.Ceiling(n * control.DeviceDpi / 96f);
        base.OnLayout(e);
        // Below 480 units the header shrinks from 78 to 50 units and the subtitle is hidden.
        bool compact = Height < Px(480, this);
        header.Bounds = new(1, 1, Math.Max(1, Width - 2), Px(compact ? 50 : 78, this));
        subtitle.Visible = !compact;
        title.Bounds = new(Px(18, this), Px(10, this), Width - Px(90, this), Px(30, this));
        subtitle.Bounds = new(Px(18, this), Px(44, this), Width - Px(36, this), Px(26, this));
        close.Bounds = new(Width - Px(54, this), Px(10, this), Px(36, this), Px(32, this));
        // The scroller fills the space under the header, inset by 1 pixel so the painted border
        // stays visible; Max(1, ...) keeps sizes positive on a tiny panel.
        Scroller.Bounds = new(1, header.Bottom, Math.Max(1, Width - 2), Math.Max(1, Height - header.Bottom - 1));
        ArrangeRows();
    }

    private void ArrangeRows()
    {
        static int Px(int n, Control control) => (int)Math.Ceiling(n * control.DeviceDpi / 96f);
        if (arranging || rows.Count == 0)
            return;
        arranging = true;
        try
        {
            // The scroll offset is saved before content is resized and restored afterwards.
            var position = Scroller.AutoScrollPosition;
            // Scroll-bar width is always reserved, so rows keep their width whether or not the bar
            // shows; 180 units is the floor.
            int width = Math.Max(Px(180, this), Scroller.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            int y = Px(8, this);
            content.SuspendLayout();
            foreach (var (control, height) in rows)
            {
                control.AutoSize = false;
                // Together with the x of 14, this leaves a 14-unit margin on each side.
                control.Width = Math.Max(1, width - Px(28, this));
                if (height > 0)
                    control.Height = Px(height, this);
                control.Location = new(Px(14, this), y);
                // At 96 DPI the first heading sits at y 8 and is 34 tall, so the next row starts
                // at 50.
                y += control.Height + Px(8, this);
            }
            // The final 8 units add bottom padding below the last row.
            content.Size = new(width, y + Px(8, this));
            content.Location = new(position.X, position.Y);
            content.ResumeLayout(false);
            Scroller.AutoScrollMinSize = new(0, content.Height);
            // AutoScrollPosition reads back negative offsets but takes positive ones, so Y is
            // negated to restore the same place.
            Scroller.AutoScrollPosition = new(0, -position.Y);
        }
        finally
        {
            arranging = false;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The 1-pixel border is drawn within Width-1 and Height-1 so the right and bottom edges
        // stay inside the control, with a corner radius of 14 units.
        using var path = SettingsPaint.Round(new(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), 14 * DeviceDpi / 96f);
        using var pen = new Pen(Color.FromArgb(196, 213, 235));
        e.Graphics.DrawPath(pen, path);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        static int Px(int n, Control control) => (int)Math.Ceiling(n * control.DeviceDpi / 96f);
        base.OnSizeChanged(e);
        if (Width >= 2 && Height >= 2)
        {
            // The region clips the panel to the rounded shape; the old region is disposed only
            // after the new one is set.
            using var path = SettingsPaint.Round(new(0, 0, Width, Height), Px(14, this));
            var previous = Region;
            Region = new(path);
            previous?.Dispose();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled at command-key level so Escape closes from any focused child, and returning true
        // stops further processing.
        if (keyData == Keys.Escape)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Disposes the fonts this panel created: the title font, the bold heading fonts and its own
    /// font.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            title.Font.Dispose();
            foreach (var (control, _) in rows.Where(r => r.Control is Label label && label.Font.Bold))
                control.Font.Dispose();
            Font.Dispose();
        }
        base.Dispose(disposing);
    }

    private sealed class SettingsScroller : Panel
    {
        private bool revealingNewFocus;

        /// <summary>
        /// WinForms calls this when a child is activated; returning the current display location
        /// keeps the view still, so only the Enter handler below moves it.
        /// </summary>
        protected override System.Drawing.Point ScrollToControl(Control activeControl)
        {
            return revealingNewFocus ? base.ScrollToControl(activeControl) : DisplayRectangle.Location;
        }

        /// <summary>
        /// Recurses into child controls so buttons nested inside groups get a handler as well; only
        /// ButtonBase controls, which include check boxes, get one.
        /// </summary>
        internal void TrackFocus(Control control)
        {
            if (control is ButtonBase)
                control.Enter += (_, _) =>
                {
                    revealingNewFocus = true;
                    try { ScrollControlIntoView(control); }
                    finally { revealingNewFocus = false; }
                };
            foreach (Control child in control.Controls)
                TrackFocus(child);
        }
    }
}
