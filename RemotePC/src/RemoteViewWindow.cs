/*
 * Shows a remote PC's desktop in a WinForms window and, on request, forwards mouse, keyboard and
 * clipboard input to it, along with audio, chat, monitor choice and diagnostics. The constructor
 * only builds controls and wires events. Shown starts four loops (connection, audio, performance,
 * chat). They are awaited without ConfigureAwait(false), so they resume on the UI thread and share
 * the window's fields without locks. The counters connectionVersion, controlEpoch and videoEpoch
 * are captured before each await and compared afterwards, so a result from an older session,
 * control request or video attempt is dropped. Closing cancels the shared lifetime token, which
 * every loop watches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SIPSorcery.Net;

namespace RemotePC;

public sealed class RemoteViewWindow : Form
{
    /// <summary>
    /// Maps a selector position to a profile, so its order must match the option list built in the
    /// constructor. Array.IndexOf returns -1 for a profile that is not listed, which leaves the
    /// selector with no selection.
    /// </summary>
    private static readonly ImageQuality[] QualityOrder =
    [
        ImageQuality.Economic, ImageQuality.Balanced, ImageQuality.Clear,
        ImageQuality.FullHd, ImageQuality.Qhd, ImageQuality.Ultrawide
    ];
    /// <summary>
    /// RunChat rewrites this text as "Chat (n)" while messages from the host are unread, and the
    /// chat window's Activated handler resets it.
    /// </summary>
    readonly Button chatButton = new GlassButton { Name = "OpenChat", Text = "Chat", AutoSize = true, Padding = new(8) };
    ChatWindow? chatWindow;
    readonly ChatBuffer chatBuffer = new();
    int chatUnread;
    bool chatHostReady;
    Task chatWork = Task.CompletedTask;
    /// <summary>
    /// continuityError carries a non-temporary failure from the continuity reader or the heartbeat
    /// into RunConnection, which rethrows it on its next frame-loop pass and so reconnects.
    /// </summary>
    CancellationTokenSource? continuityStop;
    Task continuityWork = Task.CompletedTask;
    Exception? continuityError;
    /// <summary>
    /// nextContinuityAt is a TickCount64 deadline that spaces JPEG fallback requests at least 250
    /// ms apart. The other counters and strings only feed the diagnostic samples.
    /// </summary>
    long nextContinuityAt, continuityFrames, continuityFailures, heartbeatFailures;
    string lastContinuityFailure = "", lastHeartbeatFailure = "", lastVideoStopReason = "";
    /// <summary>
    /// True while the image on screen came from a JPEG fallback during an H.264 session. It is
    /// cleared when a decoded video frame is shown or when continuity is cancelled.
    /// </summary>
    bool continuityPicture;
    /// <summary>
    /// Set when a desktop transition (HTTP 409) interrupted control, so that
    /// ResumeControlAfterFrame asks the host for control again once a fresh JPEG frame arrives.
    /// </summary>
    bool resumeControlAfterFrame;
    /// <summary>
    /// Completed when the JPEG frame request in flight ends. The monitor switch and the 403 input
    /// path await it so they act only after that request has settled.
    /// </summary>
    TaskCompletionSource? jpegFrameSettled;
    /// <summary>
    /// Holds the completion source of the input request being sent. QueuePreparedInput clears it
    /// and completes it in its finally block.
    /// </summary>
    TaskCompletionSource? inputRequestSettled;
    string preferredMonitor;
    bool loadingMonitors, changingMonitor;
    Action<string>? saveMonitorPreference;
    /// <summary>
    /// PasteLocalText reads the local clipboard only through these two assignable delegates.
    /// </summary>
    internal Func<string> ReadClipboardText = () => Clipboard.GetText(TextDataFormat.UnicodeText);
    internal Func<uint> ReadClipboardSequence = ViewerClipboardState.GetClipboardSequenceNumber;
    readonly ViewerClipboardState clipboardState = new();
    readonly RemotePointerButtons pointerButtons = new();
    readonly CheckBox videoToggle = new GlassToggle { Name = "ExperimentalVideo", Text = "Video H.264", Detail = L.T("Revenire automată la JPEG") };
    /// <summary>
    /// Overlaid on the last retained frame while the connection is retried after a temporary
    /// failure. DisplayFrame hides it again.
    /// </summary>
    readonly Label pictureRecoveryNotice = new()
    {
        Name = "PictureRecoveryNotice", AutoSize = true, Visible = false,
        Location = new(12, 12), Padding = new(8), MaximumSize = new(320, 0),
        ForeColor = Color.White, BackColor = Color.FromArgb(35, 47, 64),
        Text = L.T("Ultima imagine primită — reconectare…")
    };
    /// <summary>
    /// While true, the old picture stays on screen, input is refused and the control button stays
    /// disabled until a new frame arrives.
    /// </summary>
    bool retainingPicture;
    long connectionFailures;
    string lastConnectionFailure = "";
    /// <summary>
    /// Resolved once from the saved address. StartRtc uses it to choose a local network route for
    /// the video peer.
    /// </summary>
    readonly Uri videoHostAddress;
    CancellationTokenSource? videoStartCancellation;
    Task videoStartTask = Task.CompletedTask;
    Task videoStopTask = Task.CompletedTask;
    /// <summary>
    /// nextVideoAttemptAt is the tick before which TryStartRtc will not start H.264.
    /// videoRetryFailures drives the exponential backoff in ScheduleVideoRetry.
    /// </summary>
    long nextVideoAttemptAt;
    int videoRetryFailures;
    /// <summary>
    /// Set when the loops start. If shutdown happens before that, RunConnection's finally never
    /// runs, so BeginShutdown disposes the connection itself.
    /// </summary>
    bool connectionStarted;
    RemoteAudioSource activeAudio = RemoteAudioSource.Off;
    Task connectionWork = Task.CompletedTask;
    Task audioWork = Task.CompletedTask;
    Task performanceWork = Task.CompletedTask;
    readonly CancellationTokenSource lifetime = new();
    readonly NativeConnection connection;
    string pcName;
    VideoReceiver? video;
    bool videoStarting;
    /// <summary>
    /// videoShownFrames and videoStatsAt are the baseline for the H.264 FPS shown about once per
    /// second. deliveredFrames counts every DisplayFrame call.
    /// </summary>
    long videoShownFrames, videoStatsAt, deliveredFrames;
    /// <summary>
    /// Only one input command is sent at a time. The monitor switch also takes this lock, so its
    /// button releases cannot interleave with queued input.
    /// </summary>
    readonly SemaphoreSlim inputLock = new(1);
    readonly ControlRequestQueue controlRequests = new();
    readonly Label controlNotice = new() { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new(900, 0), Margin = new(8) };
    readonly RemoteScreen screen = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 24, 38) };
    readonly Label status = new() { Name = "ConnectionStatus", AutoSize = true, Margin = new(12) };
    readonly Button control = new GlassButton { Text = L.T("Preia controlul"), AutoSize = true, Enabled = false, Padding = new(8) };
    readonly GlassChoiceGroup monitorSelector = new() { Name = "MonitorSelection" };
    readonly GlassChoiceGroup audioSelector = new() { Name = "AudioSource" };
    readonly GlassChoiceGroup qualitySelector = new() { Name = "ImageQuality" };
    readonly Label performanceStatus = new()
    {
        Name="VideoPerformance", Dock=DockStyle.Bottom, Height=26, AutoEllipsis=true,
        TextAlign=ContentAlignment.MiddleLeft, Text=L.T("Aștept imaginea…")
    };
    string videoFallbackReason = "";
    readonly Label imageStatus = new() { AutoSize = true, Margin = new(8) };
    readonly Label audioStatus = new() { AutoSize = true, Margin = new(8, 14, 8, 8), MaximumSize = new(600, 0) };
    /// <summary>
    /// Kept parallel to the monitor selector's options. Index 0 holds null, which leaves the
    /// automatic (principal monitor) choice to the connection.
    /// </summary>
    string[] monitorChoices = [null!];
    readonly PendingPointerMoves pointerMoves = new();
    /// <summary>
    /// connectionVersion changes twice per connect attempt, and videoEpoch changes on every start
    /// or cancel of a video attempt. pendingInputs counts QueuePreparedInput calls still in
    /// progress; at 16 control is dropped.
    /// </summary>
    int connectionVersion, videoEpoch, pendingInputs;
    RemoteAudioSource desiredAudio = RemoteAudioSource.Off;
    int audioVersion;
    /// <summary>
    /// releasedCapture is raised around each programmatic capture release, so that the
    /// MouseCaptureChanged handler does not send button-ups a second time.
    /// </summary>
    bool connected, controlling, closing, releasedCapture;
    bool transitionPaused;
    /// <summary>
    /// Advanced whenever control turns on or off, or pending control work must be voided. Control
    /// clicks, queued input and the heartbeat compare the value they captured against it.
    /// </summary>
    int controlEpoch;
    long lastMove;
    /// <summary>
    /// Holds up to 300 anonymous diagnostic samples, oldest first, for the saved video report.
    /// </summary>
    readonly Queue<object> videoDiagnostics = new();
    readonly VideoTimingCounter videoTakeTiming=new();
    /// <summary>
    /// diagnosticPreviousAt stays 0 until the first sample, so the first sample has no CPU
    /// percentage.
    /// </summary>
    long diagnosticStarted=Stopwatch.GetTimestamp(), diagnosticPreviousAt; TimeSpan diagnosticPreviousCpu;
    string diagnosticHost="";
    static readonly JsonSerializerOptions diagnosticJson=new() { WriteIndented=true };

    /// <summary>
    /// Exposes the connection only while connected and not closing. Volatile reads are used because
    /// callers outside the UI loop may read these flags.
    /// </summary>
    internal NativeConnection? UpdateConnection =>
        Volatile.Read(ref connected) && !Volatile.Read(ref closing) ? connection : null;
    /// <summary>
    /// Completes once the connection, audio, performance and chat loops have all finished. Each
    /// task is Task.CompletedTask until the window is first shown.
    /// </summary>
    internal Task BackgroundWork =>
        Task.WhenAll(connectionWork, audioWork, performanceWork, chatWork);
    internal event Action<RemoteAudioSource>? AudioStateChanged;
    /// <summary>
    /// Raises AudioStateChanged only when the source actually changes, so repeated StopPlayback
    /// calls do not flood listeners.
    /// </summary>
    void SetActiveAudio(RemoteAudioSource source)
    {
        if (activeAudio == source) return;
        activeAudio = source;
        AudioStateChanged?.Invoke(source);
    }
    /// <summary>
    /// Reports Off before disposing the player. The same playback instance is later given packets
    /// again through Add, because the field is never replaced.
    /// </summary>
    void StopPlayback()
    {
        SetActiveAudio(RemoteAudioSource.Off);
        playback.Dispose();
    }
    /// <summary>
    /// Changes the name used for chat and dialogs. The title set here is replaced with a
    /// version-rich title on the next successful connect.
    /// </summary>
    internal void Rename(string name)
    {
        pcName = name;
        Text = "ValnoZa — " + name;
    }
    /// <summary>
    /// Public entry point. It supplies a real AudioPlayback and defers everything else to the
    /// internal constructor, which takes an IAudioPlayback.
    /// </summary>
    public RemoteViewWindow(
        SavedPc pc, Action<RemoteAudioSource>? saveAudio = null, Action<ImageQuality>? saveQuality = null,
        Action<string>? saveIdentity = null, Action<bool>? saveSmoothing = null, Action<bool>? saveVideo = null,
        Action<bool>? saveActualSize = null, Action<string>? saveMonitor = null)
        : this(pc, saveAudio, new AudioPlayback(), saveQuality, saveIdentity, saveSmoothing, saveVideo, saveActualSize, saveMonitor)
    { }

    /// <summary>
    /// quality is the profile the user asked for. ActiveQuality can be lower when the host version
    /// does not support it.
    /// </summary>
    ImageQuality quality;
    /// <summary>
    /// The last profile that produced a decoded JPEG in this session. It is reset on each connect
    /// and used by RestoreWorkingQuality to roll back a failing profile.
    /// </summary>
    ImageQuality? lastWorkingQuality;
    /// <summary>
    /// arranging stops ApplyLayout from re-entering itself through the TextChanged and size events
    /// it triggers.
    /// </summary>
    bool arranging, toolbarHidden, expanded;
    FlowLayoutPanel top = null!;
    Button toggleToolbar = null!;
    Button settings = null!;
    ViewerSettingsPanel settingsPane = null!;
    readonly IAudioPlayback playback;
    readonly Action<string>? saveIdentity;

    internal RemoteViewWindow(
        SavedPc pc, Action<RemoteAudioSource>? saveAudio, IAudioPlayback playback, Action<ImageQuality>? saveQuality = null, Action<string>? saveIdentity = null,
        Action<bool>? saveSmoothing = null, Action<bool>? saveVideo = null, Action<bool>? saveActualSize = null, Action<string>? saveMonitor = null)
    {
        Icon = AppBranding.Icon;
        this.playback = playback;
        pcName = pc.Name;
        this.saveIdentity = saveIdentity;
        Text = "ValnoZa — " + pc.Name; Width = 1280; Height = 840; MinimumSize = new(640, 420);
        // The window owns this connection. RunConnection's finally disposes it, or BeginShutdown
        // does if the loops never started.
        connection = new(pc.Address, pc.Fingerprint, pc.Credential, pc.PublicKeyPin);
        InitializeMonitors(pc.Monitor, saveMonitor);
        diagnosticHost=NativeConnection.Address(pc.Address).Host;
        videoHostAddress = NativeConnection.Address(pc.Address);
        screen.Controls.Add(pictureRecoveryNotice);
        top = new() { Dock=DockStyle.Top, Height=65, AutoSize=false, AutoScroll=false, Padding=new(8) };
        top.Controls.Add(control);
        var disconnect=new GlassButton{ Text=L.T("Deconectează"), AutoSize=true, Padding=new(8) };disconnect.Click+=(_,_)=>Close();
        top.Controls.Add(disconnect);
        top.Controls.Add(chatButton);
        top.Controls.Add(status);
        InitializeChat();
        // A saved value that is not a defined enum member (for example, from older settings data)
        // falls back to Balanced.
        quality = Enum.IsDefined(pc.Quality)?pc.Quality:ImageQuality.Balanced;
        qualitySelector.SetOptions([
            new(L.T("Economic"), "720p · H.264 15 / JPEG 5 FPS"),
            new(L.T("Echilibrat"), "900p · H.264 25 / JPEG 10 FPS"),
            new(L.T("Clar"), "H.264 1080p / JPEG 1440p · 25 FPS"),
            new("Fluid", L.T("1080p · până la 30 FPS")),
            new("2K (QHD)", "2560 × 1440 · 25 FPS"),
            new("Ultrawide", L.T("Până la 5120 × 1440 · H.264 25 / JPEG 10 FPS"))
        ]);
        qualitySelector.SelectedIndex=Array.IndexOf(QualityOrder,quality);
        // The preference is saved before quality is assigned. If saving throws, the selector is
        // set back to the old profile; revertingQuality makes the handler ignore the change event
        // that this reset raises. With H.264 running on a profile-aware host, video is stopped so
        // the next attempt negotiates the new profile, and the backoff is cleared so that attempt
        // can start at once.
        bool revertingQuality=false;qualitySelector.SelectedIndexChanged+=async (_,_)=>
        {
            if(revertingQuality||qualitySelector.SelectedIndex<0)return;
            var selected=QualityOrder[qualitySelector.SelectedIndex];
            try
            {
                saveQuality?.Invoke(selected);quality=selected;
                if(videoToggle.Checked&&connected&&VideoProfile.Supported(connection.HostVersion))
                    await StopRtc();
                nextVideoAttemptAt=0;videoRetryFailures=0;
            }catch(Exception ex){revertingQuality=true;qualitySelector.SelectedIndex=Array.IndexOf(QualityOrder,quality);revertingQuality=false;MessageBox.Show(this,L.T("Calitatea nu a fost salvată: ")+ex.Message);}
        };
        audioSelector.SetOptions([
            new(L.T("Oprit"), L.T("Fără redare audio")), new(L.T("Sunetul PC-ului"), L.T("Ieșirea boxelor / căștilor")),
            new(L.T("Microfon"), L.T("Microfonul PC-ului gazdă"))
        ]);
        // The enum value is used directly as the selector index, and the handler casts the index
        // back, so the RemoteAudioSource values must follow the option order: Off, PC sound,
        // microphone.
        desiredAudio=Enum.IsDefined(pc.AudioSource)?pc.AudioSource:RemoteAudioSource.Off;
        audioSelector.SelectedIndex=(int)desiredAudio;
        bool reverting=false;audioSelector.SelectedIndexChanged+=(_,_)=>
        {
            if(reverting||audioSelector.SelectedIndex<0)return;
            var selected=(RemoteAudioSource)audioSelector.SelectedIndex;
            try
            {
                saveAudio?.Invoke(selected);
                // Raising audioVersion makes RunAudio send the choice to the host again even when
                // the source is unchanged, and StopPlayback silences the old stream at once.
                desiredAudio=selected;audioVersion++;StopPlayback();
                audioStatus.Text=L.T("Preferință audio salvată pentru acest PC.");
            }catch(Exception ex){reverting=true;audioSelector.SelectedIndex=(int)desiredAudio;reverting=false;MessageBox.Show(this,L.T("Preferința audio nu a fost salvată: ")+ex.Message);}
        };
        var smoothing=new GlassToggle{ Name="SmoothImage", Text=L.T("Netezire la mărire"), Detail=L.T("Contururi mai fine la redimensionare"), Checked=pc.SmoothImage };
        // Same save-then-apply pattern as quality: on a failed save, the toggle is restored from
        // screen.SmoothImage, and the guard flag stops the restoring change from saving again.
        screen.SmoothImage=pc.SmoothImage;bool restoringSmoothing=false;
        smoothing.CheckedChanged+=(_,_)=>
        {
            if(restoringSmoothing)return;try{saveSmoothing?.Invoke(smoothing.Checked);screen.SmoothImage=smoothing.Checked;screen.Invalidate();}
            catch(Exception ex){restoringSmoothing=true;smoothing.Checked=screen.SmoothImage;restoringSmoothing=false;MessageBox.Show(this,L.T("Preferința nu a fost salvată: ")+ex.Message);}
        };
        var actualSize=new GlassToggle{ Name="ActualSize", Text=L.T("Afișare la 100%"), Detail=L.T("Dimensiune reală · deplasare cu barele"), Checked=pc.ActualSize };
        // The screen's current ActualSize doubles as the last saved value used to roll the toggle
        // back.
        screen.ActualSize=pc.ActualSize;bool restoringSize=false;
        actualSize.CheckedChanged+=(_,_)=>
        {
            if(restoringSize)return;try{saveActualSize?.Invoke(actualSize.Checked);screen.ActualSize=actualSize.Checked;}
            catch(Exception ex){restoringSize=true;actualSize.Checked=screen.ActualSize;restoringSize=false;MessageBox.Show(this,L.T("Preferința de afișare nu a fost salvată: ")+ex.Message);}
        };
        var updateButton=new GlassButton{ Name="UpdateHost", Text=L.T("Actualizează gazda…"), AutoSize=true };
        // Both dialogs are modal and share the window's live connection, and they are disposed
        // when they close.
        updateButton.Click+=(_,_)=>{ using var update=new HostUpdateWindow(connection, pcName);update.ShowDialog(this); };
        var transfer=new GlassButton { Name="TransferFiles", Text=L.T("Transfer fișiere…"), AutoSize=true, Padding=new(8) };
        transfer.Click+=(_,_)=>{using var transferWindow=new FileTransferWindow(connection,pcName);transferWindow.ShowDialog(this);};
        // rememberedVideo is a captured local that keeps the last successfully saved H.264 choice,
        // for rollback when saving fails.
        bool rememberedVideo=pc.UseH264, restoringVideo=false;
        videoToggle.Checked=rememberedVideo;videoToggle.CheckedChanged+=async (_,_)=>
        {
            if(restoringVideo)return;
            try{saveVideo?.Invoke(videoToggle.Checked);rememberedVideo=videoToggle.Checked;}
            catch(Exception ex){restoringVideo=true;videoToggle.Checked=rememberedVideo;restoringVideo=false;MessageBox.Show(this,L.T("Preferința H.264 nu a fost salvată: ")+ex.Message);return;}
            // Clearing the backoff lets RunConnection try H.264 on its next pass when enabled.
            // Unchecking stops the receiver and tells the host to stop video.
            nextVideoAttemptAt = 0;videoRetryFailures = 0;videoFallbackReason="";
            if (!videoToggle.Checked) await StopRtc();
        };
        top.Controls.Add(controlNotice);
        Controls.Add(screen);Controls.Add(top);Controls.Add(performanceStatus);
        settings = new GlassButton { Name="DisplaySettings", Text=L.T("Setări"), AutoSize=true, Padding=new(8) };
        // Index 2 puts Settings right after the control and disconnect buttons, ahead of chat and
        // the status label.
        top.Controls.Add(settings); top.Controls.SetChildIndex(settings, 2);
        settingsPane = new(qualitySelector, audioSelector, videoToggle, smoothing, actualSize, imageStatus, audioStatus, updateButton, transfer,monitorSelector);
        Controls.Add(settingsPane);
        toggleToolbar = new GlassButton{ Name="ToggleToolbar", Text="▴", Width=42, Height=28, TabStop=false, AccessibleName=L.T("Ascunde bara de comenzi"), Anchor=AnchorStyles.Top|AnchorStyles.Right };
        // The toggle lives on the screen rather than the toolbar, so it stays reachable when the
        // toolbar is hidden.
        screen.Controls.Add(toggleToolbar); toggleToolbar.BringToFront();
        var hints=new ToolTip{AutoPopDelay=20000};
        var reportMenu=new ContextMenuStrip();
        reportMenu.Items.Add(L.T("Salvează raportul video…"),null,(_,_)=>SaveVideoReport());
        performanceStatus.ContextMenuStrip=reportMenu;
        hints.SetToolTip(performanceStatus,L.T("Clic dreapta pentru salvarea raportului video de diagnostic."));
        // The tooltip and context menu are not children of the form, so they are disposed
        // explicitly when it closes.
        FormClosed+=(_,_)=>reportMenu.Dispose();FormClosed+=(_,_)=>hints.Dispose();
        toggleToolbar.Click+=(_,_)=>{ toolbarHidden=!toolbarHidden; ApplyLayout(); screen.Focus(); };
        settings.Click+=(_,_)=>{ expanded=!expanded; ApplyLayout(); };
        settingsPane.CloseRequested+=(_,_)=>{ expanded=false; ApplyLayout(); settings.Focus(); };
        // Keeps the toggle pinned 4 px inside the right edge of the image viewport, never at a
        // negative x.
        ClientSizeChanged+=(_,_)=>ApplyLayout(); screen.ViewportChanged+=(_,_)=>toggleToolbar.Location=new(Math.Max(0,screen.Viewport.Right-toggleToolbar.Width-4),3);
        status.TextChanged+=(_,_)=>ApplyLayout(); chatButton.TextChanged+=(_,_)=>ApplyLayout(); controlNotice.TextChanged+=(_,_)=>ApplyLayout();
        Shown+=(_,_)=>ApplyLayout(); ApplyLayout();
        // All sizes are scaled by DeviceDpi/96 and rounded up. At 144 DPI the scale is 1.5, so
        // Scaled(245) = ceiling(367.5) = 368. The status label width is min(Scaled(245),
        // max(Scaled(180), width − Scaled(470))). At 96 DPI and a client width of 1280 this gives
        // min(245, 810) = 245. At a width of 640 it gives max(180, 170) = 180.
        void ApplyLayout()
        {
            if(arranging||IsDisposed)return;
            arranging=true;
            try
            {
                top.Visible=!toolbarHidden;
                performanceStatus.Visible=!toolbarHidden;
                toggleToolbar.Text=toolbarHidden?"▾":"▴";
                toggleToolbar.AccessibleName=toolbarHidden?L.T("Arată bara de comenzi"):L.T("Ascunde bara de comenzi");
                hints.SetToolTip(toggleToolbar,toggleToolbar.AccessibleName);
                toggleToolbar.Location=new(Math.Max(0,screen.Viewport.Right-toggleToolbar.Width-4),3);
                toggleToolbar.BringToFront();
                float scale=DeviceDpi/96f;
                int Scaled(int value)=>(int)Math.Ceiling(value*scale);
                top.SuspendLayout();
                settings.Text=L.T("Setări");
                status.AutoSize=false;status.AutoEllipsis=true;
                status.Size=new(Math.Min(Scaled(245),Math.Max(Scaled(180),ClientSize.Width-Scaled(470))),Scaled(24));
                status.Margin=new(Scaled(6),Scaled(12),Scaled(6),Scaled(4));
                controlNotice.AutoSize=false;controlNotice.AutoEllipsis=true;controlNotice.MaximumSize=Size.Empty;
                controlNotice.Size=new(Math.Max(Scaled(200),ClientSize.Width-Scaled(48)),Scaled(24));
                controlNotice.Visible=controlNotice.Text.Length>0;
                top.SetFlowBreak(controlNotice,true);
                top.ResumeLayout(true);
                // The toolbar's wrapped height is measured at the client width minus a scrollbar's
                // width. It is then held between Scaled(58) and max(Scaled(70), 30% of the client
                // height minus the status bar). For 840 px at 96 DPI, the upper bound is 252 − 26
                // = 226.
                int preferred=top.GetPreferredSize(new(Math.Max(1,ClientSize.Width-SystemInformation.VerticalScrollBarWidth),0)).Height;
                top.Height=Math.Min(Math.Max(Scaled(58),preferred),Math.Max(Scaled(70),(int)(ClientSize.Height*0.3)-performanceStatus.Height));
                settingsPane.Visible=expanded&&!toolbarHidden;
                if(settingsPane.Visible)
                {
                    // On windows shorter than Scaled(600), the settings pane starts near the top
                    // and overlaps the toolbar, so it keeps usable height.
                    int paneTop=ClientSize.Height<Scaled(600)?Scaled(8):top.Bottom+Scaled(8);
                    // The pane is at most Scaled(422) wide and sits Scaled(16) from the right
                    // edge, shrinking on narrow windows. Its height is at least 1 so the bounds
                    // stay valid.
                    settingsPane.Bounds=new(Math.Max(Scaled(8),ClientSize.Width-Scaled(438)),paneTop,
                        Math.Min(Scaled(422),ClientSize.Width-Scaled(16)),Math.Max(1,ClientSize.Height-paneTop-performanceStatus.Height-Scaled(8)));
                    settingsPane.BringToFront();
                }
                hints.SetToolTip(status,status.Text);
                hints.SetToolTip(controlNotice,controlNotice.Text);
            }
            finally{arranging=false;}
        }
        // Each click captures a new controlEpoch, so a later click or state change voids it.
        // controlRequests.Run serializes the request with the heartbeat and with control
        // resumption. If anything changed while the host was answering, or if the window was
        // minimized while turning on, control ends locally and a release is sent to the host.
        control.Click += async (_, _) =>
        {
            int epoch=++controlEpoch;
            var turnOn=!controlling;control.Enabled=false;
            try
            {
                await controlRequests.Run(async () =>
                {
                    if(epoch!=controlEpoch||!connected||closing||retainingPicture)return;
                    await connection.Control(turnOn, lifetime.Token);
                    // Turning control off is accepted even while minimized, but turning it on is
                    // not. The notice is cleared only when control is granted.
                    if(epoch==controlEpoch&&connected&&!closing&&!retainingPicture&&(!ImagePaused||!turnOn)){SetControl(turnOn);if(turnOn)controlNotice.Text="";}
                    else
                    {
                        SetControl(false);
                        if(!closing&&controlNotice.Text.Length==0)controlNotice.Text =L.T("Control anulat: fereastra Viewer a pierdut activarea sau starea conexiunii s-a schimbat.");
                        await connection.Control(false,lifetime.Token);
                    }
                    if(controlling)screen.Focus();
                }, lifetime.Token);
            }
            catch(Exception ex){SetControl(false);if(!closing)controlNotice.Text =L.T("Control oprit: ")+ex.Message;}
            finally{if(!closing)control.Enabled=connected&&!retainingPicture;}
        };
        // Only left (code 0) and right (code 2) buttons are forwarded. pointerButtons.Down returns
        // false for a button already held, which drops the duplicate press. The position is queued
        // before the press so the remote click lands where the cursor is.
        screen.MouseDown += (_, e) =>
        {
            if (!controlling || e.Button is not (MouseButtons.Left or MouseButtons.Right) || screen.Position(e.Location) is not {} position) return;
            int button=e.Button==MouseButtons.Right?2:0;if(!pointerButtons.Down(button))return;
            screen.Focus();screen.Capture=true;QueueInput(position);
            QueueInput(new("down",0,0,button));
        };
        screen.MouseMove += (_, e) =>
        {
            // Moves are throttled to one per 16 ms (about 60 a second) and sent only while the
            // screen has focus.
            if (controlling && screen.ContainsFocus && Environment.TickCount64 - lastMove >= 16 && screen.Position(e.Location, pointerButtons.Any && screen.Capture) is { } position) { lastMove=Environment.TickCount64;QueueInput(position); }
        };
        screen.MouseUp += (_, e) =>
        {
            if (!controlling || e.Button is not (MouseButtons.Left or MouseButtons.Right)) return;
            int button=e.Button==MouseButtons.Right?2:0;if(!pointerButtons.Up(button))return;
            if (screen.Position(e.Location, true) is { } position) QueueInput(position);
            QueueInput(new("up",0,0,button));
            // When the last button is released, capture is dropped with releasedCapture raised, so
            // the capture-changed handler does not send the same ups again.
            if(!pointerButtons.Any) { releasedCapture=true;screen.Capture=false;releasedCapture=false; }
        };
        // Sends an up for each button pointerButtons still considers held, so a press never stays
        // stuck on the host.
        void ReleasePointer()
        {
            foreach(int button in pointerButtons.Release())QueueInput(new("up",0,0,button));
        }
        // Capture lost for any reason other than the code's own release (another window taking the
        // mouse, for example) releases every held button.
        screen.MouseCaptureChanged += (_, _) =>
        {
            if(!releasedCapture && !screen.Capture) ReleasePointer();
        };
        screen.LostFocus += (_, _) =>
        {
            releasedCapture=true;screen.Capture=false;releasedCapture=false;ReleasePointer();
        };
        screen.MouseWheel += (_, e) =>
        {
            // The wheel goes to the host only when controlling with focus and the cursor over the
            // remote image. Otherwise, in 100% view it scrolls locally, with the delta negated so
            // wheel-up scrolls up.
            if (controlling && screen.ContainsFocus && screen.Position(screen.PointToClient(Cursor.Position)) is not null) QueueInput(new("wheel",0,0,0,0,null,e.Delta,false,false,false));
            else if (screen.ActualSize) screen.ScrollBy(0, -e.Delta);
        };
        screen.HorizontalWheel += (_, delta) =>
        {
            if (controlling && screen.ContainsFocus && screen.Position(screen.PointToClient(Cursor.Position)) is not null)
            {
                // Hosts without horizontal-scroll support get a notice instead of a command.
                if (!connection.SupportsHorizontalScroll)
                {
                    controlNotice.Text = L.T("Gazda nu acceptă derularea orizontală. Actualizează Gazda pentru această funcție.");
                    return;
                }
                QueueInput(new("hwheel",0,0,0,0,null,delta,false,false,false));
            }
            else if (screen.ActualSize) screen.ScrollBy(delta, 0);
        };
        screen.KeyDown += (_, e) =>
        {
            if(!controlling) return;
            // Ctrl+V and Shift+Insert paste the local clipboard through PasteLocalText instead of
            // sending the keys.
            if((e.Control&&!e.Alt&&e.KeyCode==Keys.V)||(e.Shift&&!e.Control&&!e.Alt&&e.KeyCode==Keys.Insert)) {
                e.SuppressKeyPress=true;PasteLocalText();return;
            }
            int key=(int)e.KeyCode;
            // Copy shortcuts are still sent to the host below, but the current local clipboard
            // sequence is first recorded with clipboardState.
            if((e.Control&&!e.Alt&&e.KeyCode is Keys.C or Keys.X or Keys.Insert)||(e.Shift&&!e.Control&&!e.Alt&&e.KeyCode==Keys.Delete))
                clipboardState.RemoteCopy(ReadClipboardSequence());
            // Modifier keys alone are never sent. Their state travels as Ctrl, Alt and Shift flags
            // on the next key command.
            if(e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin) { e.SuppressKeyPress=true;return; }
            // Printable keys without Ctrl or Alt arrive as text through KeyPress. Only shortcuts,
            // editing and navigation keys, and F1–F24 become key commands. For example, A alone
            // sends text "a", while Ctrl+A sends key 65 with the Ctrl flag.
            bool shortcut = e.Control || e.Alt || e.KeyCode is Keys.Back or Keys.Tab or Keys.Enter or Keys.Escape or Keys.PageUp or Keys.PageDown
                or Keys.End or Keys.Home or Keys.Left or Keys.Up or Keys.Right or Keys.Down or Keys.Insert or Keys.Delete;
            bool functionKey = e.KeyCode >= Keys.F1 && e.KeyCode <= Keys.F24;
            if(!shortcut && !functionKey) return;
            e.SuppressKeyPress=true;QueueInput(new("key",0,0,0,key,null,0,e.Control,e.Alt,e.Shift));
        };
        screen.KeyPress += (_, e) =>
        {
            // Control characters are skipped because Enter, Tab, Backspace and Escape were already
            // sent as key commands from KeyDown.
            if(!controlling||char.IsControl(e.KeyChar))return;
            e.Handled=true;QueueInput(new("text",0,0,0,0,e.KeyChar.ToString()));
        };
        // Losing activation releases the mouse and any held buttons, but not control itself. The
        // heartbeat reports the window's state to the host separately.
        Deactivate += (_, _) => { releasedCapture=true;screen.Capture=false;releasedCapture=false;ReleasePointer(); };
        Resize += (_, _) =>
        {
            // Minimizing gives up control, drops the picture and stops video. RunConnection then
            // idles in 200 ms steps until the window is restored.
            if (WindowState == FormWindowState.Minimized) { ReleaseControl(L.T("Control oprit: Viewer minimizat.")); ClearScreen();_=StopRtc(); }
        };
        // Nothing touches the network until the form is first shown. This handler runs once,
        // because Shown is raised only once per form.
        Shown += (_, _) => {connectionStarted=true;audioWork=RunAudio();performanceWork=RunPerformance();connectionWork = RunConnection();};
        FormClosing += (_, _) => BeginShutdown();
    }
    /// <summary>
    /// Idempotent through closing. It stops video and audio and cancels the lifetime token so every
    /// loop ends. If the loops never started, nothing else would dispose the connection, so it is
    /// disposed here.
    /// </summary>
    void BeginShutdown()
    {
        if(closing)return;closing=true;CancelVideoAttempt();video?.Dispose();video=null;SetControl(false);StopPlayback();lifetime.Cancel();
        if(!connectionStarted)connection.Dispose();
    }
    /// <summary>
    /// Disposing without a normal close still runs the shutdown sequence before the base class
    /// releases the controls.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) BeginShutdown(); base.Dispose(disposing); }

    /// <summary>
    /// One chat window is reused and only re-created after it has been disposed. The send delegate
    /// throws while chat is unavailable, and that exception surfaces in the chat window.
    /// </summary>
    void InitializeChat()
    {
        chatButton.Click+=(_,_)=>
        {
            if(chatWindow==null||chatWindow.IsDisposed)
            {
                chatWindow=new ChatWindow(pcName,async message=>
                {
                    if(!connected||closing||!connection.SupportsChat)
                        throw new InvalidOperationException(L.T("Chat indisponibil. Așteaptă reconectarea."));
                    await connection.SendChat(message,lifetime.Token);
                });
                // Activating the chat window counts as reading, so the unread badge clears.
                chatWindow.Activated+=(_,_)=>{chatUnread=0;chatButton.Text="Chat";};
                chatWindow.Show(this);
            }
            else
            {
                chatWindow.WindowState=FormWindowState.Normal;
                chatWindow.Activate();
            }
            RefreshChatWindow();
        };
        Shown+=(_,_)=>chatWork=RunChat();
        FormClosed+=(_,_)=>{chatWindow?.Dispose();chatBuffer.Clear();};
    }
    /// <summary>
    /// An explicit error replaces the computed status. Sending is allowed only when connected, the
    /// host supports chat and no error is shown.
    /// </summary>
    void RefreshChatWindow(string? error=null)
    {
        if(chatWindow==null||chatWindow.IsDisposed)return;
        chatWindow.Display(chatBuffer.Messages,pcName,false);
        chatWindow.SetStatus(error??(!connected?L.T("Conexiune întreruptă. Aștept reconectarea…")
            :!connection.SupportsChat?L.T("Chatul necesită gazda ValnoZa / RemotePC 0.9.6 sau mai nouă.")
            :!chatHostReady?L.T("Chat criptat. Mesajele așteaptă deschiderea pictogramei ValnoZa pe desktopul gazdei.")
            :L.T("Chat criptat cu gazda. Nu necesită preluarea controlului.")),connected&&connection.SupportsChat&&error==null);
    }
    /// <summary>
    /// Polls about every 1500 ms, and every 100 ms while the cursor is still behind the feed's
    /// latest sequence. The session captured before each request drops a response that arrives
    /// after a reconnect.
    /// </summary>
    async Task RunChat()
    {
        try
        {
            while(!closing)
            {
                int delay=1500;
                if(connected&&connection.SupportsChat)
                {
                    int session=connectionVersion;
                    try
                    {
                        var feed=await connection.Chat(chatBuffer.Cursor,chatBuffer.Store,lifetime.Token);
                        if(closing)return;
                        if(!connected||session!=connectionVersion)continue;
                        // A new store means the host's history was replaced, so every host message
                        // counts as new. With the same store and cursor 10, host messages 11 and
                        // 12 give an incoming count of 2.
                        long previous=feed.Store==chatBuffer.Store?chatBuffer.Cursor:0;
                        int incoming=feed.Messages.Count(m=>m.Sequence>previous&&m.FromHost);
                        if(feed.Store!=chatBuffer.Store)chatUnread=0;
                        chatBuffer.Apply(feed);
                        chatHostReady=feed.HostReady;
                        // Unread messages only accumulate while the chat window is not the active
                        // form, and the count is capped at 100.
                        chatUnread=Form.ActiveForm!=chatWindow?Math.Min(100,chatUnread+incoming):0;
                        chatButton.Text=chatUnread>0?"Chat ("+chatUnread+")":"Chat";
                        RefreshChatWindow();
                        if(chatBuffer.Cursor<feed.Latest)delay=100;
                    }
                    catch(Exception ex)
                    {
                        if(closing)return;
                        // Authorization or availability failures (401, 403, 503) wipe the local
                        // history, because it may no longer match the host's.
                        if(ex is AccessException {Status:401 or 403 or 503}){chatBuffer.Clear();chatUnread=0;chatButton.Text="Chat";}
                        RefreshChatWindow(L.T("Chat indisponibil temporar: ")+ex.Message);
                    }
                }
                else RefreshChatWindow();
                await Task.Delay(delay,lifetime.Token);
            }
        }
        catch(OperationCanceledException) when(closing||lifetime.IsCancellationRequested){}
    }

    /// <summary>
    /// Once a second, painted FPS is the number of frames painted over the elapsed milliseconds: 42
    /// frames in 1050 ms gives 40.0. Host timing is requested only while an H.264 receiver exists.
    /// The receiver captured beforehand drops stats that return after video was replaced.
    /// </summary>
    private async Task RunPerformance()
    {
        long previousFrames=screen.PaintedFrames;long previousAt=Environment.TickCount64;
        try { while(!closing){await Task.Delay(1000,lifetime.Token);long now=Environment.TickCount64;
            double fps=(screen.PaintedFrames-previousFrames)*1000.0/Math.Max(1,now-previousAt);
            previousFrames=screen.PaintedFrames;previousAt=now;
            VideoReceiver? current=video;
            string mode=!connected?"Deconectat":ImagePaused?L.T("Imagine în pauză"):videoStarting?L.T("Negociere H.264…"):
                continuityPicture?L.T("JPEG temporar — repar H.264")
                :current!=null?"H.264":"JPEG";
            performanceStatus.Text=$"{mode} | {fps:0.0} FPS";
            if(screen.Frame is {} sourceFrame) performanceStatus.Text+=L.F($" | sursă {sourceFrame.Width}×{sourceFrame.Height}");
            if(screen.ActualSize)performanceStatus.Text+=L.T(" | afișare 100%");
            // Shown when the host version forces ActiveQuality below the chosen profile. The text
            // names QHD when that was chosen and Ultrawide otherwise.
            if(quality!=ActiveQuality)performanceStatus.Text+=L.T(quality==ImageQuality.Qhd?" | 2K necesită gazdă 0.9.47+; temporar Clar":" | Ultrawide necesită gazdă 0.9.14+; temporar Clar");
            if(current==null)
            {
                if(!videoStarting&&videoFallbackReason.Length>0)performanceStatus.Text+=" | "+videoFallbackReason;
                // The JPEG path still records a sample each second, with no receiver or host data.
                RecordVideoDiagnostic(null,fps,null,0);
                continue;
            }
            long diagnosticRequestAt=Stopwatch.GetTimestamp();VideoPerformance? diagnosticSample=null;
            try
            {
                var sample=await connection.VideoStats(lifetime.Token);
                // A sample for a receiver that has since stopped is discarded without being
                // displayed or recorded.
                if(!ReferenceEquals(current,video)||closing)continue;
                diagnosticSample=sample;
                performanceStatus.Text+=L.F($" | captură {sample.CaptureMs:0} ms | codare {sample.EncodeMs:0} ms | gazdă total {sample.WorkerMs:0} ms | interval {sample.IntervalMs:0} ms | trimitere {sample.SendMs:0} ms | așteptare {sample.GateWaitMs:0} ms");
            }
            catch(OperationCanceledException) when(closing){return;}
            catch {if(!closing)performanceStatus.Text+=L.T(" | măsurători gazdă indisponibile");}
            RecordVideoDiagnostic(current,fps,diagnosticSample,Stopwatch.GetElapsedTime(diagnosticRequestAt).TotalMilliseconds);
            diagnosticSample=null;
        } }
        catch(OperationCanceledException) when(closing){}
    }

    /// <summary>
    /// applied, appliedVersion and appliedConnection remember what the host was last told. A change
    /// in source, preference version or connection makes the loop reapply. remoteMayBeOn avoids
    /// sending Off to a host that was never asked to stream. Packets are pulled about every 100 ms.
    /// </summary>
    private async Task RunAudio()
    {
        var applied=RemoteAudioSource.Off;int appliedVersion=-1,appliedConnection=-1;bool remoteMayBeOn=false;
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                if(!connected)
                {
                    // Setting appliedConnection to -1 forces the source to be sent again after the
                    // next connect.
                    StopPlayback();applied=RemoteAudioSource.Off;appliedConnection=-1;
                    audioStatus.Text=desiredAudio==RemoteAudioSource.Off?L.T("Audio oprit"):L.T("Audio salvat — aștept conexiunea");
                    await Task.Delay(200, lifetime.Token);continue;
                }
                try
                {
                    int version=audioVersion;int connectionEpoch=connectionVersion;var source=desiredAudio;
                    if(source!=applied||version!=appliedVersion||connectionEpoch!=appliedConnection)
                    {
                        StopPlayback();
                        // Off is sent only when the host may still be streaming.
                        if(source!=RemoteAudioSource.Off||remoteMayBeOn){remoteMayBeOn=source!=RemoteAudioSource.Off;await connection.SetAudio(source,lifetime.Token);}
                        // If the preference or the connection changed during SetAudio, the loop
                        // repeats without marking anything as applied.
                        if(closing||version!=audioVersion||connectionEpoch!=connectionVersion||!connected)continue;
                        applied=source;appliedVersion=version;appliedConnection=connectionEpoch;
                    }
                    if(source==RemoteAudioSource.Off)
                    {
                        audioStatus.Text=L.T("Audio oprit — preferință salvată");await Task.Delay(200, lifetime.Token);continue;
                    }
                    var packet=await connection.Audio(lifetime.Token);
                    if(closing||version!=audioVersion||connectionEpoch!=connectionVersion||!connected)continue;
                    playback.Add(packet);SetActiveAudio(source);
                    audioStatus.Text=source==RemoteAudioSource.Microphone?L.T("Ascultare: microfonul gazdei"):L.T("Ascultare: sunetul PC-ului gazdă");
                    await Task.Delay(100, lifetime.Token);
                }
                catch (OperationCanceledException) when (closing) { return; }
                catch (Exception ex)
                {
                    // Setting appliedVersion to -1 forces a fresh SetAudio. The host is asked to
                    // stop, best effort, and the loop waits 3 s before retrying.
                    StopPlayback();applied=RemoteAudioSource.Off;appliedVersion=-1;
                    if(!closing)
                    {
                        audioStatus.Text=L.T("Audio indisponibil: ") + ex.Message;
                        try{await connection.SetAudio(RemoteAudioSource.Off,lifetime.Token);remoteMayBeOn=false;}catch{}
                        await Task.Delay(3000, lifetime.Token);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (closing) { }
        finally {StopPlayback();}
    }

    /// <summary>
    /// Turning control off also clears the transition flags, held buttons and mouse capture. The
    /// epoch advances only on a real change. The status text is touched only while connected.
    /// </summary>
    void SetControl(bool on)
    {
        if(!on){transitionPaused=resumeControlAfterFrame=false;pointerButtons.Clear();releasedCapture=true;screen.Capture=false;releasedCapture=false;}
        if(controlling!=on)controlEpoch++;
        controlling = on;
        control.Text = on ? L.T("Oprește controlul") : L.T("Preia controlul");
        control.BackColor = on ? Color.Orange : SystemColors.Control;
        if (connected) status.Text = on ? L.T("Control ACTIV") : L.T("Conectat — doar vizualizare");
    }
    /// <summary>
    /// The epoch advances even when not controlling, so control requests still waiting in the queue
    /// are voided. The host release goes through controlRequests to stay ordered with other control
    /// calls, and its failure is ignored.
    /// </summary>
    async void ReleaseControl(string? reason = null)
    {
        if(closing)return;
        controlEpoch++;
        if (!controlling) return;
        SetControl(false); if (reason != null) controlNotice.Text = reason;
        try{await controlRequests.Run(() => connection.Control(false, lifetime.Token), lifetime.Token);}catch{}
    }
    /// <summary>
    /// Queues a placeholder Ctrl+V. The real command is prepared inside the input lock, so the
    /// clipboard is read in order with other input. If clipboardState reports no transfer is
    /// needed, or the clipboard is empty, plain Ctrl+V is sent and the host pastes its own
    /// clipboard. Otherwise the local text is sent as a paste command.
    /// </summary>
    internal void PasteLocalText()
    {
        if (!controlling || !connected || closing || transitionPaused || retainingPicture || changingMonitor) return;
        uint sequence = 0;long revision=0;
        QueuePreparedInput(new("key", 0, 0, 0, (int)Keys.V, null, 0, true, false, false), () =>
        {
            sequence = ReadClipboardSequence();
            revision = clipboardState.Revision;
            if (!clipboardState.NeedsTransfer(sequence))
                return new("key", 0, 0, 0, (int)Keys.V, null, 0, true, false, false);
            // Hosts whose version is missing, unparsable or below 0.7.3 cannot receive pasted
            // text, so the user gets a notice instead.
            if (!Version.TryParse(connection.HostVersion, out var version) || version < new Version(0, 7, 3))
                throw new PasteUnavailableException(L.T("Pentru lipire de pe Viewer, actualizează gazda la 0.7.3 sau ulterior."));
            var text = "";
            bool stable = false;
            // Up to three reads. A read counts as stable only when the clipboard sequence is the
            // same before and after it, which rules out text changing mid-read.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                uint before = ReadClipboardSequence();
                text = ReadClipboardText();
                sequence = ReadClipboardSequence();
                if (before == sequence) { stable = true; break; }
            }
            if (!stable) throw new PasteUnavailableException(L.T("Textul copiat s-a schimbat în timpul citirii. Încearcă lipirea din nou."));
            // A sequence of 0 or empty text falls back to the host's own Ctrl+V.
            if (sequence == 0 || text.Length == 0) return new("key", 0, 0, 0, (int)Keys.V, null, 0, true, false, false);
            ClipboardText.Validate(text);
            return new("paste", 0, 0, 0, 0, text);
        }, command =>
        {
            // A delivered paste is recorded with the sequence and revision read during
            // preparation. This callback runs only when the command was fully sent in the same
            // control epoch.
            if (command.Kind == "paste") clipboardState.Delivered(sequence, revision);
        });
    }
    void QueueInput(InputCommand command) => QueuePreparedInput(command);
    /// <summary>
    /// Steps in order: check state, register the command with pointerMoves, enforce the limit of 16
    /// waiting calls, take the input lock, take the command back, re-check state and epoch, run
    /// prepare, send its packets, then call sent. Plain commands (no prepare or sent) are
    /// registered as mergeable. A null item ends the call without sending.
    /// </summary>
    async void QueuePreparedInput(InputCommand command, Func<InputCommand>? prepare = null, Action<InputCommand>? sent = null)
    {
        if(!controlling||!connected||closing||transitionPaused||retainingPicture||changingMonitor)return;
        var item=pointerMoves.Enqueue(command,controlEpoch,prepare==null&&sent==null);
        if(item==null)return;
        // Too many commands waiting means the host is not keeping up, so control is released
        // instead of queueing more.
        if(pendingInputs>=16){ReleaseControl();controlNotice.Text=L.T("Control oprit: prea multe comenzi așteaptă trimiterea.");return;}
        int epoch=controlEpoch;pendingInputs++;
        bool entered=false;TaskCompletionSource? settled=null;
        try
        {
            await inputLock.WaitAsync(lifetime.Token);entered=true;
            command=pointerMoves.Take(item);
            // State may have changed while waiting for the lock, so the guard is repeated with the
            // epoch captured before waiting.
            if(!controlling||!connected||transitionPaused||retainingPicture||changingMonitor||epoch!=controlEpoch)return;
            // Validation and paste-availability messages are shown as they are. Any other failure
            // reading the clipboard gets a generic notice, and nothing is sent.
            if(prepare!=null){try{command=prepare();}catch(Exception ex){controlNotice.Text=ex is ArgumentException or PasteUnavailableException?ex.Message:L.T("Nu pot citi textul copiat pe acest Viewer. Încearcă din nou.");return;}}
            settled=new(TaskCreationOptions.RunContinuationsAsynchronously);inputRequestSettled=settled;
            // The predicate is checked between packets, so a multi-packet command stops partway
            // once control, connection or epoch changes.
            await PendingPointerMoves.SendPackets(command,
                () => controlling && connected && !closing && !transitionPaused && !retainingPicture && !changingMonitor && epoch == controlEpoch,
                packet => connection.Input(packet, lifetime.Token));
            // The sent callback only runs when the session and epoch still match the ones the
            // command was sent under.
            if (!closing&&connected&&epoch == controlEpoch) sent?.Invoke(command);
        }
        catch(OperationCanceledException) when(closing){}
        catch(AccessException ex) when(command.Kind=="paste"&&ex.Status==422)
        {if(!closing&&epoch==controlEpoch)controlNotice.Text=ex.Message;}
        catch(AccessException ex) when(ex.Status==425){if(!closing&&epoch==controlEpoch)PauseForDesktop();}
        catch(AccessException ex) when(ex.Status==409){if(!closing&&epoch==controlEpoch)RecoverControlAfterDesktopError(ex.Message);}
        catch(Exception ex)
        {
            // On a 403, a JPEG frame request still in flight is awaited before control is
            // released.
            if(ex is AccessException {Status:403} && jpegFrameSettled is {} failedFrame)
                await failedFrame.Task;
            if(!closing&&epoch==controlEpoch){ReleaseControl();controlNotice.Text=L.T("Control oprit la trimiterea comenzii: ")+ex.Message;}
        }
        finally
        {
            // The settle signal is completed before the lock is released, and the pending count
            // drops last, so the limit of 16 covers the whole send.
            if(settled!=null){inputRequestSettled=null;settled.TrySetResult();}
            if(entered) inputLock.Release();
            pendingInputs--;
        }
    }
    /// <summary>
    /// Advancing the epoch voids queued input. transitionPaused blocks input and video until
    /// RunConnection displays the next JPEG frame and clears it.
    /// </summary>
    void PauseForDesktop()
    {
        CancelVideoAttempt();controlEpoch++;transitionPaused=true;
        pointerButtons.Clear();
        releasedCapture=true;screen.Capture=false;releasedCapture=false;
        ClearScreen();
        controlNotice.Text=controlling?L.T("Windows schimbă ecranul. Controlul se reia automat după imaginea nouă."):L.T("Windows schimbă ecranul. Aștept imaginea nouă.");
    }
    /// <summary>
    /// Also ends any retained-picture state, so the recovery notice never stays over an empty
    /// screen.
    /// </summary>
    void ClearScreen()
    {
        retainingPicture=false;pictureRecoveryNotice.Visible=false;
        screen.Frame?.Dispose();screen.Frame=null;screen.Invalidate();
    }
    /// <summary>
    /// Only minimizing pauses the image. Hidden or covered windows keep fetching frames.
    /// </summary>
    bool ImagePaused=>WindowState==FormWindowState.Minimized;
    ImageQuality ActiveQuality => FrameSettings.Compatible(quality, connection.HostVersion);
    /// <summary>
    /// Used as an exception filter on frame requests. It returns true, swallowing the error, for
    /// status 400, 409 or 500 when an earlier profile worked and differs from the failed one. The
    /// switch back happens only if the user has not chosen another profile meanwhile. A 409 keeps
    /// control for resumption; other statuses end control.
    /// </summary>
    bool RestoreWorkingQuality(ImageQuality failed, AccessException error)
    {
        if((error.Status is 400 or 409 or 500)&&lastWorkingQuality is {} working&&working!=failed)
        {
            if(quality==failed)
            {
                quality=working;qualitySelector.SelectedIndex=Array.IndexOf(QualityOrder,working);
                string label=failed==ImageQuality.FullHd?L.T("Fluid 1080p"):failed.ToString();
                controlNotice.Text=L.F($"Profilul {label} a eșuat (HTTP {error.Status}: {error.Message}). Am revenit la profilul anterior.");
                if(error.Status==409)RecoverControlAfterDesktopError(error.Message);
                else{controlEpoch++;SetControl(false);}
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// An attempt counts as current only while its epoch and session match and nothing (monitor
    /// switch, minimize, desktop transition, toggle off, closing) has made video unwanted.
    /// </summary>
    bool VideoAttemptCurrent(int epoch,int session)=>!closing&&!changingMonitor&&connected&&videoToggle.Checked&&!ImagePaused&&!transitionPaused&&epoch==videoEpoch&&session==connectionVersion;
    /// <summary>
    /// The epoch change alone voids an attempt between awaits. Cancelling its token also aborts the
    /// request in flight.
    /// </summary>
    void CancelVideoAttempt()
    {
        videoEpoch++;videoStartCancellation?.Cancel();
    }
    /// <summary>
    /// The selection handler saves the preference, voids queued input, and sends left and right
    /// button-ups under the input lock if controlling (a 403 there is ignored). It then stops
    /// video, switches monitor, and waits for any older JPEG request, whose result is dropped
    /// because the monitor differs. After a 250 ms pause it fetches and shows one frame.
    /// changingMonitor blocks input, video and the frame loop throughout.
    /// </summary>
    void InitializeMonitors(string preferred, Action<string>? save)
    {
        preferredMonitor = preferred;saveMonitorPreference=save;
        monitorSelector.SetOptions([new(L.T("Monitorul principal"), L.T("Alegere automată"))]);
        monitorSelector.SelectedIndex = 0;
        monitorSelector.SelectedIndexChanged += async (_, _) =>
        {
            if(loadingMonitors || changingMonitor || monitorSelector.SelectedIndex < 0) return;
            string selected = monitorChoices[monitorSelector.SelectedIndex];
            // Picking the monitor already in use changes nothing and sends nothing.
            if(selected == connection.Monitor) return;
            changingMonitor = true;
            monitorSelector.Enabled = false;
            try
            {
                saveMonitorPreference?.Invoke(selected);
                preferredMonitor = selected;
                controlEpoch++;
                await inputLock.WaitAsync(lifetime.Token);
                try { if(controlling)
                {
                    await connection.Input(new InputCommand("up",0,0,0),lifetime.Token);
                    await connection.Input(new InputCommand("up",0,0,2),lifetime.Token);
                } }
                catch (AccessException ex) when (ex.Status == 403) { }
                finally { inputLock.Release(); }
                await StopRtc();
                connection.Monitor = selected;
                ClearScreen();
                if(jpegFrameSettled is {} stale)await stale.Task;
                await Task.Delay(250, lifetime.Token);
                using var stream=new MemoryStream(await connection.Frame(ActiveQuality,lifetime.Token));
                using var frame=Image.FromStream(stream);
                DisplayFrame(new Bitmap(frame));
                nextVideoAttemptAt=0;videoRetryFailures=0;
            }
            catch (OperationCanceledException) when (closing) { return; }
            catch (Exception ex) { SetControl(false); controlNotice.Text = ex.Message; }
            finally { changingMonitor = false; monitorSelector.Enabled = true; }
        };
    }
    /// <summary>
    /// Rebuilds the monitor list after each connect. Hosts answering 404 or 405 get only the
    /// automatic entry. "All monitors" is added only for two or more monitors, so two monitors give
    /// choices [automatic, first, second, all]. A saved preference not in the list maps to index 0.
    /// loadingMonitors keeps the handler from treating the rebuild as a user choice.
    /// </summary>
    async Task LoadMonitors()
    {
        loadingMonitors=true;
        try
        {
            DesktopMonitor[] monitors;try{monitors=await connection.Monitors(lifetime.Token);}
            catch(AccessException ex) when(ex.Status is 404 or 405){monitors=[];}
            monitorSelector.ClearOptions();
            var options=new List<SettingsOption>{new(L.T("Monitorul principal"), L.T("Alegere automată"))};
            var values=new List<string>{null!};
            for(int i=0;i<monitors.Length;i++)
            {
                var monitor=monitors[i];options.Add(new(L.T("Monitor")+" "+(i+1), $"{monitor.Width} × {monitor.Height}"+(monitor.Primary?" · "+L.T("Principal"):"")));values.Add(monitor.Id);
            }
            if(monitors.Length>1){options.Add(new(L.T("Toate monitoarele"), L.T("Desktop complet")));values.Add(DesktopMonitors.All);}
            monitorChoices=values.ToArray();monitorSelector.SetOptions(options.ToArray());
            monitorSelector.SelectedIndex=Math.Max(0,values.IndexOf(preferredMonitor));
            connection.Monitor=monitorChoices[monitorSelector.SelectedIndex];
        }
        finally{loadingMonitors=false;}
    }
    /// <summary>
    /// Failures treated as transient: timeouts, gateway and unavailable statuses, cancellation,
    /// socket and stream ends. An HttpRequestException with a null StatusCode carries no response
    /// status, so it also counts as transient.
    /// </summary>
    internal static bool TemporaryPictureFailure(Exception error) => error is AccessException { Status: 408 or 502 or 503 or 504 } ||
        error is HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } ||
        error is OperationCanceledException or TimeoutException or System.Net.Sockets.SocketException or EndOfStreamException;
    /// <summary>
    /// The last frame is kept through a reconnect only when the failure is transient, a frame
    /// exists, and the window is neither closing nor minimized. Otherwise the screen is cleared.
    /// </summary>
    void RetainPictureForReconnect(Exception error)
    {
        connectionFailures++;lastConnectionFailure=error is AccessException access?"HTTP "+access.Status:error.GetType().Name;
        if(closing||ImagePaused||!TemporaryPictureFailure(error)||screen.Frame==null)
        {
            ClearScreen();return;
        }
        retainingPicture=true;pictureRecoveryNotice.Visible=true;pictureRecoveryNotice.BringToFront();
    }
    /// <summary>
    /// Takes ownership of the bitmap and disposes the previous one. A frame that ends a
    /// retained-picture period re-enables the control button.
    /// </summary>
    void DisplayFrame(Bitmap next)
    {
        bool recovering=retainingPicture;retainingPicture=false;pictureRecoveryNotice.Visible=false;
        screen.Frame?.Dispose();screen.Frame=next;screen.PaintLatestFrame();deliveredFrames++;
        if(recovering&&connected&&!closing)control.Enabled=true;
    }
    /// <summary>
    /// Starts at most one attempt at a time. The new videoEpoch is passed to StartRtc, so any older
    /// attempt stops counting as current.
    /// </summary>
    void TryStartRtc()
    {
        if (!VideoAttemptCurrent(videoEpoch,connectionVersion) || video != null || videoStarting || !videoStopTask.IsCompleted || Environment.TickCount64 < nextVideoAttemptAt) return;
        videoStartTask = StartRtc(++videoEpoch,connectionVersion);
    }
    /// <summary>
    /// Backoff is 2000 × 2^min(failures, 3) capped at 10000 ms, so successive failures wait 2, 4, 8
    /// and then 10 s. A host that does not recognize video waits 30 s.
    /// </summary>
    void ScheduleVideoRetry(string reason, bool unsupported=false)
    {
        videoFallbackReason=reason;
        int delay = unsupported ? 30000 : Math.Min(10000, 2000 * (1 << Math.Min(videoRetryFailures++, 3)));
        nextVideoAttemptAt = Environment.TickCount64 + delay;
    }
    /// <summary>
    /// Creates a local offer and sends it to the host, including the profile only when the host
    /// supports profiles. The filtered answer is then applied. The code waits up to 600 × 100 ms
    /// (60 s) for a first decoded frame, and about every second asks the host for a reported error.
    /// The first frame makes the candidate the live receiver.
    /// </summary>
    async Task StartRtc(int epoch,int session)
    {
        videoStarting=true;
        using var attempt=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        videoStartCancellation=attempt;
        VideoReceiver? candidate=null;bool adopted=false;
        try
        {
            imageStatus.Text=L.T("Negociez video H.264…");
            var route=ViewerVideoRoute.ForAddress(videoHostAddress);
            // Hosts without profile support always get FullHd video, whatever the chosen quality.
            var videoQuality=VideoProfile.Supported(connection.HostVersion)?ActiveQuality:ImageQuality.FullHd;
            candidate=new(route?.LocalAddress,videoQuality);
            string localSdp=await VideoPeer.Local(candidate.Peer,true);
            attempt.Token.ThrowIfCancellationRequested();
            VideoDescription description=await connection.StartVideo(new(localSdp,
                VideoProfile.Supported(connection.HostVersion)?videoQuality:null),attempt.Token);
            if(!VideoAttemptCurrent(epoch,session))return;
            // When a local route was chosen, the answer is filtered through it before being
            // applied.
            string sdp=route?.FilterAnswer(description.Sdp)??description.Sdp;
            if(candidate.Peer.setRemoteDescription(new(){type=RTCSdpType.answer,sdp=sdp})!=SetDescriptionResultEnum.OK)
                throw new InvalidOperationException(L.T("Negociere H.264 refuzată."));
            for(int waited=0;waited<600&&candidate.LastFrameAt==0&&VideoAttemptCurrent(epoch,session)&&candidate.Peer.connectionState is not
                (RTCPeerConnectionState.closed or RTCPeerConnectionState.failed);waited++)
            {
                await Task.Delay(100,attempt.Token);
                if(waited%10==9&&candidate.LastFrameAt==0)
                {
                    VideoPerformance? sample=null;
                    try
                    {
                        sample=await connection.VideoStats(attempt.Token);
                    }
                    catch(AccessException ex) when(ex.Status is 404 or 405){}
                    if(sample?.Error is {} diagnostic)throw new InvalidOperationException(L.T("H.264 indisponibil temporar: ")+diagnostic);
                    sample=null;
                }
            }
            if(!VideoAttemptCurrent(epoch,session))return;
            if(candidate.LastFrameAt==0)
            {
                // The host's reported error, if any, is appended to the failure message. Failure
                // to read it is ignored.
                string detail="";try{ if((await connection.VideoStats(attempt.Token)).Error is {} hostError)detail=L.T(" Detaliu gazdă: ")+hostError;}catch{}
                throw new InvalidOperationException(L.T("Fluxul H.264 nu a pornit. Reîncerc automat.") + detail);
            }
            // Clearing candidate keeps the finally block from disposing the adopted receiver.
            video=candidate;candidate=null;adopted=true;
            videoShownFrames=screen.PaintedFrames;videoStatsAt=Environment.TickCount64;
            videoRetryFailures=0;videoFallbackReason="";
            // The quality selector stays usable only when the host can switch profiles.
            qualitySelector.Enabled=VideoProfile.Supported(connection.HostVersion);
            imageStatus.Text=qualitySelector.Enabled?L.T("Video H.264 — profil ")+qualitySelector.SelectedItem:L.T("H.264 1080p — actualizează gazda pentru profiluri");
        }
        catch(OperationCanceledException) when(attempt.IsCancellationRequested){}
        catch(Exception ex)
        {
            if(VideoAttemptCurrent(epoch,session))
            {
                // 404 or 405 means the host lacks the video endpoint, which triggers the 30 s
                // retry.
                bool unsupported=ex is AccessException {Status:404 or 405};
                ScheduleVideoRetry(unsupported?L.T("Gazda nu recunoaște H.264. Actualizează gazda pentru video."):ex.Message,unsupported);
                imageStatus.Text=L.T("JPEG temporar: ")+videoFallbackReason;
            }
        }
        finally
        {
            // An unadopted candidate is disposed. If the same session is still connected, the host
            // is asked to stop the half-started stream.
            candidate?.Dispose();
            if(!adopted&&connected&&session==connectionVersion&&!closing)
            {try{await connection.StopVideo(lifetime.Token);}catch{}}
            videoStartCancellation=null;videoStarting=false;
        }
    }
    /// <summary>
    /// The receiver is dropped at once. If a stop is still running, callers share that task rather
    /// than starting another. StopRtcCore first waits for the continuity read and start attempt, so
    /// the host's stop comes last.
    /// </summary>
    Task StopRtc()
    {
        CancelContinuity();
        CancelVideoAttempt();
        video?.Dispose();
        video = null;
        if (!closing) { qualitySelector.Enabled = true; }
        return videoStopTask.IsCompleted ? videoStopTask = StopRtcCore() : videoStopTask;
    }
    async Task StopRtcCore()
    {
        await continuityWork;
        await videoStartTask;
        try { if (connected && !closing) await connection.StopVideo(lifetime.Token); }
        catch { }
    }
    /// <summary>
    /// Only one fallback request runs at a time. It starts only when video has been silent for at
    /// least 250 ms and the 250 ms spacing since the last request has passed.
    /// </summary>
    void TryContinuityFrame(VideoReceiver receiver,CancellationToken sessionToken)
    {
        if(!continuityWork.IsCompleted||ImagePaused||transitionPaused||Environment.TickCount64<nextContinuityAt||
            Environment.TickCount64-receiver.LastFrameAt<250)return;
        continuityWork=ReadContinuityFrame(receiver,connectionVersion,sessionToken);
    }
    /// <summary>
    /// Each request times out after 1.5 s. The JPEG is dropped if a video frame was decoded
    /// meanwhile, shown by a change in LastFrameAt. A 429 is ignored.
    /// </summary>
    async Task ReadContinuityFrame(VideoReceiver receiver,int session,CancellationToken sessionToken)
    {
        using var request=CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        continuityStop=request;
        request.CancelAfter(1500);
        var settled=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        jpegFrameSettled=settled;
        long decodedAt=receiver.LastFrameAt;
        try
        {
            byte[] data=await connection.Frame(ActiveQuality,request.Token);
            if(!Current()||decodedAt!=receiver.LastFrameAt)return;
            using var stream=new MemoryStream(data);using var decoded=Image.FromStream(stream);
            DisplayFrame(new Bitmap(decoded));continuityFrames++;continuityPicture=true;
            imageStatus.Text=L.T("Imagine de rezervă activă — repar H.264…");
        }
        catch(OperationCanceledException) when(sessionToken.IsCancellationRequested||(request.IsCancellationRequested&&(!Current()||decodedAt==receiver.LastFrameAt))){}
        catch(AccessException ex) when(ex.Status==429){}
        catch(Exception ex)
        {
            // 425 and 409 are handled as desktop transitions. Any other non-transient error is
            // left in continuityError, so the connection loop can end the session.
            if(!Current())return;
            continuityFailures++;lastContinuityFailure=FailureCode(ex);
            if(ex is AccessException {Status:425})PauseForDesktop();
            else if(ex is AccessException {Status:409} hostBusy)RecoverControlAfterDesktopError(hostBusy.Message);
            else if(!TemporaryPictureFailure(ex))continuityError=ex;
        }
        finally
        {
            if(ReferenceEquals(jpegFrameSettled,settled))jpegFrameSettled=null;
            settled.TrySetResult();
            // The next fallback request waits at least 250 ms from when this one ended.
            nextContinuityAt=Environment.TickCount64+250;
            if(ReferenceEquals(continuityStop,request))continuityStop=null;
        }
        // A fallback frame applies only to the same session and receiver, while video is still
        // wanted and visible.
        bool Current() => !closing&&!changingMonitor&&connected&&session==connectionVersion&&
            ReferenceEquals(video,receiver)&&videoToggle.Checked&&!ImagePaused&&!transitionPaused;
    }
    static string FailureCode(Exception error) => error is AccessException access
        ? "HTTP " + access.Status : error.GetType().Name;
    void CancelContinuity()
    {
        continuityStop?.Cancel();continuityPicture=false;
    }
    /// <summary>
    /// About once a second, tells the host whether control is wanted (controlling and not
    /// minimized), with a 2.5 s limit per call. A different answer from the host is adopted only if
    /// no local control change happened during the call. A non-transient failure stores
    /// continuityError and cancels the session token, which ends the frame loop so RunConnection
    /// reconnects.
    /// </summary>
    async Task RunControlHeartbeat(int session,CancellationTokenSource stop)
    {
        CancellationToken token=stop.Token;
        while(!token.IsCancellationRequested&&!closing&&connected&&session==connectionVersion)
        {
            int epoch=controlEpoch;bool? held=null;
            using(var attempt=CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                attempt.CancelAfter(2500);
                try
                {
                    await controlRequests.Run(async()=>
                    {
                        if(token.IsCancellationRequested||closing||!connected||session!=connectionVersion)return;
                        epoch=controlEpoch;
                        held=await connection.Heartbeat(controlling&&!ImagePaused,attempt.Token);
                    },attempt.Token);
                }
                catch(Exception ex)
                {
                    // A timeout alone is counted as a failure. Cancellation of the whole session
                    // returns quietly.
                    if(closing||!connected||session!=connectionVersion||attempt.IsCancellationRequested&&token.IsCancellationRequested)return;
                    heartbeatFailures++;lastHeartbeatFailure=FailureCode(ex);
                    if(ex is not TimeoutException&&!TemporaryPictureFailure(ex))
                    {
                        continuityError=ex;stop.Cancel();return;
                    }
                }
            }
            if(held.HasValue&&epoch==controlEpoch&&held.Value!=controlling)
            {
                SetControl(held.Value);
                if(!held.Value&&!closing)controlNotice.Text=L.T("Control anulat: fereastra Viewer a pierdut activarea sau starea conexiunii s-a schimbat.");
            }
            try{await Task.Delay(1000,token);}catch(OperationCanceledException){return;}
        }
    }
    /// <summary>
    /// The notice is only extended when control was active, because only then will control resume
    /// after the next frame.
    /// </summary>
    void RecoverControlAfterDesktopError(string error)
    {
        resumeControlAfterFrame=controlling;
        PauseForDesktop();
        controlNotice.Text=controlling?L.T("Windows pregătește ecranul. Controlul se reia automat după imaginea nouă. ")+error:error;
    }
    /// <summary>
    /// Asks the host for control again after a transition. If state changed during the call, the
    /// grant is released. On success the epoch advances, voiding stale work. Cancellation
    /// propagates to the frame loop, while other errors end control with a notice.
    /// </summary>
    async Task ResumeControlAfterFrame(CancellationToken token)
    {
        if(!resumeControlAfterFrame||!controlling)return;
        int epoch=controlEpoch,session=connectionVersion;
        bool Current()=>!closing&&connected&&!ImagePaused&&controlling&&resumeControlAfterFrame&&
            epoch==controlEpoch&&session==connectionVersion;
        try
        {
            await controlRequests.Run(async()=>
            {
                if(!Current())return;
                await connection.Control(true,token);
                if(Current()){resumeControlAfterFrame=false;controlEpoch++;}
                else if(!closing&&connected&&session==connectionVersion)await connection.Control(false,token);
            },token);
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
        catch(Exception ex)
        {
            if(epoch==controlEpoch&&session==connectionVersion&&!closing)
            {
                SetControl(false);
                controlNotice.Text=L.T("Control oprit: ")+ex.Message;
            }
        }
    }

    /// <summary>
    /// Each pass resets state and connects. 401 and 495 end the loop for good. Otherwise the pass
    /// marks the session connected, starts the heartbeat and runs the frame loop: H.264 frames when
    /// a receiver is live, else JPEG at the profile's pace. On failure it keeps the picture when it
    /// can and retries after 3 s.
    /// </summary>
    async Task RunConnection()
    {
        try
        {
        while (!lifetime.IsCancellationRequested)
        {
            await StopRtc();
            nextVideoAttemptAt = 0;videoRetryFailures = 0;
            connected = false;
            lastWorkingQuality=null;
            continuityError=null;
            // The version changes before connecting and again once connected, so anything started
            // during the attempt is seen as stale.
            connectionVersion++;
            StopPlayback();
            SetControl(false);control.Enabled = false;if(!retainingPicture)ClearScreen();
            try
            {
                status.Text = L.T("Conectare…");
                try
                {
                    await connection.Connect(lifetime.Token);lifetime.Token.ThrowIfCancellationRequested();
                    await LoadMonitors();
                    // A verified key pin is handed to saveIdentity after every successful connect.
                    Text=L.F($"ValnoZa {typeof(RemoteViewWindow).Assembly.GetName().Version?.ToString(3)} — {pcName} | gazdă {connection.HostVersion ?? L.T("versiune necunoscută")}"); string? pin = connection.VerifiedKeyPin; if (pin != null) saveIdentity?.Invoke(pin);
                }
                catch (AccessException ex) when (ex.Status is 401 or 495)
                {
                    status.Text=ex.Status==401?L.T("Autorizație expirată/revocată. Adaugă din nou PC-ul cu o invitație nouă."):ex.Message;
                    return;
                }
                // clipboardState is reset for each session.
                connected = true;connectionVersion++;clipboardState.Reset();SetControl(false);control.Enabled=!retainingPicture;
                using var sessionStop=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                var sessionToken=sessionStop.Token;
                var heartbeat=RunControlHeartbeat(connectionVersion,sessionStop);
                // Backdating the last frame by 10 s lets the first frame be requested without
                // delay.
                long lastFrameAt = Environment.TickCount64 - 10000;
                try
                {
                while (!sessionToken.IsCancellationRequested)
                {
                    // A failure passed from the continuity reader or heartbeat is rethrown here
                    // and handled like any other session failure.
                    if(continuityError is {} staleError){continuityError=null;throw staleError;}
                    if (changingMonitor) { await Task.Delay(50, sessionToken); continue; }
                    bool minimized = ImagePaused;
                    if(video is {} rtp)
                    {
                        long silentFor=Environment.TickCount64-rtp.LastFrameAt;
                        var peerState=rtp.Peer.connectionState;
                        // Video is stopped when unwanted, paused, silent for over 8 s, or when the
                        // peer has closed or failed. A retry is scheduled only if video is still
                        // wanted and the window is not minimized.
                        if(!videoToggle.Checked||transitionPaused||minimized||silentFor>8000||peerState is
                            RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
                        {
                            // A short code for the stop reason is recorded for the diagnostic
                            // report.
                            lastVideoStopReason=!videoToggle.Checked?"deselected":transitionPaused?"desktop_transition":minimized?"minimized":silentFor>8000?"video_stall":peerState.ToString();
                            await StopRtc();
                            if(videoToggle.Checked&&!minimized)ScheduleVideoRetry(L.T("Flux H.264 întrerupt; reluare automată."));
                        }
                        else
                        {
                            long acquireStarted=Stopwatch.GetTimestamp();
                            // Take returns the newest decoded frame, or null when nothing new
                            // arrived. The time spent is recorded.
                            var frame=rtp.Take();videoTakeTiming.Add(acquireStarted);
                            if(frame!=null)
                            {
                                continuityStop?.Cancel();DisplayFrame(frame);continuityPicture=false;
                            }
                            TryContinuityFrame(rtp,sessionToken);
                            if(Environment.TickCount64-videoStatsAt>=1000)
                            {
                                imageStatus.Text=continuityPicture?L.T("Imagine de rezervă activă — repar H.264…"):L.F($"H.264 — {(screen.PaintedFrames-videoShownFrames)*1000.0/(Environment.TickCount64-videoStatsAt):0.0} FPS afișate");
                                videoShownFrames=screen.PaintedFrames;videoStatsAt=Environment.TickCount64;
                            }
                            // Video polls every 5 ms and skips the JPEG path below.
                            await Task.Delay(5, sessionToken);
                            continue;
                        }
                    }
                    TryStartRtc();
                    var quality = ActiveQuality;
                    imageStatus.Text = minimized ? L.T("Imagine în pauză") : videoStarting
                        ? L.T("Pregătesc H.264; imagine temporară JPEG…") : videoToggle.Checked ? L.T("JPEG temporar — H.264 se reia automat…") : L.T("Imagine activă");
                    // The wait is capped at 25 ms so the loop re-checks video, monitor and pause
                    // state often.
                    long delay=FrameSettings.RemainingDelay(quality,lastFrameAt,Environment.TickCount64);
                    if(minimized || delay > 0)
                    {
                        await Task.Delay(minimized ? 200 : (int)Math.Clamp(delay, 1, 25), sessionToken);continue;
                    }
                    lastFrameAt = Environment.TickCount64;
                    // The monitor is captured so a frame that returns after a switch can be
                    // recognized and dropped.
                    var requestedQuality=quality;string requestedMonitor=connection.Monitor;
                    var settled=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    jpegFrameSettled=settled;
                    try
                    {
                        byte[] encoded = await connection.Frame(requestedQuality,sessionToken);
                        // continue inside the try still runs the finally block, which completes
                        // the settle signal.
                        if (ImagePaused||video!=null||requestedMonitor!=connection.Monitor||changingMonitor) continue;
                        using var stream = new MemoryStream(encoded);
                        using var decoded = Image.FromStream(stream);
                        if(closing)break;
                        // Only a decoded frame marks its profile as working, for
                        // RestoreWorkingQuality.
                        lastWorkingQuality=requestedQuality;
                        DisplayFrame(new Bitmap(decoded));
                        await ResumeControlAfterFrame(sessionToken);
                        // A successful frame ends a desktop transition and clears its notice.
                        if(transitionPaused){transitionPaused=false;controlNotice.Text="";}
                        if(!controlling)status.Text = L.T("Conectat — doar vizualizare");
                    }
                    catch (AccessException ex) when (RestoreWorkingQuality(requestedQuality,ex))
                    {
                    }
                    catch (AccessException ex) when (ex.Status == 425)
                    {
                        PauseForDesktop();
                        await Task.Delay(250, sessionToken);
                    }
                    catch (AccessException ex) when (ex.Status == 429)
                    {
                        // On 429 the loop backs off one full frame interval of the current
                        // profile.
                        await Task.Delay(FrameSettings.For(quality).IntervalMs, sessionToken);
                    }
                    catch (AccessException ex) when (ex.Status == 409)
                    {
                        RecoverControlAfterDesktopError(ex.Message);
                        // A 409 waits a full second before the next frame request.
                        await Task.Delay(1000, sessionToken);
                    }
                    finally
                    {
                        jpegFrameSettled=null;settled.TrySetResult();
                    }
                }
                }
                finally { sessionStop.Cancel();await heartbeat; }
            }
            catch (AccessException ex) when (ex.Status == 495)
            {
                // 495 inside a session also stops retrying, and the message is left as the status.
                status.Text=ex.Message;
                return;
            }
            catch (OperationCanceledException) when (closing) { return; }
            catch (Exception ex)
            {
                // Marking the session down first blocks input and audio before the slower cleanup
                // awaits run.
                connected=false;SetActiveAudio(RemoteAudioSource.Off);SetControl(false);control.Enabled=false;
                RetainPictureForReconnect(ex);
                await StopRtc();
                // Host-provided messages are appended only for AccessException. Other errors show
                // the generic text alone.
                status.Text = L.T("PC indisponibil / restart. Reîncerc în 3 secunde. ")+(ex is AccessException ?ex.Message:"");
                await Task.Delay(3000, lifetime.Token);
            }
        }
        }
        catch(OperationCanceledException) when(closing) { return; }
        finally
        {
            // Always runs at exit. The host is told to disconnect within 1.5 s (best effort)
            // before the connection is disposed.
            connected=false;
            SetActiveAudio(RemoteAudioSource.Off);
            await StopRtc();
            try{using var stop=new CancellationTokenSource(1500);await connection.Disconnect(stop.Token);}catch{}
            connection.Dispose();
            // After disposal the controls are gone, so only the last frame is released.
            if(!IsDisposed){connected=false;SetControl(false);control.Enabled=false;ClearScreen();}
            else screen.Frame?.Dispose();
        }
    }

    /// <summary>
    /// CPU percent is CPU time over wall time, divided by the processor count. For example, 0.5 s
    /// of CPU in 1 s of wall time on 4 processors gives 12.5%.
    /// </summary>
    void RecordVideoDiagnostic(VideoReceiver? receiver,double fps,VideoPerformance? host,double requestMs)
    {
        if(closing)return;
        long now=Stopwatch.GetTimestamp();
        using var process=Process.GetCurrentProcess();TimeSpan cpu=process.TotalProcessorTime;
        double? percent=null;
        if(diagnosticPreviousAt!=0)
        {
            double wall=Stopwatch.GetElapsedTime(diagnosticPreviousAt,now).TotalSeconds;
            percent=(cpu-diagnosticPreviousCpu).TotalSeconds/wall/Environment.ProcessorCount*100;
        }
        diagnosticPreviousAt=now;diagnosticPreviousCpu=cpu;
        var sample=new
        {
            at=DateTimeOffset.UtcNow,uptime=Stopwatch.GetElapsedTime(diagnosticStarted,now).TotalSeconds,
            connectionVersion,videoEpoch,connected,threadId=Environment.CurrentManagedThreadId,
            retainingPicture,connectionFailures,lastConnectionFailure,
            continuityPicture,continuityFrames,continuityFailures,lastContinuityFailure,
            heartbeatFailures,lastHeartbeatFailure,lastVideoStopReason,
            path=ImagePaused?"paused":video!=null&&!continuityPicture?"H264":"JPEG",
            videoSelected=videoToggle.Checked,videoStarting,transitionPaused,
            paintFps=fps,paintedFrames=screen.PaintedFrames,deliveredFrames,
            presentation=screen.ReadPresentation(),
            sourceWidth=screen.Frame?.Width,sourceHeight=screen.Frame?.Height,
            clientWidth=screen.ClientSize.Width,clientHeight=screen.ClientSize.Height,
            dpi=DeviceDpi,smoothing=screen.SmoothImage,actualSize=screen.ActualSize,
            requestedQuality=quality.ToString(),activeQuality=ActiveQuality.ToString(),
            receive=receiver?.ReadDiagnostics(),
            destinationAddress=receiver?.Peer.VideoDestinationEndPoint?.Address.ToString(),
            localAddress=receiver?.Peer.GetRtpChannel().RTPLocalEndPoint?.Address.ToString(),
            rtpAcquire=videoTakeTiming.Read(),paintCallback=screen.PaintTiming.Read(),
            rendering=screen.Rendering,host,
            requestMs,processorPercent=percent,
            workingSetBytes=process.WorkingSet64,
            threadPoolThreads=ThreadPool.ThreadCount,threadPoolPendingWork=ThreadPool.PendingWorkItemCount,
            gcGen0=GC.CollectionCount(0),gcGen1=GC.CollectionCount(1),gcGen2=GC.CollectionCount(2),
            gcPauseMs=GC.GetTotalPauseDuration().TotalMilliseconds
        };
        while (videoDiagnostics.Count >= 300) videoDiagnostics.Dequeue();
        // The oldest samples are dropped first, so at most 300 remain, about five minutes at one
        // sample per second.
        videoDiagnostics.Enqueue(sample);
    }
    /// <summary>
    /// Adds environment facts and a note about what the counters mean. The samples are copied into
    /// an array at serialization time.
    /// </summary>
    internal string BuildVideoReport()=>JsonSerializer.Serialize(new
    {
        schema="RemotePC.Viewer.VideoDiagnostics.v1",
        viewerVersion=typeof(RemoteViewWindow).Assembly.GetName().Version?.ToString(3),
        hostVersion=connection.HostVersion,host=diagnosticHost,
        processors=Environment.ProcessorCount,os=Environment.OSVersion.VersionString,
        networkInterfaces=NetworkInterface.GetAllNetworkInterfaces().Select(n=>new{type=n.NetworkInterfaceType.ToString(),status=n.OperationalStatus.ToString(),n.Speed}).ToArray(),
        note="Timing counters only; no images, audio, clipboard, passwords, credentials or certificate pins. Displayed FPS and framesPresented count distinct images painted by the Viewer, not deliveries or monitor scanout. Presentation counters cover the window lifetime; receiver counters cover each video attempt. Peaks cover the sampling interval. Process CPU covers all Viewer windows. RTP loss is an estimate and can include reordering. Up to 300 recent samples; no automatic file upload.",
        samples=videoDiagnostics.ToArray()
    },diagnosticJson);
    /// <summary>
    /// The file name carries a local timestamp, and the dialog starts on the desktop. A write
    /// failure is shown to the user rather than thrown.
    /// </summary>
    void SaveVideoReport()
    {
        using var dialog=new SaveFileDialog
        {
            Title=L.T("Salvează raportul video pentru diagnostic"),Filter=L.T("Raport video ValnoZa (*.json)|*.json"),
            FileName="Raport-video-Viewer-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".json",
            InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try{File.WriteAllText(dialog.FileName,BuildVideoReport());}
        catch(Exception ex){MessageBox.Show(this,L.T("Raportul nu a fost salvat: ")+ex.Message,"ValnoZa");}
    }
}
