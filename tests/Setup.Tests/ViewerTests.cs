extern alias viewer;
using Microsoft.Win32;
using viewer::ValnoZa.Viewer.Setup;

namespace Setup.Tests;

/// <summary>The Viewer setup's jobs, run through Program.Execute (the code behind Main's gates).</summary>
public sealed class ViewerTests : IDisposable
{
    /// <summary>
    /// Stands in for signature checks: records every file checked and rejects the one named by
    /// reject.
    /// </summary>
    internal sealed class Trust(string? reject = null) : IAuthenticode
    {
        internal readonly List<string> Seen = [];
        public void Verify(string path, IReadOnlyCollection<string> certificateHashes)
        {
            // Every check must receive exactly the policy's certificate list.
            Assert.Equal([Payload.Cert], certificateHashes);
            Seen.Add(Path.GetFileName(path));
            if (Path.GetFileName(path) == reject) throw new InvalidDataException("Signing certificate is not explicitly approved.");
        }
    }
    const string Key = @"SOFTWARE\ValnoZa\Viewer";
    /// <summary>
    /// Lives under Program Files, so it is shared machine state, like the registry key.
    /// </summary>
    static readonly string Journal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ValnoZa Viewer Transactions");
    readonly Payload payload = new("Viewer");
    readonly string target;
    ReleasePolicy Policy => new("Viewer", "1.0.0", payload.ManifestSha, [Payload.Cert], ["ValnoZa.dll", "ValnoZa.exe"]);
    /// <summary>
    /// Resetting first keeps a journal or key left by an earlier failed run from changing the
    /// outcome.
    /// </summary>
    public ViewerTests() { Reset(); target = Path.Combine(payload.Root, "apps", "ValnoZa Viewer"); }
    public void Dispose() { Reset(); payload.Dispose(); }
    /// <summary>
    /// DeleteSubKeyTree with false does not throw when the key is absent.
    /// </summary>
    static void Reset() { Registry.LocalMachine.DeleteSubKeyTree(Key, false); if (Directory.Exists(Journal)) Directory.Delete(Journal, true); }
    static object? Registered(string name) => Registry.LocalMachine.OpenSubKey(Key)?.GetValue(name);

    /// <summary>
    /// Execute is private, reached through reflection; calling it skips Main's gates, which stop on
    /// a candidate build.
    /// </summary>
    static readonly Action<Arguments, ReleasePolicy, IAuthenticode> execute = Payload.Private<Action<Arguments, ReleasePolicy, IAuthenticode>>(typeof(Program), "Execute");
    string Run(params string[] args) => Run(new Trust(), args);
    string Run(Trust trust, params string[] args) => Payload.Printed(() => execute(Arguments.Parse(args), Policy, trust));
    string Install(string language = "en") => Run("--action", "install", "--payload", payload.Dir, "--manifest", payload.Manifest, "--directory", target, "--language", language);
    VerifiedPayload Verified() => new(payload.Dir, payload.Manifest, Policy, new Trust());

    [Fact]
    public void VerifyChecksEveryFileAndSignedBinaryWithoutChangingAnything()
    {
        var trust = new Trust();
        var output = Run(trust, "--action", "verify", "--payload", payload.Dir, "--manifest", payload.Manifest);
        Assert.Equal("{\"verified\":true,\"product\":\"Viewer\",\"version\":\"1.0.0\",\"files\":3,\"changed\":false}", output.Trim());
        // Only the two owned binaries are signature-checked, never lang/ro.json; Order() because
        // the check order is not fixed.
        Assert.Equal(["ValnoZa.dll", "ValnoZa.exe"], trust.Seen.Order());
        // Verify must leave no journal behind.
        Assert.False(Directory.Exists(Journal));
    }

    [Fact]
    public void InstallPublishesThePayloadRegistersItAndKeepsABackupOnReinstall()
    {
        // A first install has no previous folder, so nothing follows "Previous backup:".
        Assert.Equal("Viewer installation completed; profiles retained. Previous backup:", Install().Trim());
        Assert.Equal(File.ReadAllBytes(Path.Join(payload.Dir, "lang/ro.json")), File.ReadAllBytes(Path.Join(target, "lang/ro.json")));
        Assert.Equal((target, "en"), (Registered("InstallDirectory"), Registered("Language")));
        File.WriteAllText(Path.Combine(target, "old.txt"), "1");
        // The text after "Previous backup: " is the backup folder's path.
        var backup = Install("ro").Split("Previous backup: ")[1].Trim();
        Assert.StartsWith(target + ".setup-backup-", backup);
        Assert.True(File.Exists(Path.Combine(backup, "old.txt")));
        // The old folder is moved away whole, not merged with the new payload.
        Assert.False(File.Exists(Path.Combine(target, "old.txt")));
        Assert.Equal("ro", Registered("Language"));
    }

