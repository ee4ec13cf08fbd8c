using Xunit;

namespace RemotePC.Tests;

/// <summary>
/// The Viewer update's profile backup, folder swap and rollback (ViewerUpdateInstaller.BackupProfile / Swap / Restore)
/// on folders in a temp directory.
/// ViewerUpdateInstaller.Run itself (prepare, apply, recover) is not driven here: it takes no test key (packages are
/// checked against the release trust key only), must run from the installed Viewer folder and from a runner copy
/// under Program Files, and registers an ONSTART task as SYSTEM with schtasks. The check passed to Swap stands in for
/// ValidateCandidate's self-test.
/// </summary>
public sealed class ViewerUpdateTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("valnoza-viewerupdate-").FullName;
    readonly string id = Guid.NewGuid().ToString("N");
    string Install => Path.Combine(directory, "ValnoZa Viewer");

    public ViewerUpdateTests()
    {
        Directory.CreateDirectory(Install); File.WriteAllText(Path.Combine(Install, "version.txt"), "1.0.0");
        string candidate = Install + ".candidate-" + id;
        Directory.CreateDirectory(candidate); File.WriteAllText(Path.Combine(candidate, "version.txt"), "1.1.0");
    }

    public void Dispose() { try { Directory.Delete(directory, true); } catch { } }

    [Fact]
    public void PassingSelfTestSwapsCandidateIn()
    {
        string? seen = null;
        ViewerUpdateInstaller.Swap(Install, id, () => seen = File.ReadAllText(Path.Combine(Install, "version.txt")));
        Assert.Equal("1.1.0", seen);
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(Install, "version.txt")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(Install + ".backup-" + id, "version.txt")));
        Assert.False(Directory.Exists(Install + ".candidate-" + id));
    }

    [Fact]
    public void FailingSelfTestRollsBack()
    {
        var ex = Assert.Throws<UpdateRolledBackException>(() => ViewerUpdateInstaller.Swap(Install, id, () => throw new IOException("self-test failed")));
        Assert.IsType<IOException>(ex.InnerException);
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(Install, "version.txt")));
        Assert.False(Directory.Exists(Install + ".backup-" + id));
        // The candidate that failed is kept aside under a .failed- name, not deleted.
        string failed = Assert.Single(Directory.GetDirectories(directory, "ValnoZa Viewer.failed-" + id + "-*"));
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(failed, "version.txt")));
        Assert.False(ViewerUpdateInstaller.Restore(Install, id));
    }

    [Fact]
    public void ProfileBackupCopiesEachProfileFileWithItsHash()
    {
        string profile = Path.Combine(directory, "profile"), backup = Path.Combine(directory, "update-backups", id);
        Directory.CreateDirectory(profile); File.WriteAllText(Path.Combine(profile, "profiles.dpapi"), "list"); File.WriteAllText(Path.Combine(profile, "notes.txt"), "-");
        ViewerUpdateInstaller.BackupProfile(profile, backup);
        Assert.Equal("list", File.ReadAllText(Path.Combine(backup, "profiles.dpapi")));
        var hashes = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(Path.Combine(backup, "files.json")))!;
        Assert.Equal(ViewerUpdateInstaller.Hash(Path.Combine(profile, "profiles.dpapi")), Assert.Single(hashes).Value);
        Assert.False(File.Exists(Path.Combine(backup, "notes.txt")));
    }
}
