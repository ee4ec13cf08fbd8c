/*
 * Shows a modal dialog for picking a folder on the remote host. Each navigation goes through
 * LoadFolder, which sends a "list" file command over the connection and fills the path box, the
 * parent link, the subfolder list and, on the first successful load only, the locations drop-down.
 * A single busy flag and disabled controls make sure only one listing runs at a time, and any
 * listing still in flight is cancelled through the lifetime token when the form closes or is
 * disposed. Select stores the shown path in SelectedFolder and closes with OK.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Text.Json;

namespace RemotePC;

sealed class RemoteFolderPicker : Form
{
    /// <summary>
    /// Used by every LoadFolder call to reach the host; the dialog does not dispose it.
    /// </summary>
    readonly NativeConnection connection;
    /// <summary>
    /// Cancelled on close or dispose so a listing request still awaiting the host stops instead of
    /// updating a closed form.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly ListBox folders = new() { Dock = DockStyle.Fill, DisplayMember = nameof(RemoteFolder.Name), Name = "RemoteFolders" };
    readonly ComboBox locations = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(RemoteFolder.Name) };
    readonly TextBox path = new() { Dock = DockStyle.Fill, ReadOnly = true, Name = "RemoteFolderPath" };
    readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = true };
    readonly Button select = new GlassButton { Text = L.T("Alege acest folder pe gazdă"), AutoSize = true, Enabled = false };
    readonly Button up = new GlassButton { Text = L.T("Un nivel mai sus"), AutoSize = true, Enabled = false };
    /// <summary>
    /// Parent of the shown folder as reported by the host; null disables the up button.
    /// </summary>
    string? parent;
    /// <summary>
    /// resourcesDisposed keeps FormClosed from calling Cancel on a token source that Dispose has
    /// already released.
    /// </summary>
    bool busy, resourcesDisposed;

    internal string? SelectedFolder { get; private set; }

    internal RemoteFolderPicker(NativeConnection connection, string hostName, string initialFolder)
    {
        this.connection = connection;
        Text = L.T("Alege folderul pe GAZDĂ — ") + hostName;
        Icon = AppBranding.Icon;
        Width = 760; Height = 510; MinimumSize = new(600, 380);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), ColumnCount = 1, RowCount = 6 };
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.Percent, 38F));
        panel.RowStyles.Add(new(SizeType.Percent, 38F));
        panel.RowStyles.Add(new(SizeType.Percent, 100F));
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.RowStyles.Add(new(SizeType.AutoSize));
        panel.Controls.Add(new Label { AutoSize = true, Text = L.T("Foldere de pe gazda „") + hostName + L.T("”. Dublu clic pentru deschidere."), Padding = new(0, 0, 0, 8) });
        panel.Controls.Add(locations);
        panel.Controls.Add(path);
        panel.Controls.Add(folders);
        panel.Controls.Add(status);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var cancel = new GlassButton { Text = L.T("Anulează"), AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([up, select, cancel]);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        CancelButton = cancel;

        // SelectionChangeCommitted fires only on user choice, so filling the DataSource in
        // LoadFolder does not start another load.
        locations.SelectionChangeCommitted += async (_, _) => { if (locations.SelectedItem is RemoteFolder item) await LoadFolder(item.Path); };
        folders.DoubleClick += async (_, _) => { if (folders.SelectedItem is RemoteFolder item) await LoadFolder(item.Path); };
        folders.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || folders.SelectedItem is not RemoteFolder item) return;
            e.Handled = e.SuppressKeyPress = true;
            await LoadFolder(item.Path);
        };
        up.Click += async (_, _) => { if (parent is not null) await LoadFolder(parent); };
        // Ignored while a listing runs or before any folder has loaded, so the result is always a
        // path the host reported.
        select.Click += (_, _) => { if (!busy && path.Text.Length > 0) { SelectedFolder = path.Text; DialogResult = DialogResult.OK; } };
        Shown += async (_, _) => await LoadFolder(initialFolder);
        FormClosed += (_, _) => { if (!resourcesDisposed) lifetime.Cancel(); };
    }

    async Task LoadFolder(string folder)
    {
        if (busy) return;
        busy = true;
        folders.Enabled = locations.Enabled = up.Enabled = select.Enabled = false;
        status.Text = L.T("Citesc folderele de pe gazdă…");
        try
        {
            var reply = await connection.Files(new FileCommand("list", null, null, 0, 0, null, null, folder), lifetime.Token);
            // The form may have closed during the await; touching its controls afterwards is
            // skipped.
            if (IsDisposed) return;
            // A host whose reply has no locations is reported as an error through the general
            // catch below and shown in the status label.
            if (reply.Locations is null) throw new InvalidOperationException(L.T("Actualizează gazda la 0.8.9 pentru alegerea folderelor."));
            path.Text = reply.Folder;
            parent = reply.Parent;
            folders.DataSource = reply.Folders ?? [];
            // The first entry points back to the first folder listed, normally the initial one, so
            // the user can return there from the drop-down.
            if (locations.Items.Count == 0)
                locations.DataSource = new[] { new RemoteFolder(L.T("Locuri pe gazdă: Desktop, Documente, discuri…"), reply.Folder) }.Concat(reply.Locations).ToArray();
            status.Text = reply.Truncated ? L.T("Sunt afișate primele 2000 de elemente ale folderului.") : L.T("Fișierul va fi copiat în folderul afișat mai sus.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception ex) { if (!IsDisposed) status.Text = L.T("Folderul nu poate fi deschis: ") + ex.Message; }
        finally
        {
            busy = false;
            // Controls are re-enabled from the latest state, so a failed load keeps the previous
            // path and parent usable.
            if (!IsDisposed) { select.Enabled = path.Text.Length > 0; up.Enabled = parent is not null; folders.Enabled = locations.Enabled = true; }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels before disposing so pending awaits end with a cancellation that the catch filter
        // swallows.
        if (disposing && !resourcesDisposed) { resourcesDisposed = true; lifetime.Cancel(); lifetime.Dispose(); }
        base.Dispose(disposing);
    }
}
