/*
 * Base form for windows that live in the notification area. A user close is turned into a hide
 * while the tray icon is shown. CloseIndicator is the way to really close it. Starting in the tray
 * swallows the first request to show, yet the window handle is still created. Subclasses add stop,
 * exit and chat entries to the shared context menu, and OpenWindow restores the window.
 */
namespace RemotePC;

public class TrayHostWindow : Form
{
    private readonly NotifyIcon tray = new()
    {
        Icon = AppBranding.Icon,
        Text = "ValnoZa",
    };
    private readonly ContextMenuStrip menu = new();
    /// <summary>
    /// Set by the constructor when starting in the tray, and cleared by the first show request or
    /// by OpenWindow.
    /// </summary>
    private bool initialHidden;
    /// <summary>
    /// Set only by CloseIndicator, so OnFormClosing lets that close go through.
    /// </summary>
    private bool exitIndicator;
    private readonly bool showTray;

    protected TrayHostWindow(bool startInTray, bool showTray = true)
    {
        Icon = AppBranding.Icon;
        this.showTray = showTray;
        initialHidden = startInTray;
        if (startInTray) ShowInTaskbar = false;
        tray.ContextMenuStrip = menu;
        menu.Items.Add(L.T("Deschide ValnoZa"), null, (_, _) => OpenWindow());
        tray.DoubleClick += (_, _) => OpenWindow();
        tray.Visible = showTray;
    }

    protected void AddTrayStop(Action stop) => menu.Items.Add(L.T("OPREȘTE ACCESUL"), null, (_, _) => stop());
    protected void AddTrayExit() => menu.Items.Add(L.T("Închide pictograma (serviciul continuă)"), null, (_, _) => CloseIndicator());
    protected void AddTrayChat(Action open)
    {
        menu.Items.Add(L.T("Chat cu Viewerele…"), null, (_, _) => open());
        tray.BalloonTipClicked += (_, _) => open();
    }
    protected void NotifyChat(string viewer)
    {
        if (showTray) tray.ShowBalloonTip(5000, L.T("ValnoZa — mesaj nou"),
            L.T("Ai primit un mesaj de la ") + viewer + L.T(". Apasă aici pentru chat."), ToolTipIcon.Info);
    }
    /// <summary>
    /// Status text is cut to its first 63 characters, so an 80-character status keeps only the
    /// first 63.
    /// </summary>
    protected void TrayStatus(string text) => tray.Text = text.Length > 63 ? text[..63] : text;
    internal void OpenWindow()
    {
        initialHidden = false;
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
    protected void CloseIndicator()
    {
        exitIndicator = true;
        Close();
    }

    protected override void SetVisibleCore(bool value)
    {
        // The first show while hidden still creates the handle, so the form exists as a window
        // while it stays invisible and off the taskbar.
        if (value && initialHidden)
        {
            initialHidden = false;
            ShowInTaskbar = false;
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
            return;
        }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Only user-initiated closes are cancelled; other close reasons, or any close with the
        // tray icon hidden, proceed.
        if (showTray && !exitIndicator && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            ShowInTaskbar = false;
            Hide();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The icon is hidden before disposal so it is removed from the notification area at
            // once.
            tray.Visible = false;
            tray.Dispose();
            menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
