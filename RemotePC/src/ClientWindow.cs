namespace RemotePC;

using System.Diagnostics;
using System.Text.Json;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// The Viewer's main window: the saved PCs by group and order, enrolment with the 8-character code,
/// one viewer window thread per open PC, backups, list transfer and updates. The constructor only reads
/// the profile folder (a missing one is an empty list); checks and backup uploads start on Shown.
/// </summary>
internal sealed class ClientWindow : Form
{
    const string BackupFilter = "Backup Viewer|*.remotepc-viewer-backup", ListFilter = "JSON|*.json";
    readonly string directory;
    readonly Func<SavedPc, CancellationToken, Task<PcReachability>> check;
    ClientProfiles profiles;
    ClientOrganization organization;
    readonly AutomaticViewerBackup backup;
    readonly Dictionary<string, ViewerWindowThread> threads = [];
    readonly Dictionary<string, PcReachability> reachability = [];
    readonly TreeView tree = new() { Name = "Computers", Dock = DockStyle.Fill, HideSelection = false, AllowDrop = true, ItemHeight = 26 };
    readonly TextBox search = new() { Name = "Search", Dock = DockStyle.Top, PlaceholderText = L.T("Caută după nume sau adresă") };
    readonly Label status = new() { Name = "BackupStatus", Dock = DockStyle.Bottom, Height = 28, Padding = new(6), AutoEllipsis = true };
    readonly Font bold;
    readonly Timer timer = new() { Interval = 30_000 };
    readonly CancellationTokenSource lifetime = new();
    bool filling, checking;
    /// <summary>
    /// A new instance on every read. The empty Id is what marks the ungrouped bucket in the tree,
    /// the drag rules and the group combo.
    /// </summary>
    static PcGroup Ungrouped => new("", L.T("Fără grup"), false);

