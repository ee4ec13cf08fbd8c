/*
 * Lets the viewer copy files to and from the connected host. It lists a host folder, uploads a
 * locally picked file into that folder, and downloads a selected entry to a local path. It also
 * lets the user pick another host folder when the host supports that. Every action goes through
 * Run, which allows one operation at a time, ties its cancellation to the window's lifetime, and
 * disables the buttons while it runs. The remoteFolder field is shared by all of these: each
 * listing, upload and download sends it, and each listing or folder choice replaces it.
 */
namespace RemotePC;

internal sealed class FileTransferWindow : Form
{
    internal FileTransferWindow(NativeConnection connection, string name)
    {
        Icon = AppBranding.Icon;
        this.connection = connection; hostName = name; Text = L.T("Transfer fișiere — gazdă: ") + name;
        Width = 920; Height = 560; MinimumSize = new Size(660, 440); StartPosition = FormStartPosition.CenterParent;
        refresh.Click += async (_, _) => await Run(LoadFiles);
        upload.Click += async (_, _) =>
        {
            using var picker = new OpenFileDialog { Title = L.T("1. Alege fișierul de pe ACEST VIEWER"), CheckFileExists = true };
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // Hosts that cannot browse receive the upload in the current remoteFolder without
            // asking; on newer hosts, cancelling the folder picker abandons the upload.
            if (CanBrowse && !ChooseHostFolder()) return;
            await Run(async ct =>
            {
                var result = await FileTransferClient.Upload(connection, picker.FileName, Progress(), ct, remoteFolder);
                // The file list is reloaded so the new file appears, and status is set after it
                // because LoadFiles overwrites the status text.
                await LoadFiles(ct);
                status.Text = L.T("Gata: fișierul este deja pe GAZDA „") + hostName + "”.\n" + System.IO.Path.Combine(result.Folder, result.Name);
            });
        };
        download.Click += async (_, _) =>
        {
            // With no RemoteFile selected the click does nothing.
            if (files.SelectedItem is not RemoteFile file) return;
            using var picker = new SaveFileDialog { Title = L.T("Salvează fișierul pe acest Viewer"), FileName = file.Name, OverwritePrompt = true };
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            await Run(async ct =>
            {
                await FileTransferClient.Download(connection, file.Name, picker.FileName, Progress(), ct, remoteFolder);
                status.Text = L.T("Gata: fișierul de pe gazdă a fost salvat pe ACEST VIEWER.\n") + picker.FileName;
            });
        };
        browseHost.Click += async (_, _) => { if (ChooseHostFolder()) await Run(LoadFiles); };
        cancel.Click += (_, _) => operation?.Cancel();
        Shown += async (_, _) => await Run(LoadFiles);
        // Closing is refused while an operation is active; the user must close again once Run has
        // cleared operation.
        FormClosing += (_, e) =>
        {
            if (operation is { } current)
            {
                current.Cancel();
                e.Cancel = true;
                status.Text = L.T("Anulez transferul… Închide fereastra după oprire.");
            }
        };
        FormClosed += (_, _) =>
        {
            // Cancelling lifetime also cancels any running operation, because each operation token
            // is linked to it.
            lifetime.Cancel();
            lifetime.Dispose();
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        buttons.Controls.AddRange([upload, download, browseHost, refresh, cancel]);
        // files is added first so that its Fill docking takes only the space left by the top and
        // bottom controls added after it.
        Controls.Add(files); Controls.Add(status); Controls.Add(folderLabel); Controls.Add(progress); Controls.Add(buttons);
        // Download is enabled only when no operation is running and a file is selected.
        files.SelectedIndexChanged += (_, _) => download.Enabled = operation is null && files.SelectedItem is RemoteFile;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    private readonly NativeConnection connection;
    private readonly string hostName;
    /// <summary>
    /// Unset until the first listing or folder choice; LoadFiles then replaces it with the folder
    /// the host reports.
    /// </summary>
    private string remoteFolder;
    private readonly Label folderLabel = new() { Dock = DockStyle.Top, Height = 64, Padding = new Padding(12), Name = "HostFolder" };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null exactly while Run is executing an action; it doubles as the busy flag.
    /// </summary>
    private CancellationTokenSource? operation;
    private readonly ListBox files = new() { Dock = DockStyle.Fill, DisplayMember = nameof(RemoteFile.Name) };
    private readonly Label status = new() { Dock = DockStyle.Top, Height = 76, Padding = new Padding(12), Text = L.T("Preia controlul pentru a transfera fișiere.") };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Bottom, Height = 20 };
    private readonly Button upload = new GlassButton { Text = L.T("Viewer → Gazdă: trimite…"), AutoSize = true, Padding = new Padding(8) };
    private readonly Button download = new GlassButton { Text = L.T("Gazdă → Viewer: descarcă…"), AutoSize = true, Padding = new Padding(8), Enabled = false };
    private readonly Button browseHost = new GlassButton { Text = L.T("Alege folder pe GAZDĂ…"), AutoSize = true, Padding = new Padding(8) };
    private readonly Button refresh = new GlassButton { Text = L.T("Reîncarcă lista"), AutoSize = true, Padding = new Padding(8) };
    private readonly Button cancel = new GlassButton { Text = L.T("Anulează"), AutoSize = true, Padding = new Padding(8), Enabled = false };

    /// <summary>
    /// A HostVersion of "0.8.8" gives false, while "0.8.9" or "1.0" gives true. An unparsable
    /// version also gives false.
    /// </summary>
    private bool CanBrowse => System.Version.TryParse(connection.HostVersion, out var version) && version >= new Version(0, 8, 9);

    private bool ChooseHostFolder()
    {
        using var picker = new RemoteFolderPicker(connection, hostName, remoteFolder);
        if (picker.ShowDialog(this) != DialogResult.OK) return false;
        remoteFolder = picker.SelectedFolder;
        ShowFolder();
        return true;
    }

    private void ShowFolder() => folderLabel.Text = L.T("Fișiere pe GAZDA „") + hostName + L.T("” — folder pentru trimitere și descărcare:\n") + remoteFolder;

    /// <summary>
    /// Progress&lt;int&gt; created on the UI thread posts reports back to it. The IsDisposed guard
    /// drops reports arriving after the window has closed.
    /// </summary>
    private IProgress<int> Progress() => new Progress<int>(value => { if (!IsDisposed) { progress.Value = value; status.Text = $"Transfer: {value}%"; } });

    private async Task LoadFiles(CancellationToken ct)
    {
        // The window may have closed during the await, so nothing is touched afterwards if it was
        // disposed.
        var current = await connection.Files(new FileCommand("list", null, null, 0L, 0L, null, null, remoteFolder), ct); if (IsDisposed) return;
        // A null file list becomes empty. Clearing the selection keeps download disabled until the
        // user picks an entry.
        remoteFolder = current.Folder; ShowFolder(); files.DataSource = current.Files ?? []; files.SelectedIndex = -1;
        status.Text = L.T("Viewer → Gazdă: alege fișierul local, apoi folderul gazdei.\nGazdă → Viewer: selectează un fișier din lista de mai jos și descarcă-l.");
        // On older hosts this replaces the generic hint set just above.
        if (!CanBrowse) status.Text = L.T("Gazda 0.8.8 folosește folderul fix afișat mai sus. Actualizeaz-o la 0.8.9 pentru alegerea folderului.\n„Trimite” copiază pe gazdă; „Descarcă” copiază înapoi pe Viewer.");
    }

    private async Task Run(Func<CancellationToken, Task> action)
    {
        // A second request while one is running is dropped, not queued.
        if (operation is not null) return;
        // The link lets either the cancel button or closing the window stop the action.
        var current = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            operation = current;
            upload.Enabled = refresh.Enabled = browseHost.Enabled = download.Enabled = false; cancel.Enabled = true;
            progress.Value = 0;
            try { await action(current.Token); }
            catch (OperationCanceledException) { if (!IsDisposed) status.Text = L.T("Transfer anulat."); }
            catch (Exception exception) { if (!IsDisposed) status.Text = exception is AccessException { Status: 404 or 405 } ? L.T("Actualizează gazda la 0.8.8 sau mai nou pentru transferul fișierelor.") : exception.Message; }
            finally
            {
                operation = null;
                if (!IsDisposed)
                {
                    upload.Enabled = refresh.Enabled = true;
                    // Folder browsing stays disabled for hosts older than the version checked in
                    // CanBrowse.
                    browseHost.Enabled = CanBrowse;
                    download.Enabled = files.SelectedItem is RemoteFile;
                    cancel.Enabled = false;
                }
            }
        }
        finally { current?.Dispose(); }
    }
}
