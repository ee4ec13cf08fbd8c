extern alias host;
using Microsoft.Win32;
using host::ValnoZa.Viewer.Setup;

namespace Setup.Tests;

/// <summary>
/// The Host setup's jobs. Service, firewall and autostart changes need the Windows SCM and firewall
/// COM objects, which Wine lacks, so the transaction drives a recording stand-in for HostConfiguration.
/// </summary>
public sealed class HostTests : IDisposable
{
    sealed class Trust : IAuthenticode { public void Verify(string path, IReadOnlyCollection<string> certificateHashes) => Assert.Equal([Payload.Cert], certificateHashes); }
    sealed class Lifecycle(List<string> log, string? failAt = null) : IRecoverableConfiguration, IHostLifecycle
    {
        void Step(string name) { log.Add(name); if (name == failAt) throw new IOException(name + " failed"); }
        public void CaptureSnapshot(string path) { File.WriteAllText(path, "{}"); Step("CaptureSnapshot"); }
        public void RestoreSnapshot(string path) { Assert.True(File.Exists(path)); Step("RestoreSnapshot"); }
        public void Apply(string destination, string? previous, string language) => Step("Apply");
        public void Remove(string destination) => Step("Remove");
        public void Rollback() => Step("Rollback");
        public void Quiesce() => Step("Quiesce");
        public void BeforeRollback(string snapshot) => Step("BeforeRollback");
        public void AfterRollback(string snapshot) => Step("AfterRollback");
        public void FinishUninstall(string snapshot) => Step("FinishUninstall");
    }
    readonly Payload payload = new("Host");
    readonly string target, journal;
    readonly List<string> log = [];
    ReleasePolicy Policy => new("Host", "1.0.0", payload.ManifestSha, [Payload.Cert], ["ValnoZa.dll", "ValnoZa.exe"]);
    public HostTests() { target = Path.Combine(payload.Root, "ValnoZa Host"); journal = Path.Combine(payload.Root, "journal"); }
    public void Dispose() => payload.Dispose();

    DurableTransaction Transaction(string? crashAt = null)
    {
        bool dead = false; // from crashAt on, every step fails, as if the process had died there
        return new(journal, SafeFiles.Protect, path => SafeFiles.Destination(path, payload.Dir), step => { dead |= step == crashAt; if (dead) throw new OperationCanceledException(step); });
    }
    string Install(DurableTransaction transaction, Lifecycle configuration)
    {
        using var verified = new VerifiedPayload(payload.Dir, payload.Manifest, Policy, new Trust());
        return transaction.Install(verified, target, Directory.Exists(target) ? target : null, "ro", configuration);
    }
    static readonly Action<Arguments, ReleasePolicy, IAuthenticode> execute = Payload.Private<Action<Arguments, ReleasePolicy, IAuthenticode>>(typeof(Program), "Execute");
    string Execute(params string[] args) => Payload.Printed(() => execute(Arguments.Parse(args), Policy, new Trust()));

    [Fact]
    public void VerifyChecksThePayloadAgainstTheHostManifest()
    {
        Assert.Equal("{\"Valid\":true,\"Product\":\"Host\",\"Version\":\"1.0.0\",\"Files\":3,\"Installed\":false}",
            Execute("--action", "verify", "--payload", payload.Dir, "--manifest", payload.Manifest).Trim());
    }

    [Fact]
    public void InstallStopsTheHostBeforeMovingFoldersThenAppliesTheConfiguration()
    {
        Assert.Equal("", Install(Transaction(), new Lifecycle(log)));
        Assert.True(File.Exists(Path.Combine(target, "ValnoZa.dll")));
        Assert.Equal(["CaptureSnapshot", "Quiesce", "Apply"], log);
        Assert.StartsWith(target + ".setup-backup-", Install(Transaction(), new Lifecycle(log)));
    }

    [Fact]
    public void UninstallRemovesTheServiceOnlyAfterTheCommit()
    {
        Install(Transaction(), new Lifecycle([]));
        Transaction().Uninstall(target, new Lifecycle(log));
        Assert.Equal(["CaptureSnapshot", "Quiesce", "Remove", "FinishUninstall"], log);
        Assert.Empty(Directory.GetDirectories(payload.Root, "ValnoZa Host*"));
    }

    [Fact]
    public void AFailedStepStopsTheHostRestoresItThenRestartsIt()
    {
        Install(Transaction(), new Lifecycle([]));
        File.WriteAllText(Path.Combine(target, "old.txt"), "1");
        Assert.Equal("Apply failed", Assert.Throws<IOException>(() => Install(Transaction(), new Lifecycle(log, "Apply"))).Message);
        Assert.Equal(["CaptureSnapshot", "Quiesce", "Apply", "BeforeRollback", "RestoreSnapshot", "AfterRollback"], log);
        Assert.True(File.Exists(Path.Combine(target, "old.txt")));
    }

    [Theory]
    [InlineData("Install", "moved:new", "BeforeRollback,RestoreSnapshot,AfterRollback")]
    [InlineData("Uninstall", "moved:removed", "BeforeRollback,RestoreSnapshot,AfterRollback")]
    [InlineData("Uninstall", "saved:Committed", "FinishUninstall")]
    public void AnInterruptedTransactionBlocksNewRunsAndIsFinishedByRecovery(string action, string crashAt, string steps)
    {
        Install(Transaction(), new Lifecycle([]));
        File.WriteAllText(Path.Combine(target, "old.txt"), "1");
        Assert.Throws<OperationCanceledException>(() => { if (action == "Install") Install(Transaction(crashAt), new Lifecycle([])); else Transaction(crashAt).Uninstall(target, new Lifecycle([])); });
        Assert.Equal("Recover the previous Viewer transaction first.", Assert.Throws<IOException>(() => Install(Transaction(), new Lifecycle([]))).Message);
        Assert.Equal(1, Transaction().Recover(new Lifecycle(log)));
        Assert.Equal(steps.Split(','), log);
        Assert.Equal(crashAt != "saved:Committed", File.Exists(Path.Combine(target, "old.txt")));
        Assert.Equal(0, Transaction().Recover(new Lifecycle(log)));
    }

    [Fact]
    public void AnOlderReleaseIsRefused()
    {
        Directory.CreateDirectory(target);
        File.Copy(typeof(object).Assembly.Location, Path.Combine(target, "ValnoZa.exe")); // a newer file version
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoZa\Host")) key.SetValue("InstallDirectory", target);
        try { Assert.Equal("Downgrade rejected.", Assert.Throws<IOException>(() => Execute("--action", "install", "--payload", payload.Dir, "--manifest", payload.Manifest)).Message); }
        finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ValnoZa\Host", false); }
    }
}