    internal ClientWindow(string profileDirectory, Func<SavedPc, CancellationToken, Task<PcReachability>> check, string? updateResult)
    {
        directory = profileDirectory; this.check = check;
        // ProductDataPaths leaves the profile folder to be created here; ClientOrganization
        // writes into it without creating it. An interrupted restore is put back before anything
        // reads the two files.
        Directory.CreateDirectory(directory);
        ViewerDataTransaction.Recover(directory);
        profiles = new(directory); organization = new(directory); backup = new(directory);
        bold = new(tree.Font, FontStyle.Bold);
        Text = "ValnoZa Viewer"; Icon = AppBranding.Icon; ClientSize = new(620, 640); MinimumSize = new(480, 400);
        StartPosition = FormStartPosition.CenterScreen;
        var menu = new MenuStrip();
        Command(menu.Items, L.T("Adaugă PC"), AddPc);
        Command(menu.Items, L.T("Grup nou…"), () => { if (Ask(L.T("Grup nou"), L.T("Numele grupului:")) is { } name) { organization.AddGroup(name); Changed(); } });
        var lists = new ToolStripMenuItem(L.T("Liste și backup"));
        menu.Items.Add(lists);
        Command(lists.DropDownItems, L.T("Creează backup Viewer…"), CreateBackup);
        Command(lists.DropDownItems, L.T("Restaurează backup Viewer"), RestoreBackup);
        Command(lists.DropDownItems, L.T("Backup automat…"), ConfigureBackup);
        lists.DropDownItems.Add(new ToolStripSeparator());
        Command(lists.DropDownItems, L.T("Exportă lista de PC-uri…"), ExportList);
        Command(lists.DropDownItems, L.T("Importă lista de PC-uri…"), ImportList);
        Command(lists.DropDownItems, L.T("Înrolează PC-urile importate…"), EnrollImported);
        Command(menu.Items, L.T("Actualizare gazde selectate…"), () => {
            using var window = new BatchHostUpdateWindow(profiles.Computers, pc => OpenWindow(pc)?.UpdateConnection!, organization);
            window.ShowDialog(this);
        });
        Command(menu.Items, L.T("Actualizează ValnoZa Viewer…"), UpdateViewer);

        var context = new ContextMenuStrip();
        // Connect is only offered while a PC is selected (see Opening), so Selected is not null
        // here.
        ToolStripItem[] pcItems = [Command(context.Items, L.T("Conectează"), () => Connect(Selected!)),
            Command(context.Items, L.T("Redenumește…"), RenamePc), Command(context.Items, L.T("Adaugă adresă alternativă…"), AddAlternative),
            Command(context.Items, L.T("Elimină"), RemovePc)];
        ToolStripItem[] groupItems = [Command(context.Items, L.T("Redenumește grupul…"), () => {
                if (SelectedGroup is { Id.Length: > 0 } group && Ask(L.T("Redenumește grupul"), L.T("Numele grupului:"), group.Name) is { } name) { organization.RenameGroup(group.Id, name); Changed(); } }),
            Command(context.Items, L.T("Șterge grupul"), () => {
                if (SelectedGroup is { Id.Length: > 0 } group && Confirm(L.F($"Ștergi grupul {group.Name}? PC-urile lui trec la «{Ungrouped.Name}»."))) { organization.DeleteGroup(group.Id); Changed(); } })];
        context.Opening += (_, e) => {
            foreach (var item in pcItems) item.Available = Selected is not null;
            foreach (var item in groupItems) item.Available = tree.SelectedNode?.Tag is PcGroup { Id.Length: > 0 };
            // Cancels the menu when no item applies to the clicked spot, so an empty menu never
            // opens.
            e.Cancel = !pcItems.Concat(groupItems).Any(i => i.Available);
        };
        tree.ContextMenuStrip = context;
        // A right click selects the node first, so the context menu acts on the clicked node and
        // not the old selection.
        tree.NodeMouseClick += (_, e) => { if (e.Button == MouseButtons.Right) tree.SelectedNode = e.Node; };
        tree.NodeMouseDoubleClick += (_, e) => { tree.SelectedNode = e.Node; if (Selected is { } pc) Run(() => Connect(pc)); };
        tree.AfterCollapse += (_, e) => SaveCollapsed(e.Node, true);
        tree.AfterExpand += (_, e) => SaveCollapsed(e.Node, false);
        // Dragging orders the list: a PC dropped on a PC goes before it in that PC's group, on a
        // group header to the end of that group, on empty space to the end of the ungrouped PCs; a
        // group goes before the group it is dropped on, or last.
        tree.ItemDrag += (_, e) => { if (e.Item is TreeNode { Tag: SavedPc or PcGroup { Id.Length: > 0 } } node) tree.DoDragDrop(node, DragDropEffects.Move); };
        // Only tree nodes from this tree's own drag are accepted.
        tree.DragOver += (_, e) => e.Effect = e.Data?.GetDataPresent(typeof(TreeNode)) == true ? DragDropEffects.Move : DragDropEffects.None;
        tree.DragDrop += (_, e) => Run(() => {
            var target = tree.GetNodeAt(tree.PointToClient(new(e.X, e.Y)))?.Tag;
            // Dropped on a PC the target is its group, on a header that group's id, and on empty
            // space null.
            string? targetGroup = target switch { SavedPc p => organization.GroupOf(p.Id), PcGroup g => g.Id, _ => null };
            switch ((e.Data?.GetData(typeof(TreeNode)) as TreeNode)?.Tag)
            {
                // A null target group becomes "" (ungrouped). A null PC id places the PC at the
                // end of the group.
                case SavedPc pc: organization.MovePc(pc.Id, targetGroup ?? "", (target as SavedPc)?.Id, profiles.Computers); break;
                // Dropping a group on the ungrouped header or on empty space passes null, which
                // places it last.
                case PcGroup group: organization.MoveGroup(group.Id, targetGroup is { Length: > 0 } ? targetGroup : null); break;
                default: return;
            }
            Changed();
        });
        search.TextChanged += (_, _) => Fill();
        Controls.Add(tree); Controls.Add(search); Controls.Add(status); Controls.Add(menu); MainMenuStrip = menu;
        Fill(); ShowBackup();
        // Every 30 seconds: reachability checks and a non-forced backup upload.
        timer.Tick += (_, _) => { CheckAll(); Synchronize(false); };
        Shown += (_, _) => {
            // The first upload is forced, and the timer starts only after it and the first check
            // are launched.
            CheckAll(); Synchronize(true); timer.Start();
            if (updateResult is not null)
                Run(() => MessageBox.Show(this, ViewerUpdateInstaller.ReadState(updateResult)?.Message ?? L.T("Rezultatul actualizării nu a fost găsit."), L.T("ValnoZa — actualizare Viewer")));
        };
        // Closing waits for every viewer window thread to end before the window really closes.
        FormClosing += async (_, e) => {
            // Cancelling lifetime stops reachability checks that are still running.
            timer.Stop(); lifetime.Cancel();
            if (threads.Count == 0) return;
            // CloseAll empties threads, so the second Close passes the early return and the window
            // closes.
            e.Cancel = true;
            await CloseAll();
            Close();
        };
        Disposed += (_, _) => { timer.Dispose(); lifetime.Dispose(); bold.Dispose(); };
        AutoScaleDimensions = new(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>
    /// Looks the PC up again by id, because the node's tag can be an older copy after Update
    /// replaced the record.
    /// </summary>
    SavedPc? Selected => tree.SelectedNode?.Tag is SavedPc node ? profiles.Computers.FirstOrDefault(p => p.Id == node.Id) : null;
    /// <summary>
    /// For a PC node this is its parent group, so new PCs default to the group the user is looking
    /// at.
    /// </summary>
    PcGroup? SelectedGroup => tree.SelectedNode is { Tag: PcGroup group } ? group : tree.SelectedNode?.Parent?.Tag as PcGroup;

    /// <summary>
    /// For example "Office   ·   &lt;availability&gt;   · needs enrolment code   ♪ PC sound". The
    /// last two parts appear only when they apply.
    /// </summary>
    string Line(SavedPc pc) => pc + "   ·   " + PcAvailability.Label(reachability.GetValueOrDefault(pc.Id))
        + (pc.IsEnrolled ? "" : "   · " + L.T("necesită cod de înrolare"))
        + (threads.GetValueOrDefault(pc.Id)?.ActiveAudioSource switch {
            RemoteAudioSource.Speakers => "   ♪ " + L.T("sunet PC"), RemoteAudioSource.Microphone => "   ♪ " + L.T("microfon"), _ => "" });

    void Fill()
    {
        string query = search.Text.Trim();
        // Kept by id because every node is rebuilt below.
        object? selected = tree.SelectedNode?.Tag switch { SavedPc p => p.Id, PcGroup g => g.Id, _ => null };
        // filling stops the Collapse and Expand calls below from being saved as user choices in
        // SaveCollapsed.
        filling = true; tree.BeginUpdate(); tree.Nodes.Clear();
        var ordered = organization.Ordered(profiles.Computers);
        foreach (var group in new[] { Ungrouped }.Concat(organization.Groups))
        {
            var members = ordered.Where(p => organization.GroupOf(p.Id) == group.Id && ClientOrganization.Matches(p, query)).ToArray();
            // The ungrouped header stays while groups exist, so PCs can be dragged back to it.
            if (members.Length == 0 && (query.Length > 0 || group.Id.Length == 0 && organization.Groups.Count == 0)) continue;
            var node = tree.Nodes.Add(group.Name); node.Tag = group; node.NodeFont = bold;
            if (group.Id.Equals(selected)) tree.SelectedNode = node;
            foreach (var pc in members) { var child = node.Nodes.Add(Line(pc)); child.Tag = pc; if (pc.Id.Equals(selected)) tree.SelectedNode = child; }
            // While searching, every shown group is expanded so matches are visible. The saved
            // collapsed state is not touched.
            if (group.Collapsed && query.Length == 0) node.Collapse(); else node.Expand();
        }
        tree.EndUpdate(); filling = false;
    }

    void RefreshLines()
    {
        // Also reached from async continuations that can finish after the window is disposed.
        if (IsDisposed) return;
        // Only the text changes. Structure and selection stay, unlike Fill.
        foreach (TreeNode group in tree.Nodes) foreach (TreeNode node in group.Nodes) node.Text = Line((SavedPc)node.Tag!);
    }

    void SaveCollapsed(TreeNode? node, bool collapsed)
    {
        if (filling || node?.Tag is not PcGroup { Id.Length: > 0 } group) return;
        Run(() => { organization.SetCollapsed(group.Id, collapsed); Stage(); });
    }

    /// <summary>
    /// Order: rebuild the tree, seal the backup, then check the changed list again.
    /// </summary>
    void Changed() { Fill(); Stage(); CheckAll(); }

    /// <summary>
    /// Both files are read again after a transaction has replaced them on disk.
    /// </summary>
    void Reload() { profiles = new(directory); organization = new(directory); Changed(); }

    async void CheckAll()
    {
        // One round at a time. A timer tick or change during a round is skipped, not queued.
        if (checking) return;
        checking = true;
        try
        {
            await Task.WhenAll(profiles.Computers.Select(async pc => {
                // A failed or cancelled check keeps the PC's previous result.
                try { reachability[pc.Id] = await check(pc, lifetime.Token); } catch (Exception) { }
            }));
            RefreshLines();
        }
        finally { checking = false; }
    }

    /// <summary>Seals the current list for the automatic backup after each change, then uploads it.</summary>
    async void Stage(bool force = false)
    {
        // A failed seal only shows in the status line. Nothing is uploaded.
        try { await backup.Stage(ViewerTransfer.Snapshot(profiles, organization), force); }
        catch (Exception) { ShowBackup(); return; }
        Synchronize(force);
    }

    async void Synchronize(bool force)
    {
        try { await backup.Synchronize(force); ShowBackup(); }
        catch (Exception exception) { ShowBackup(L.T("Backup automat: ") + exception.Message); }
    }

    void ShowBackup(string? failure = null)
    {
        if (IsDisposed) return;
        status.Text = failure ?? backup.Status;
        status.ForeColor = failure is not null || backup.NeedsAttention ? Color.Firebrick : SystemColors.ControlText;
    }

    void AddPc()
    {
        if (EnrollDialog(null) is not { } added) return;
        profiles.Add(added.Pc);
        organization.MovePc(added.Pc.Id, added.Group, null, profiles.Computers);
        Changed();
    }

    void EnrollImported()
    {
        // A snapshot, because each enrolment calls Reload and replaces profiles. Cancelling one
        // dialog ends the whole run.
        foreach (var pending in organization.Ordered(profiles.Computers).Where(p => !p.IsEnrolled).ToArray())
            // Enrolling one entry also enrols the others of the same host, so those are skipped.
            if (profiles.Computers.Any(p => p.Id == pending.Id && !p.IsEnrolled) && !EnrollPending(pending)) return;
    }

    bool EnrollPending(SavedPc pending)
    {
        if (EnrollDialog(pending) is not { } enrolled) return false;
        ViewerDataTransaction.Apply(directory, ViewerTransfer.EnrollPending(ViewerTransfer.Snapshot(profiles, organization), pending.Id, enrolled.Pc));
        Reload();
        return true;
    }

    /// <summary>Enrols through the host's 8-character code; a pending imported PC keeps its address and name.</summary>
    (SavedPc Pc, string Group)? EnrollDialog(SavedPc? pending)
    {
        var address = new TextBox { Name = "PcAddress", Text = pending?.Address ?? "", ReadOnly = pending is not null, MaxLength = 255 };
        // Typed letters are upper-cased.
        var code = new TextBox { Name = "PcCode", MaxLength = 9, CharacterCasing = CharacterCasing.Upper };
        var name = new TextBox { Name = "PcName", Text = pending?.Name ?? "", ReadOnly = pending is not null, MaxLength = 60 };
        var group = new ComboBox { Name = "PcGroup", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name", Enabled = pending is null };
        group.Items.Add(Ungrouped);
        foreach (var g in organization.Groups) group.Items.Add(g);
        // A new PC defaults to the selected group. A pending PC keeps its own group, and its combo
        // is disabled.
        string current = pending is null ? SelectedGroup?.Id ?? "" : organization.GroupOf(pending.Id);
        group.SelectedItem = group.Items.Cast<PcGroup>().FirstOrDefault(g => g.Id == current) ?? group.Items[0];
        var progress = new Label { Name = "EnrollProgress", AutoSize = true, MaximumSize = new(420, 0), Margin = new(0, 10, 0, 0) };
        var (form, ok) = Dialog(pending is null ? L.T("Adaugă PC") : L.T("Înrolează PC"), Caption(L.T("IP-ul / numele gazdei, local sau NetBird:")), address,
            Caption(L.T("Codul de 8 caractere afișat pe gazdă:")), code, Caption(L.T("Nume în lista ta:")), name, Caption("Grup:"), group, progress);
        using var _ = form;
        SavedPc? result = null;
        CancellationTokenSource? running = null;
        ok.Click += async (_, _) => {
            // running marks an enrolment in progress for FormClosing. The finally block clears it.
            using var cancel = running = new();
            ok.Enabled = false;
            try
            {
                result = await ShortPairClient.Enroll(address.Text, code.Text, name.Text, cancel.Token, new Progress<string>(text => progress.Text = text));
                // running is cleared before DialogResult is set, because setting DialogResult
                // closes the form and FormClosing would otherwise cancel it.
                running = null; form.DialogResult = DialogResult.OK;
            }
            catch (Exception exception) { progress.Text = exception.Message; }
            finally { running = null; ok.Enabled = true; }
        };
        // Closing during enrolment cancels it first; the dialog closes on the next attempt.
        form.FormClosing += (_, e) => { if (running is not null) { running.Cancel(); e.Cancel = true; } };
        form.Shown += (_, _) => (pending is null ? address : code).Focus();
        // Cancel, or closing without a result, returns null.
        return form.ShowDialog(this) == DialogResult.OK && result is not null ? (result, ((PcGroup)group.SelectedItem!).Id) : null;
    }

    void Connect(SavedPc pc)
    {
        // An imported PC without enrolment goes to enrolment instead of connecting.
        if (!pc.IsEnrolled) { EnrollPending(pc); return; }
        if (OpenWindow(pc) is { } open) { open.Activate(); return; }
        // Callbacks capture the id, not pc, so each save applies to the current stored record.
        string id = pc.Id;
        var thread = new ViewerWindowThread(() => new RemoteViewWindow(pc,
            value => Save(id, p => p with { AudioSource = value }), value => Save(id, p => p with { Quality = value }),
            value => Save(id, p => p with { PublicKeyPin = value }), value => Save(id, p => p with { SmoothImage = value }),
            value => Save(id, p => p with { UseH264 = value }), value => Save(id, p => p with { ActualSize = value }),
            value => Save(id, p => p with { Monitor = value })));
        // Registered before Start, so OpenWindow already sees this window if Connect is called
        // again.
        threads[id] = thread;
        thread.AudioStateChanged += () => OnUi(RefreshLines);
        thread.Start();
        // Not awaited: Ended removes the thread when its window ends and reports a failure.
        Ended(id, thread);
    }

    /// <summary>
    /// The open window of this PC or of another entry of the same enrolment (an alternative address):
    /// the host keeps one session per device, so a second connection would end the first.
    /// </summary>
    ViewerWindowThread? OpenWindow(SavedPc pc) => threads.Where(t => !t.Value.IsClosing &&
        (t.Key == pc.Id || profiles.Computers.FirstOrDefault(p => p.Id == t.Key)?.SharesEnrollment(pc) == true)).Select(t => t.Value).FirstOrDefault();

    /// <summary>
    /// Runs on the viewer window thread; Invoke carries a failed save back as an exception, so the camera
    /// window rolls its choice back.
    /// </summary>
    void Save(string id, Func<SavedPc, SavedPc> change) => Invoke(() => {
        // Throws when the PC was removed while its window was open.
        profiles.Update(change(profiles.Computers.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException(L.T("PC-ul nu mai este în listă."))));
        Stage();
    });

    async void Ended(string id, ViewerWindowThread thread)
    {
        try { await thread.Completion; }
        catch (Exception exception) { if (!IsDisposed) MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        // Removed only if the entry is still this thread. CloseAll may have cleared it, or a new
        // window may hold the same id.
        if (threads.GetValueOrDefault(id) == thread) threads.Remove(id);
        RefreshLines();
    }

    async Task CloseAll()
    {
        // Copied and cleared first, so OpenWindow and the second FormClosing pass see no windows
        // while these are closing.
        var open = threads.Values.ToArray();
        threads.Clear();
        foreach (var thread in open) thread.Close();
        // Failures while closing are ignored. Each thread is awaited to its end.
        foreach (var thread in open) try { await thread.Completion; } catch (Exception) { }
    }

    void OnUi(Action action)
    {
        // Called from viewer window threads. The handle can be destroyed between the check and
        // BeginInvoke, which throws InvalidOperationException.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    void RenamePc()
    {
        if (Selected is not { } pc || Ask(L.T("Redenumește"), L.T("Nume în lista ta:"), pc.Name) is not { } name) return;
        profiles.Rename(pc.Id, name);
        // The open window gets the name as stored, read back from profiles after Rename.
        threads.GetValueOrDefault(pc.Id)?.Rename(profiles.Computers.First(p => p.Id == pc.Id).Name);
        Changed();
    }

    void RemovePc()
    {
        if (Selected is not { } pc || !Confirm(L.F($"Elimini {pc.Name} din listă?"))) return;
        // The window is closed before its entry disappears.
        threads.GetValueOrDefault(pc.Id)?.Close();
        profiles.Remove(pc.Id);
        Changed();
    }

    void AddAlternative()
    {
        if (Selected is not { } pc) return;
        // The copy keeps the authorization and identity of the original; only id, name and address change.
        using var dialog = new AlternativeAddressDialog(pc, organization.Groups, organization.GroupOf(pc.Id), (address, name) => {
            // The address is normalised to an absolute URI, the same form as other saved entries.
            var copy = pc with { Id = Guid.NewGuid().ToString("N"), Name = ClientProfiles.ValidName(name), Address = NativeConnection.Address(address).AbsoluteUri };
            profiles.Add(copy);
            return copy;
        });
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        organization.MovePc(dialog.Computer.Id, dialog.GroupId, null, profiles.Computers);
        Changed();
    }

    async Task CreateBackup()
    {
        using var save = new SaveFileDialog { Filter = BackupFilter, FileName = "ValnoZa-Viewer-" + DateTime.Now.ToString("yyyy-MM-dd") + ".remotepc-viewer-backup" };
        if (save.ShowDialog(this) != DialogResult.OK || Password(true) is not { } password) return;
        var archive = ViewerTransfer.Snapshot(profiles, organization);
        // Sealing runs off the UI thread, then the file is written.
        SafeFiles.Write(save.FileName, await Task.Run(() => PortableBackup.Seal(archive, password, BackupKind.Viewer)));
        MessageBox.Show(this, L.T("Backupul a fost creat."), Text);
    }

    async Task RestoreBackup()
    {
        using var open = new OpenFileDialog { Filter = BackupFilter };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // The file is read before the password is asked for, so a missing file fails first.
        byte[] data = SafeFiles.Read(open.FileName);
        if (Password(false) is not { } password) return;
        var archive = await Task.Run(() => PortableBackup.Open<ViewerArchive>(data, password, BackupKind.Viewer));
        // Validated before the confirmation, and the open windows close only after the user
        // agrees.
        ViewerTransfer.Validate(archive);
        if (!Confirm(L.F($"Înlocuiești lista cu backupul din {archive.CreatedUtc.LocalDateTime:g} ({archive.Computers.Count} PC-uri)? Ferestrele deschise se închid."))) return;
        // Open windows are ended before their data is replaced.
        await CloseAll();
        ViewerDataTransaction.Apply(directory, archive);
        Reload();
    }

    string? Password(bool creating)
    {
        using var dialog = new BackupPasswordDialog(creating);
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Password : null;
    }

    async Task ConfigureBackup()
    {
        using var window = new AutomaticBackupWindow(backup.Settings, backup.Status);
        if (window.ShowDialog(this) != DialogResult.OK) return;
        // The window hands the folder back untrimmed; Configure checks it before trimming.
        await backup.Configure(window.BackupEnabled, window.Folder.Trim(), window.KeepCopies, window.Password);
        ShowBackup();
        // Forced, so the new settings take effect at once.
        Stage(true);
    }

    void ExportList()
    {
        using var save = new SaveFileDialog { Filter = ListFilter, FileName = "ValnoZa-PC-uri.json" };
        if (save.ShowDialog(this) == DialogResult.OK)
            SafeFiles.Write(save.FileName, JsonSerializer.SerializeToUtf8Bytes(ViewerTransfer.ExportList(ViewerTransfer.Snapshot(profiles, organization), null), new JsonSerializerOptions { WriteIndented = true }));
    }

    void ImportList()
    {
        using var open = new OpenFileDialog { Filter = ListFilter };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        var plan = ViewerTransfer.Plan(ViewerTransfer.Snapshot(profiles, organization), JsonSerializer.Deserialize<PcListDocument>(SafeFiles.Read(open.FileName))
            ?? throw new InvalidDataException(L.T("Fișierul nu este o listă ValnoZa validă.")));
        if (!Confirm(L.F($"Gata de folosit: {plan.Ready}\nNecesită cod de înrolare: {plan.NeedsEnrollment}\nDeja în listă: {plan.Skipped}\nConflicte (aceeași adresă, altă identitate): {plan.Conflicts}\n\nImporți lista?"))) return;
        ViewerDataTransaction.Apply(directory, plan.Result);
        Reload();
    }

    /// <summary>After the elevated helper has prepared the job, its runner copy watches the install and this Viewer exits.</summary>
    void UpdateViewer()
    {
        string? job;
        using (var window = new ViewerUpdateWindow(directory)) job = window.ShowDialog(this) == DialogResult.OK ? window.PreparedJob : null;
        if (job is null) return;
        // using releases the process handle at once. Process.Start may return null, which using
        // allows.
        using (Process.Start(ViewerUpdateInstaller.ChildStartInfo(Path.Combine(ViewerUpdateInstaller.Job(job), "runner", "ValnoZa.exe"), "--viewer-update-watch", job))) { }
        Close();
    }

    ToolStripMenuItem Command(ToolStripItemCollection items, string text, Func<Task> run)
    {
        var item = new ToolStripMenuItem(text);
        // A failing command shows its message as a warning. The window stays open.
        item.Click += async (_, _) => { try { await run(); } catch (Exception exception) { Warn(exception); } };
        items.Add(item);
        return item;
    }

    ToolStripMenuItem Command(ToolStripItemCollection items, string text, Action run) => Command(items, text, () => { run(); return Task.CompletedTask; });

    /// <summary>
    /// Same for event handlers outside the menu.
    /// </summary>
    void Run(Action action) { try { action(); } catch (Exception exception) { Warn(exception); } }

    void Warn(Exception exception) { if (!IsDisposed) MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }

    bool Confirm(string question) => MessageBox.Show(this, question, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;

    static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new(0, 8, 0, 2) };

    string? Ask(string title, string prompt, string value = "")
    {
        var box = new TextBox { Name = "Answer", Text = value, MaxLength = 60 };
        var (form, ok) = Dialog(title, Caption(prompt), box);
        using var _ = form;
        // An unchanged or empty answer is returned as is.
        ok.Click += (_, _) => form.DialogResult = DialogResult.OK;
        return form.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    static (Form Form, Button Ok) Dialog(string title, params Control[] rows)
    {
        var form = new Form { Text = title, Icon = AppBranding.Icon, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, AutoScaleDimensions = new(96, 96), AutoScaleMode = AutoScaleMode.Dpi };
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new(16) };
        // Text boxes and combos share one fixed width of 420.
        foreach (var row in rows) { if (row is TextBox or ComboBox) row.Width = 420; layout.Controls.Add(row); }
        // OK has no DialogResult, so each caller decides when the dialog closes (enrolment waits
        // for the server).
        var ok = new GlassButton { Name = "DialogOk", Text = "OK", AutoSize = true, Padding = new(8) };
        var cancel = new GlassButton { Text = L.T("Anulează"), AutoSize = true, Padding = new(8), DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new(0, 12, 0, 0) };
        buttons.Controls.AddRange([ok, cancel]);
        layout.Controls.Add(buttons);
        form.Controls.Add(layout); form.AcceptButton = ok; form.CancelButton = cancel;
        return (form, ok);
    }
}
