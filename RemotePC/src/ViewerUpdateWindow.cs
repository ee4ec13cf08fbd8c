/*
 * Lets the user choose a viewer update ZIP, copy it into a fresh per-attempt folder under the
 * profile directory, and verify it off the UI thread, keeping its version and hash. Install then
 * backs up the profile and starts an elevated helper with the attempt id, archive path and hash.
 * It polls the helper's state until the helper reports ready, reaches a terminal phase, exits, or
 * four minutes pass. On ready the id is exposed through PreparedJob and the window closes with OK.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RemotePC;

sealed class ViewerUpdateWindow : Form
{
    readonly string profileDirectory;
    /// <summary>
    /// Path of the verified local copy; null until a selection passes every check, which keeps
    /// Install disabled.
    /// </summary>
    string? archive;
    /// <summary>
    /// The id names the download folder, the backup folder and the helper argument, and it is the
    /// key used to read the helper's state.
    /// </summary>
    string? archiveHash, version, id;
    /// <summary>
    /// While true, the FormClosing handler cancels every close, including the cancel button and the
    /// title bar.
    /// </summary>
    bool busy;
    internal string? PreparedJob { get; private set; }
    readonly Label status = new() { Dock = DockStyle.Fill, Padding = new Padding(20), AutoEllipsis = true };
    readonly ProgressBar progress = new() { Dock = DockStyle.Bottom, Height = 22, Style = ProgressBarStyle.Marquee, Visible = false };
    readonly Button select = new GlassButton { Name = "SelectViewerPackage", Text = L.T("Alege pachetul ZIP…"), AutoSize = true, Padding = new Padding(8) };
    readonly Button install = new GlassButton { Name = "InstallViewerPackage", Text = L.T("Instalează și redeschide Viewerul"), AutoSize = true, Padding = new Padding(8), Enabled = false };
    readonly Button cancel = new GlassButton { Text = L.T("Închide"), AutoSize = true, Padding = new Padding(8) };
    internal ViewerUpdateWindow(string profileDirectory)
    {
        this.profileDirectory = profileDirectory;
        Icon = AppBranding.Icon;
        Text = L.T("Actualizează ValnoZa Viewer");
        ClientSize = new Size(690, 290); MinimumSize = new Size(660, 330); StartPosition = FormStartPosition.CenterParent;
        status.Text = L.F($"Versiunea instalată: {typeof(ClientWindow).Assembly.GetName().Version!.ToString(3)}\n\nAlege pachetul ZIP ValnoZa-Viewer primit pentru actualizare. Nu trebuie extras.\n\nLista, autorizările și setările se păstrează. Conexiunile de pe acest Viewer se vor închide în timpul instalării.");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(12) };
        buttons.Controls.AddRange(new Control[] { select, install, cancel });
        Controls.Add(status); Controls.Add(progress); Controls.Add(buttons);
        select.Click += async (_, _) => await SelectPackage();
        install.Click += async (_, _) => await Install();
        cancel.Click += (_, _) => Close();
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
    }
    /// <summary>
    /// Install is enabled only when idle and an archive exists, so after a failed selection it
    /// stays disabled.
    /// </summary>
    void Working(bool value) { busy = value; select.Enabled = cancel.Enabled = !value; install.Enabled = !value && archive != null; progress.Visible = value; UseWaitCursor = value; }
    async Task SelectPackage()
    {
        using var open = new OpenFileDialog { Title = L.T("Alege ZIP-ul ValnoZa Viewer"), Filter = L.T("Pachet Viewer ZIP|*.zip"), CheckFileExists = true };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // The archive is cleared first, so a package that fails its checks can't be installed from
        // a previous selection.
        archive = null; Working(true); status.Text = L.T("Copiez pachetul local și verific semnătura și fișierele…");
        try
        {
            // Each selection gets a new id, so a retry never reuses or overwrites an earlier
            // attempt's folder.
            id = Guid.NewGuid().ToString("N");
            var folder = Path.Combine(profileDirectory, "update-downloads", id);
            _ = Directory.CreateDirectory(folder);
            var copied = Path.Combine(folder, "viewer.zip");
            // Copying, manifest reading, the newer-version check and hashing run on a pool thread;
            // any throw reaches the catch with the archive still null.
            var result = await Task.Run(() => {
                ViewerUpdateInstaller.CopyArchive(open.FileName, copied);
                var manifest = UpdatePackage.ReadArchive(copied, viewer: true); UpdatePackage.RequireNewer(manifest, typeof(ClientWindow).Assembly.GetName().Version!, true);
                // The hash is taken from the local copy rather than the picked file, so it
                // describes exactly the bytes the helper is told to read.
                return (manifest.Version, Hash: ViewerUpdateInstaller.Hash(copied));
            });
            // These fields are assigned only after every check inside the task has passed.
            archive = copied; version = result.Version; archiveHash = result.Hash;
            status.Text = L.F($"Pachet verificat: ValnoZa Viewer {version}\n\nApasă «Instalează și redeschide Viewerul», apoi acceptă confirmarea Windows.\n\nSe creează un backup local al setărilor și se păstrează programul vechi pentru recuperare. Gazdele nu sunt actualizate.");
        }
        catch (Exception exception) { status.Text = L.T("Pachetul nu poate fi folosit: ") + exception.Message; }
        finally { Working(false); }
    }
    async Task Install()
    {
        if (archive == null || id == null || archiveHash == null) return;
        Working(true); status.Text = L.T("Creez backupul local și aștept confirmarea administratorului Windows…");
        // The finally block disables Install on every outcome, so a further attempt needs a new
        // package selection.
        try
        {
            var backup = Path.Combine(profileDirectory, "update-backups", id);
            // The profile backup finishes before the helper starts, so a backup failure stops the
            // update before any elevation prompt appears.
            await Task.Run(() => ViewerUpdateInstaller.BackupProfile(profileDirectory, backup));
            // UseShellExecute with the runas verb asks Windows for elevation; a null process is
            // turned into an exception.
            using var helper = Process.Start(new ProcessStartInfo(Path.Combine(ViewerUpdateInstaller.InstallDirectory, "ValnoZa.exe")) { UseShellExecute = true, Verb = "runas", ArgumentList = { "--viewer-update-prepare", id, archive, archiveHash } }) ?? throw new IOException(L.T("Actualizatorul nu a pornit."));
            var wait = Stopwatch.StartNew();
            // Polling every 350 ms for four minutes allows roughly 685 state checks.
            while (wait.Elapsed < TimeSpan.FromMinutes(4))
            {
                var exited = helper.HasExited;
                var state = ViewerUpdateInstaller.ReadState(id);
                if (state != null)
                {
                    status.Text = state.Message;
                    // Working(false) runs before Close because a busy window would cancel its own
                    // close.
                    if (state.Phase == "ready") { PreparedJob = id; Working(false); DialogResult = DialogResult.OK; Close(); return; }
                    if (ViewerUpdateInstaller.Terminal(state.Phase)) throw new IOException(state.Message);
                }
                // Exit is sampled before the state is read, so a helper that wrote "ready" and then
                // quit still counts as prepared.
                if (exited) throw new IOException(L.T("Actualizatorul s-a închis înainte de pregătire. Viewerul existent nu a fost înlocuit."));
                await Task.Delay(350);
            }
            throw new IOException(L.T("Pregătirea durează prea mult. Viewerul rămâne deschis; verifică spațiul liber și încearcă din nou."));
        }
        catch (Win32Exception win) when (win.NativeErrorCode == 1223) { status.Text = L.T("Actualizarea a fost anulată la confirmarea Windows. Poți continua cu versiunea curentă."); }
        catch (Exception exception) { status.Text = L.T("Actualizare nefinalizată: ") + exception.Message; }
        finally { if (!IsDisposed) { Working(false); install.Enabled = false; } }
    }
}
