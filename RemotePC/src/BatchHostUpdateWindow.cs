/*
 * A window that lists enrolled saved PCs in one tab per organization group, lets the operator
 * check hosts across tabs, and then installs one chosen signed zip package on them. Hosts are
 * updated one after another. For each host, a connection from the `existing` delegate is reused if
 * there is one; otherwise a new connection is opened, kept alive by a heartbeat loop, and closed
 * afterwards. A single cancellation source in `operation` is shared by the stop button, form
 * closing and the run loop. Each host's progress is rewritten in place in the results list.
 */
using System.Collections.Generic;
using System.Linq;

namespace RemotePC;

/// <summary>One native Viewer updates many selected hosts with one retained operator-selected package.</summary>
internal sealed class BatchHostUpdateWindow : Form
{
    /// <summary>
    /// Returns an open connection to reuse, or null; on null, Run opens its own connection and owns
    /// it.
    /// </summary>
    private readonly Func<SavedPc, NativeConnection> existing;
    /// <summary>
    /// Set only while Run is active, so FormClosing can tell whether a batch is in progress.
    /// </summary>
    private CancellationTokenSource operation;
    private readonly TabControl hostGroups = new() { Name = "UpdateHostGroups", Dock = DockStyle.Fill, Multiline = true };
    /// <summary>
    /// One entry per non-empty tab. Check state lives in each list, which is why checks survive tab
    /// switches, and SelectedHosts and HostLabel search every list.
    /// </summary>
    private readonly List<(string Name, TabPage Page, CheckedListBox List)> groups = [];
    private readonly Label selection = new() { Name = "UpdateHostSelection", Dock = DockStyle.Top, Height = 38, Padding = new Padding(12, 5, 12, 5), AutoEllipsis = true };
    private readonly ListBox results = new() { Dock = DockStyle.Bottom, Height = 170, HorizontalScrollbar = true };
    private readonly Label info = new()
    {
        Dock = DockStyle.Top,
        Height = 70,
        Padding = new Padding(12),
        Text = L.T("Alege fila grupului și bifează gazdele. Bifele se păstrează între file; lotul include toate gazdele bifate. Selectează o singură adresă pentru fiecare PC. Actualizarea întrerupe temporar conexiunile.")
    };
    private readonly Button start = new GlassButton
    {
        Text = L.T("Alege pachet și actualizează…"),
        AutoSize = true,
        Padding = new Padding(8)
    };
    private readonly Button cancel = new GlassButton
    {
        Text = L.T("Oprește lotul"),
        AutoSize = true,
        Padding = new Padding(8),
        Enabled = false
    };