    [Fact]
    public void UninstallRemovesTheRegisteredFolderAndRegistration()
    {
        Install();
        Assert.Contains("Viewer uninstalled.", Run("--action", "uninstall"));
        Assert.False(Directory.Exists(target));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(target)!, "ValnoZa Viewer.setup-*"));
        Assert.Null(Registered("InstallDirectory"));
    }

    [Theory]
    [InlineData("saved:OldMoveIntent")]
    [InlineData("moved:old")]
    [InlineData("configuration:applied")]
    public void AnInterruptedInstallBlocksNewRunsAndIsRolledBackAtTheNextStart(string crashAt)
    {
        Install();
        File.WriteAllText(Path.Combine(target, "old.txt"), "1");
        // Once crashAt has been seen, dead stays true, so every later step fails too.
        bool dead = false; // from crashAt on, every step fails, as if the process had died there
        using (var verified = Verified())
        using (var configuration = new WindowsConfiguration())
        {
            var crashing = new DurableTransaction(Journal, SafeFiles.Protect, _ => { }, step => { dead |= step == crashAt; if (dead) throw new OperationCanceledException(step); });
            Assert.Throws<OperationCanceledException>(() => crashing.Install(verified, target, target, "ro", configuration));
            // A null hook lets every step through.
            var next = new DurableTransaction(Journal, SafeFiles.Protect, _ => { }, null);
            // The journal left by the crash blocks any new install until it is recovered.
            Assert.Equal("Recover the previous Viewer transaction first.", Assert.Throws<IOException>(() => next.Install(verified, target, target, "ro", configuration)).Message);
        }
        // The next run through Execute recovers first and then stops with this message instead of
        // installing.
        Assert.StartsWith("Previous Viewer transaction recovered safely.", Assert.Throws<IOException>(() => Install()).Message);
        // Rollback restores the old folder and the old registered language.
        Assert.True(File.Exists(Path.Combine(target, "old.txt")));
        Assert.Equal("en", Registered("Language"));
        Install("ro");
        Assert.Equal("ro", Registered("Language"));
    }

    [Theory]
    [InlineData("copied")]
    [InlineData("configuration:applied")]
    public void AFailedStepRollsTheInstallBackAtOnce(string failAt)
    {
        Install();
        File.WriteAllText(Path.Combine(target, "old.txt"), "1");
        using var verified = Verified();
        using var configuration = new WindowsConfiguration();
        // An IOException, unlike the crash above, is caught in the same run and rolled back at
        // once.
        var failing = new DurableTransaction(Journal, SafeFiles.Protect, _ => { }, step => { if (step == failAt) throw new IOException(step); });
        Assert.Equal(failAt, Assert.Throws<IOException>(() => failing.Install(verified, target, target, "ro", configuration)).Message);
        Assert.True(File.Exists(Path.Combine(target, "old.txt")));
        Assert.Equal("en", Registered("Language"));
        // Recover returns 0: the failed install left nothing to recover.
        Assert.Equal(0, new DurableTransaction(Journal, SafeFiles.Protect, _ => { }, null).Recover(configuration));
    }

    [Fact]
    public void AnOlderReleaseIsRefusedBeforeAnythingChanges()
    {
        Install();
        // The runtime's core library carries a higher file version than the payload's ValnoZa.exe.
        File.Copy(typeof(object).Assembly.Location, Path.Combine(target, "ValnoZa.exe"), true); // a newer file version
        Assert.Equal("Downgrade rejected.", Assert.Throws<IOException>(() => Install("ro")).Message);
        Assert.Equal("en", Registered("Language"));
    }

    [Theory]
    [InlineData("content")]
    [InlineData("missing")]
    [InlineData("unsigned")]
    public void APayloadThatDiffersFromItsManifestIsRejected(string change)
    {
        var file = Path.Join(payload.Dir, change == "unsigned" ? "ValnoZa.exe" : change == "missing" ? "ValnoZa.dll" : "lang/ro.json");
        var bytes = File.ReadAllBytes(file);
        // One flipped bit changes the hash; the changed bytes are written only in the "content"
        // case.
        bytes[0] ^= 1;
        if (change == "content") File.WriteAllBytes(file, bytes); else if (change == "missing") File.Delete(file);
        // ThrowsAny because each change fails with a different exception type.
        var error = Assert.ThrowsAny<Exception>(() => new VerifiedPayload(payload.Dir, payload.Manifest, Policy, new Trust(change == "unsigned" ? "ValnoZa.exe" : null)));
        Assert.Contains(change switch { "unsigned" => "not explicitly approved", "missing" => "ValnoZa.dll", _ => "differs from the manifest: lang/ro.json" }, error.Message);
    }
}
