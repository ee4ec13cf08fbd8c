using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RemotePC.Tests;

/// <summary>The rules the Viewer's main window rests on, through the classes it joins.</summary>
public sealed class ViewerTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance; Dispose removes it only if a test created it.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Two distinct 64-character pins, so matching and differing pins can be told apart.
    /// </summary>
    static readonly string PinA = new('A', 64), PinB = new('B', 64);

    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

    /// <summary>
    /// Addresses are stored in the absolute-URI form NativeConnection.Address gives.
    /// </summary>
    static SavedPc Pc(string name, string address, string fingerprint, string credential = "") =>
        new(Guid.NewGuid().ToString("N"), name, NativeConnection.Address(address).AbsoluteUri, fingerprint, credential);

    /// <summary>
    /// With no organization given, computers are ordered as listed and none is grouped.
    /// </summary>
    static ViewerArchive Archive(List<SavedPc> computers, PcOrganization? organization = null) =>
        new(1, DateTimeOffset.UtcNow, "test", computers, organization ?? new() { Order = [.. computers.Select(p => p.Id)] });

    /// <summary>Runs a window on an STA thread, as WinForms drag and drop requires.</summary>
    static void Sta(Action action)
    {
        Exception? failure = null;
        // An exception escaping a plain thread would end the process, so it is captured and
        // rethrown on the test thread after Join.
        var thread = new Thread(() => { try { action(); } catch (Exception exception) { failure = exception; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start(); thread.Join();
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    /// <summary>
    /// The host needs a desktop; this one captures nothing, as no screen is viewed.
    /// </summary>
    sealed class StillDesktop : IDesktop
    {
        public byte[] Capture() => [];
        public void Input(InputCommand command) { }
        public void Release() { }
    }

    [Fact]
    public async Task EnrolmentWithTheHostCodeIsSavedAndGrouped()
    {
        TestLicense.Grant();
        var host = Path.Combine(directory, "host");
        Storage storage;
        try { storage = new Storage(host); }
        // Wine 8's bcrypt cannot use RSA keys (and its schannel has no server side), so the host
        // cannot make its identity or serve HTTPS there; on Windows the test runs in full.
        catch (System.Security.Cryptography.CryptographicException) when (Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Wine") is not null)
        { Assert.Skip("Wine: the host's RSA identity cannot be created (bcrypt), so no HTTPS host can run."); return; }
        using var access = new Access(storage, new AuditLog(host), new StillDesktop());
        using var files = new FileExchangeStore(host);
        int port;
        // Port 0 lets the OS pick a free port; the probe is closed at once so the host can bind
        // it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        await using var api = HostApi.Build(access, new(Path.Combine(host, "updates"), _ => { }, new(1, 0, 0)), files, IPAddress.Loopback, port);
        await api.StartAsync(TestContext.Current.CancellationToken);
        access.Enable();
        var code = access.OpenShortPairing();
        var texts = new List<string>();
        // The padded name shows the host trims it: the saved name is "Birou".
        var pc = await ShortPairClient.Enroll("127.0.0.1:" + port, code, " Birou ", TestContext.Current.CancellationToken, new SyncProgress(texts.Add));
        Assert.Equal(["Contactez gazda pentru înrolare…", "Gazda a răspuns. Confirm codul și autorizarea…"], texts);
        Assert.Equal(PcReachability.Online, await PcAvailability.Check(pc, TestContext.Current.CancellationToken));

        var profiles = new ClientProfiles(directory);
        var organization = new ClientOrganization(directory);
        profiles.Add(pc);
        var group = organization.AddGroup("Contabilitate");
        // A null position still lands the PC in the group.
        organization.MovePc(pc.Id, group.Id, null, profiles.Computers);
        var saved = Assert.Single(new ClientProfiles(directory).Computers);
        Assert.Equal(("Birou", pc.Credential, pc.PublicKeyPin), (saved.Name, saved.Credential, saved.PublicKeyPin));
        Assert.True(saved.IsEnrolled);
        Assert.Equal(group.Id, new ClientOrganization(directory).GroupOf(pc.Id));

        // The code is single-use: a second enrolment with it is refused by the host.
        var refused = await Assert.ThrowsAsync<AccessException>(() => ShortPairClient.Enroll("127.0.0.1:" + port, code, "Alt", TestContext.Current.CancellationToken));
        Assert.Equal(401, refused.Status);
        await api.StopAsync(TestContext.Current.CancellationToken);
    }

    sealed class SyncProgress(Action<string> report) : IProgress<string> { public void Report(string value) => report(value); }

    [Fact]
    public void ImportPlanCountsAndPendingEnrolment()
    {
        var office = Pc("Birou", "10.0.0.1", PinA, new string('1', 64));
        ViewerDataTransaction.Apply(directory, Archive([office]));
        var profiles = new ClientProfiles(directory);
        var organization = new ClientOrganization(directory);
        // The group with an empty name imports without a group.
        var document = new PcListDocument("RemotePC-PC-list", 1, [
            new("", [new("Birou", "10.0.0.1", PinA, null!), new("Impostor", "10.0.0.1:7443", PinB, null!)]),
            new("Depozit", [new("Birou VPN", "100.64.0.1", PinA, null!), new("Depozit", "10.0.0.2", PinB, null!)])]);
        var plan = ViewerTransfer.Plan(ViewerTransfer.Snapshot(profiles, organization), document);
        Assert.Equal((1, 1, 1, 1), (plan.Ready, plan.NeedsEnrollment, plan.Skipped, plan.Conflicts));

        ViewerDataTransaction.Apply(directory, plan.Result);
        profiles = new(directory); organization = new(directory);
        var depot = Assert.Single(organization.Groups);
        Assert.Equal("Depozit", depot.Name);
        var vpn = profiles.Computers.Single(p => p.Name == "Birou VPN");
        var pending = profiles.Computers.Single(p => !p.IsEnrolled);
        // The entry with a known pin takes that pin's credential.
        Assert.Equal(office.Credential, vpn.Credential);
        Assert.Equal([depot.Id, depot.Id], new[] { organization.GroupOf(vpn.Id), organization.GroupOf(pending.Id) });

        // An enrolment of another host does not complete the pending entry; the right one does.
        Assert.Throws<InvalidOperationException>(() => ViewerTransfer.EnrollPending(ViewerTransfer.Snapshot(profiles, organization), pending.Id, Pc("x", "10.0.0.2", PinA, new string('2', 64))));
        var enrolled = ViewerTransfer.EnrollPending(ViewerTransfer.Snapshot(profiles, organization), pending.Id, Pc("x", "10.0.0.2", PinB, new string('3', 64)));
        ViewerDataTransaction.Apply(directory, enrolled);
        Assert.All(new ClientProfiles(directory).Computers, p => Assert.True(p.IsEnrolled));
        Assert.Equal(depot.Id, new ClientOrganization(directory).GroupOf(pending.Id));
    }

    [Fact]
    public void BackupOpensOnlyWithItsPasswordAndRestoresTheList()
    {
        var profiles = new ClientProfiles(directory);
        var organization = new ClientOrganization(directory);
        var pc = Pc("Birou", "10.0.0.1", PinA, new string('1', 64));
        profiles.Add(pc);
        organization.MovePc(pc.Id, organization.AddGroup("Casa").Id, null, profiles.Computers);
        var sealed_ = PortableBackup.Seal(ViewerTransfer.Snapshot(profiles, organization), "parola corectă 1", BackupKind.Viewer);

        var wrong = Assert.Throws<InvalidDataException>(() => PortableBackup.Open<ViewerArchive>(sealed_, "parola greșită 1", BackupKind.Viewer));
        Assert.Contains("Parola este greșită", wrong.Message);
        // A too-short password is refused before any decryption is tried.
        Assert.Throws<ArgumentException>(() => PortableBackup.Open<ViewerArchive>(sealed_, "scurtă", BackupKind.Viewer));

        // Removing the PC and its group first shows both come back from the backup.
        profiles.Remove(pc.Id);
        organization.DeleteGroup(organization.Groups[0].Id);
        ViewerDataTransaction.Apply(directory, PortableBackup.Open<ViewerArchive>(sealed_, "parola corectă 1", BackupKind.Viewer));
        var restored = new ClientOrganization(directory);
        Assert.Equal(pc.Credential, Assert.Single(new ClientProfiles(directory).Computers).Credential);
        Assert.Equal("Casa", restored.Groups.Single(g => g.Id == restored.GroupOf(pc.Id)).Name);
    }

    [Fact]
    public void InterruptedRestoreIsUndoneBeforeTheWindowLoads()
    {
        var kept = Pc("Birou", "10.0.0.1", PinA, new string('1', 64));
        new ClientProfiles(directory).Add(kept);
        byte[] before = File.ReadAllBytes(Path.Combine(directory, "computers.dpapi"));
        // The state a crash leaves between the two writes of Apply: the journal, a new computers
        // file and a new organization file that did not exist before.
        SafeFiles.Write(Path.Combine(directory, "viewer-restore.dpapi"), ViewerDataTransaction.Wrap(new { Computers = before, Organization = (byte[]?)null }));
        SafeFiles.Write(Path.Combine(directory, "computers.dpapi"), ViewerDataTransaction.Wrap(new List<SavedPc> { Pc("Nou", "10.0.0.9", PinB) }));
        SafeFiles.Write(Path.Combine(directory, "organization.dpapi"), ViewerDataTransaction.Wrap(new PcOrganization { Groups = [new("g", "Nou")] }));

        int shown = 0;
        Sta(() => {
            // Every PC reports offline, so the window does no network work.
            using var window = new ClientWindow(directory, (_, _) => Task.FromResult(PcReachability.Offline), null);
            // Reading Handle creates the window, which loads the list and undoes the restore.
            _ = window.Handle;
            // PCs are counted as children of the top-level nodes.
            shown = ((TreeView)window.Controls.Find("Computers", true)[0]).Nodes.Cast<TreeNode>().Sum(n => n.Nodes.Count);
        });
        Assert.Equal(1, shown);
        Assert.Equal(kept.Id, Assert.Single(new ClientProfiles(directory).Computers).Id);
        Assert.False(File.Exists(Path.Combine(directory, "organization.dpapi")));
        Assert.False(File.Exists(Path.Combine(directory, "viewer-restore.dpapi")));
    }

    [Fact]
    public void GroupsAndPcsMoveAndSurviveReload()
    {
        var profiles = new ClientProfiles(directory);
        var organization = new ClientOrganization(directory);
        SavedPc a = Pc("A", "10.0.0.1", PinA), b = Pc("B", "10.0.0.2", PinA), c = Pc("C", "10.0.0.3", PinA);
        foreach (var pc in new[] { a, b, c }) profiles.Add(pc);
        PcGroup one = organization.AddGroup("Unu"), two = organization.AddGroup("Doi"), three = organization.AddGroup("Trei");
        // Moving Trei before Unu gives Trei, Unu, Doi; moving Unu to the end then gives Trei, Doi,
        // Unu.
        organization.MoveGroup(three.Id, one.Id);
        organization.MoveGroup(one.Id, null);
        Assert.Equal(["Trei", "Doi", "Unu"], organization.Groups.Select(g => g.Name));
        // Group names are unique regardless of case.
        Assert.Throws<ArgumentException>(() => organization.AddGroup("unu"));
        // "Fără grup" is refused as a group name.
        Assert.Throws<ArgumentException>(() => organization.AddGroup("Fără grup"));

        organization.MovePc(a.Id, two.Id, null, profiles.Computers);
        // The position is the PC to go before, so C lands ahead of A.
        organization.MovePc(c.Id, two.Id, a.Id, profiles.Computers);
        // A position in another group is refused.
        Assert.Throws<ArgumentException>(() => organization.MovePc(b.Id, one.Id, a.Id, profiles.Computers));
        organization.SetCollapsed(two.Id, true);
        var reloaded = new ClientOrganization(directory);
        Assert.Equal(["B", "C", "A"], reloaded.Ordered(profiles.Computers).Select(p => p.Name));
        // An empty id means no group.
        Assert.Equal([two.Id, two.Id, ""], new[] { c, a, b }.Select(p => reloaded.GroupOf(p.Id)));
        Assert.True(reloaded.Groups.Single(g => g.Id == two.Id).Collapsed);

        reloaded.DeleteGroup(two.Id);
        profiles.Remove(b.Id);
        var snapshot = ViewerTransfer.Snapshot(profiles, reloaded);
        ViewerTransfer.Validate(snapshot);
        // Deleting a group keeps its PCs in order and ungroups them, so no membership remains.
        Assert.Equal([c.Id, a.Id], snapshot.Organization.Order);
        Assert.Empty(snapshot.Organization.Membership);
    }
}