    internal BatchHostUpdateWindow(IEnumerable<SavedPc> computers, Func<SavedPc, NativeConnection> existing, ClientOrganization organization = null)
    {
        Icon = AppBranding.Icon;
        this.existing = existing;
        Text = L.T("Actualizare gazde selectate");
        Width = 940;
        Height = 640;
        MinimumSize = new Size(700, 450);
        StartPosition = FormStartPosition.CenterParent;
        SavedPc[] all = computers.ToArray();
        // Only enrolled hosts are offered, in the organization's order when an organization is
        // given.
        SavedPc[] enrolled = (organization?.Ordered(all) ?? all).Where(p => p.IsEnrolled).ToArray();
        // The leading synthetic group has id "", so hosts whose group id is null or empty land in
        // it. When there is no organization at all, every host lands in it.
        foreach (PcGroup group in new[] { new PcGroup("", L.T("Fără grup"), false) }.Concat(organization?.Groups ?? [])) {
            SavedPc[] inGroup = enrolled.Where(p => (organization?.GroupOf(p.Id) ?? "") == group.Id).ToArray();
            // Groups without enrolled hosts get no tab.
            if (inGroup.Length == 0) continue;
            TabPage page = new()
            {
                Name = "UpdateGroup:" + group.Id,
                Text = group.Name,
                Padding = new Padding(8),
                UseVisualStyleBackColor = true
            };
            var list = new CheckedListBox
            {
                Name = "UpdateHosts:" + group.Id,
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                BorderStyle = BorderStyle.None,
                HorizontalScrollbar = true,
                IntegralHeight = false
            };
            foreach (var host in inGroup) list.Items.Add(host, false);
            groups.Add((group.Name, page, list));
            page.Controls.Add(list);
            hostGroups.TabPages.Add(page);
            // ItemCheck fires before CheckedItems is updated, so the pending change is passed
            // along for RefreshSelection to count.
            list.ItemCheck += (_, e) => RefreshSelection(list, e);
        }
        // With nothing to show, a placeholder tab keeps the tab control from being empty; `groups`
        // stays empty, so SelectedHosts returns no hosts.
        if (groups.Count == 0) {
            var page = new TabPage("Gazde");
            page.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                Text = L.T("Nu există gazde înrolate în lista acestui Viewer.")
            });
            hostGroups.TabPages.Add(page);
        }
        RefreshSelection();
        var commands = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        commands.Controls.AddRange([start, cancel]);
        // WinForms docks controls in reverse order of addition, so commands and info are placed
        // first and hostGroups fills whatever space is left.
        Controls.Add(hostGroups);
        Controls.Add(results);
        Controls.Add(selection);
        Controls.Add(info);
        Controls.Add(commands);
        start.Click += async (_, _) => await Run();
        cancel.Click += (_, _) => operation?.Cancel();
        // Closing during a batch only requests cancellation and keeps the window open; once Run's
        // finally clears `operation`, a later close goes through.
        FormClosing += (_, e) =>
        {
            if (operation is not null) {
                operation.Cancel();
                e.Cancel = true;
                info.Text = L.T("Oprire în curs. Instalarea deja trimisă poate continua; închide după afișarea rezultatului.");
            }
        };
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    internal SavedPc[] SelectedHosts => groups.SelectMany(g => g.List.CheckedItems.Cast<SavedPc>()).ToArray();
    /// <summary>
    /// Names the tab whose list holds a host with the same Id; First throws if no list contains it,
    /// but selected hosts always come from these lists.
    /// </summary>
    private string HostLabel(SavedPc pc) =>
        groups.First(g => g.List.Items.Cast<SavedPc>().Any(p => p.Id == pc.Id)).Name + " — " + pc.Name;

    private void RefreshSelection(CheckedListBox changing = null, ItemCheckEventArgs change = null)
    {
        int total = 0;
        List<string> parts = [];
        foreach (var group in groups) {
            int checkedCount = group.List.CheckedItems.Count;
            // Adjusts for the pending change. Example: checking a third box leaves
            // CheckedItems.Count at 2, then NewValue Checked adds 1 and CurrentValue Unchecked
            // subtracts 0, giving 3.
            if (ReferenceEquals(group.List, changing) && change is not null)
                checkedCount += (change.NewValue != CheckState.Unchecked ? 1 : 0)
                    - (change.CurrentValue != CheckState.Unchecked ? 1 : 0);
            group.Page.Text = group.Name + $" ({group.List.Items.Count})" +
                (checkedCount == 1 ? L.T(" · 1 bifată") : checkedCount > 1 ? L.F($" · {checkedCount} bifate") : "");
            if (checkedCount > 0) parts.Add($"{group.Name}: {checkedCount}");
            total += checkedCount;
        }
        selection.Text = total == 0 ? L.T("Nicio gazdă bifată.")
            : L.F($"Total bifate: {total} — ") + string.Join("; ", parts);
    }

    private async Task Run()
    {
        SavedPc[] selected = SelectedHosts;
        // A validation failure is shown as a message box and nothing starts.
        try { BatchHostUpdate.ValidateSelection(selected); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message); return; }
        using var picker = new OpenFileDialog { Filter = L.T("Pachet gazdă ValnoZa semnat|*.zip"), CheckFileExists = true };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        using var lifetime = new CancellationTokenSource();
        operation = lifetime;
        start.Enabled = hostGroups.Enabled = false;
        cancel.Enabled = true;
        try {
            // The package stream is opened once and passed to every host; FileShare.Read lets
            // ReadArchive open the same file again by name.
            using var package = new FileStream(picker.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            info.Text = L.T("Verific semnătura pachetului…");
            // The token passed to Task.Run only prevents a start that has not happened yet, so
            // cancellation is checked again once the manifest is read.
            UpdateManifest manifest = await Task.Run(() => UpdatePackage.ReadArchive(picker.FileName), lifetime.Token);
            lifetime.Token.ThrowIfCancellationRequested();
            // The default button is No, so pressing Enter does not start the install.
            if (MessageBox.Show(this,
                    L.F($"Instalezi {manifest.Version} pe aceste {selected.Length} gazde?\n\n") + string.Join("\n", selected.Select(p => HostLabel(p) + " — " + p.Address)) +
                    L.T("\n\nGazdele trebuie să permită deja actualizări semnate în Administrare. Înrolările se păstrează."),
                    L.T("Confirmă gazdele și versiunea"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            results.Items.Clear();
            foreach (var host in selected) {
                string label = HostLabel(host);
                // After a stop request, the remaining hosts are listed as not started instead of
                // being dropped. Per-host errors are caught below, so the loop still finishes
                // normally.
                if (lifetime.IsCancellationRequested) { results.Items.Add(label + L.T(" — neîncepută (lot oprit)")); continue; }
                int index = results.Items.Add(label + L.T(" — conectare…"));
                // Rewrites this host's own row; skipped once the window is disposed.
                void Status(string text) { if (!IsDisposed) results.Items[index] = label + " — " + text; }
                NativeConnection connection = null;
                bool owned = false;
                // Linked to the batch token, so the heartbeat stops either on a batch stop or when
                // this host is done.
                using var keepalive = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                Task heartbeat = Task.CompletedTask;
                try {
                    connection = existing(host);
                    owned = connection is null;
                    if (owned) {
                        connection = new NativeConnection(host.Address, host.Fingerprint, host.Credential, host.PublicKeyPin);
                        await connection.Connect(lifetime.Token);
                        heartbeat = Heartbeat(connection, keepalive.Token);
                    }
                    HostUpdateResult result = await BatchHostUpdate.Run(
                        new NativeUpdateTarget(connection, owned), package, Version.Parse(manifest.Version), Status, lifetime.Token);
                    Status(result.Message);
                } catch (Exception exception) {
                    Status(exception.Message);
                } finally {
                    // The heartbeat is stopped and awaited before disconnecting, so it does not
                    // run against a disposed connection.
                    keepalive.Cancel();
                    try { await heartbeat; } catch (OperationCanceledException) { }
                    // Only connections opened here are closed; borrowed connections stay open for
                    // their owner.
                    if (owned && connection is not null) {
                        // Disconnect gets at most 2 seconds, its errors are ignored, and the
                        // connection is disposed in any case.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        try { await connection.Disconnect(timeout.Token); } catch { }
                        connection.Dispose();
                    }
                }
            }
            info.Text = L.T("Lot încheiat. Rezultatul fiecărei gazde este afișat mai jos. „Neconfirmat” necesită verificare; nu retrimite imediat pachetul.");
        } catch (OperationCanceledException) {
            info.Text = L.T("Lot oprit.");
        } catch (Exception exception) {
            info.Text = exception.Message;
        } finally {
            operation = null;
            start.Enabled = hostGroups.Enabled = true;
            cancel.Enabled = false;
        }
    }

    /// <summary>
    /// Sends a heartbeat every 3 seconds. The listed transport and access errors are swallowed so
    /// one failure does not end the loop; cancellation ends it through Task.Delay throwing.
    /// </summary>
    private static async Task Heartbeat(NativeConnection connection, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested) {
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            try { await connection.Heartbeat(false, ct); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or AccessException) { }
        }
    }
}
