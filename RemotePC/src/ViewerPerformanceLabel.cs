/*
 * Shows the full details text on one line when it fits the padded width, and the shorter summary
 * otherwise. Changing details, summary, font, size or DPI runs one refresh. That refresh sets the
 * height from the font plus DPI-scaled padding, picks the text to show, and keeps the details as
 * the accessible description. Painting draws the chosen text and ends it with an ellipsis if it
 * still overflows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RemotePC;

internal sealed class ViewerPerformanceLabel : Control
{
    private string details = "";
    private string summary = "";

    public ViewerPerformanceLabel()
    {
        // With UserPaint and double buffering, OnPaint draws all of the text itself, and
        // ResizeRedraw repaints it on every resize without flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AccessibleRole = AccessibleRole.StaticText;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    /// <summary>Text complet afișat doar atunci când încape singur.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Details
    {
        get => details;
        set
        {
            details = value;
            RefreshPresentation();
            DetailsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Variantă scurtă, afișată atunci când spațiul disponibil este insuficient.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Summary
    {
        get => summary;
        set
        {
            summary = value;
            RefreshPresentation();
        }
    }

    public event EventHandler? DetailsChanged;

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        RefreshPresentation();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        RefreshPresentation();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        RefreshPresentation();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var bounds = Rectangle.FromLTRB(
            Padding.Left,
            Padding.Top,
            ClientSize.Width - Padding.Right,
            ClientSize.Height - Padding.Bottom);

        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            bounds,
            ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private void RefreshPresentation()
    {
        // Padding scales up from 6 pixels at 96 DPI and is rounded up, so at 120 DPI the value 7.5
        // becomes 8.
        var padding = (int)Math.Ceiling(6 * DeviceDpi / 96d);
        var measured = TextRenderer.MeasureText("Ag", Font);
        var preferredHeight = Math.Max(Font.Height, measured.Height) + padding;
        // Changing Height raises OnSizeChanged, which calls this method again; this check ends
        // that second pass instead of looping.
        if (Height != preferredHeight) Height = preferredHeight;

        var availableWidth = Math.Max(0, ClientSize.Width - Padding.Horizontal);
        var detailsWidth = TextRenderer.MeasureText(
            details ?? "",
            Font,
            Size.Empty,
            TextFormatFlags.SingleLine).Width;
        // The summary is used only when the details overflow and the summary is not empty; for
        // example, 300 px of details in 200 px of available width shows the summary.
        var display = detailsWidth <= availableWidth || string.IsNullOrEmpty(summary) ? details : summary;
        if (Text != display) Text = display;
        AccessibleDescription = details;
    }
}
