using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace RemotePC.Tests;

/// <summary>
/// Host updates behind the key gate: packages signed in the test with a P-256 key of its own, whose
/// public PEM is handed to HostUpdates / UpdatePackage as the test key. The release trust key is
/// never involved. The installer's swap and rollback need the service and SYSTEM, so they are not run here.
/// The test key is made with BouncyCastle, as UpdatePackage verifies with it: Wine's CNG has no ECDSA keys.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so tests that run side by side never share
    /// update jobs.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("valnoza-update-").FullName;
    readonly TestKey key = new();
    string Pem => key.Pem;

    sealed class TestKey
    {
        /// <summary>
        /// One key pair per instance; a second TestKey stands in for a foreign signer.
        /// </summary>
        readonly AsymmetricCipherKeyPair pair = Generate();
        static AsymmetricCipherKeyPair Generate()
        {
            var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
            // A 256-bit EC strength gives the P-256 key the class summary names.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
            return generator.GenerateKeyPair();
        }
        /// <summary>
        /// Only the public half is exported; the private key never leaves the instance.
        /// </summary>
        internal string Pem { get { using var text = new StringWriter(); using (var pem = new PemWriter(text)) pem.WriteObject(pair.Public); return text.ToString(); } }
        internal byte[] Sign(byte[] data)
        {
            // PLAIN-ECDSA yields the fixed-length r‖s form (64 bytes for P-256) rather than DER,
            // so the package carries that form.
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, pair.Private); signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }
    }

    /// <summary>
    /// A leftover temporary folder must not fail the run, so delete errors are swallowed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(directory, true); } catch { } }

    static byte[] Package(TestKey signer, string version, Action<ZipArchive>? extra = null, byte[]? tamper = null)
    {
        // The lib/a.dll entry puts a file in a subfolder, which the extracted-folder test relies
        // on.
        var files = new Dictionary<string, byte[]> { ["ValnoZa.exe"] = Encoding.ASCII.GetBytes("exe " + version), ["lib/a.dll"] = new byte[3000] };
        // The manifest maps each entry name to its upper-case hex SHA-256 and is the only thing
        // signed.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest(version, files.ToDictionary(f => f.Key, f => Convert.ToHexString(SHA256.HashData(f.Value)))));
        var signature = Convert.ToBase64String(signer.Sign(manifest));
        // Tampering happens after hashing and signing, so the signature still holds while
        // ValnoZa.exe no longer matches its listed hash.
        if (tamper is not null) files["ValnoZa.exe"] = tamper;
        using var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable; disposing the archive writes the central
        // directory, so ToArray must follow the block.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] data) { using var s = zip.CreateEntry(name).Open(); s.Write(data); }
            Add(UpdatePackage.ManifestName, manifest);
            Add(UpdatePackage.SignatureName, Encoding.ASCII.GetBytes(signature));
            foreach (var (name, data) in files) Add(name, data);
            // Extra entries are added after signing, so they are never listed in the manifest.
            extra?.Invoke(zip);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// A null list drops launches; 1.0.0 is the installed host version that packages must exceed.
    /// </summary>
    HostUpdates Updates(List<string>? launched = null) =>
        new(Path.Combine(directory, "updates"), id => launched?.Add(id), new Version(1, 0, 0), Pem);

    /// <summary>Begin, the package in two chunks, Prepare; then polls until verification ends.</summary>
    static async Task<UpdateState> Upload(HostUpdates updates, byte[] package)
    {
        var state = await updates.Begin(package.Length);
        // For a length of 1001, half is 500, so the chunks are 500 bytes at offset 0 and 501 bytes
        // at offset 500.
        int half = package.Length / 2;
        state = await updates.Chunk(state.Id, 0, package[..half]);
        state = await updates.Chunk(state.Id, half, package[half..]);
        Assert.Equal(package.Length, state.Received);
        await updates.Prepare(state.Id);
        // Prepare returns before verification ends, so Status is polled every 50 ms for up to 30
        // s; a null status keeps polling.
        for (var timer = System.Diagnostics.Stopwatch.StartNew(); timer.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(50))
            if (updates.Status() is { Phase: not "verifying" } now) return now;
        throw new TimeoutException("verification did not end");
    }

    [Fact]
    public async Task HostPackageSignedByTheTestKeyBecomesReadyAndInstallLaunchesTheJob()
    {
        var launched = new List<string>();
        var updates = Updates(launched);
        var state = await Upload(updates, Package(key, "1.1.0"));
        Assert.Equal(("ready", "1.1.0"), (state.Phase, state.Version));
        var payload = Path.Combine(directory, "updates", state.Id, "payload");
        Assert.Equal("1.1.0", UpdatePackage.VerifyDirectory(payload, Pem).Version);

        // Commit hands the job id to the launcher and leaves the job in the installing phase.
        updates.Commit(state.Id);
        Assert.Equal([state.Id], launched);
        Assert.Equal("installing", updates.Status()!.Phase);
        // A restart before the installer took over (no recovery marker, no backup) fails the job.
        Assert.Equal("failed", Updates().Status()!.Phase);
    }

    [Fact]
    public async Task HostUploadRefusesOutOfOrderChunksAndASecondJob()
    {
        // No test key is given, since this test stops before any package is verified.
        var updates = new HostUpdates(Path.Combine(directory, "updates"), _ => { }, new Version(1, 0, 0));
        var begun = await updates.Begin(10);
        // A chunk must start where the received bytes end; offset 5 before offset 0 is refused.
        Assert.Equal(409, (await Assert.ThrowsAsync<AccessException>(() => updates.Chunk(begun.Id, 5, new byte[5]))).Status);
        await updates.Chunk(begun.Id, 0, new byte[5]);
        // Resending offset 0 after 5 bytes arrived is refused as well.
        Assert.Equal(409, (await Assert.ThrowsAsync<AccessException>(() => updates.Chunk(begun.Id, 0, new byte[5]))).Status);
        // Prepare is refused while only 5 of the 10 declared bytes have arrived.
        Assert.Equal(409, (await Assert.ThrowsAsync<AccessException>(() => updates.Prepare(begun.Id))).Status);
        // The unfinished upload blocks a new one until it is cancelled.
        Assert.Equal(409, (await Assert.ThrowsAsync<AccessException>(() => updates.Begin(10))).Status);
        await updates.Cancel(begun.Id);
        Assert.Equal("cancelled", updates.Status()!.Phase);
        Assert.Equal(409, (await Assert.ThrowsAsync<AccessException>(() => updates.Chunk(begun.Id, 5, new byte[5]))).Status);
    }

    [Fact]
    public async Task HostFailsForeignOrTamperedPackagesAndOldVersionsWithTheCodesMessages()
    {
        var updates = Updates();
        var other = new TestKey();
        var foreign = await Upload(updates, Package(other, "1.1.0"));
        // Expected messages go through the same L.T/L.F calls, so the check holds in any UI
        // language.
        Assert.Equal(("failed", L.T("Verificarea a eșuat: ") + L.T("Semnătura pachetului este invalidă.")), (foreign.Phase, foreign.Message));

        var tampered = await Upload(updates, Package(key, "1.1.0", tamper: Encoding.ASCII.GetBytes("changed")));
        Assert.Equal(("failed", L.T("Verificarea a eșuat: ") + L.T("Fișier modificat: ") + "ValnoZa.exe"), (tampered.Phase, tampered.Message));

        // 1.0.0 equals the installed version; a package must be strictly newer.
        var old = await Upload(updates, Package(key, "1.0.0"));
        Assert.Equal(("failed", L.T("Verificarea a eșuat: ") + L.F($"Pachetul 1.0.0 nu este mai nou decât gazda instalată ({new Version(1, 0, 0)}).")), (old.Phase, old.Message));
        // A failed job cannot be installed.
        Assert.Equal(409, Assert.Throws<AccessException>(() => updates.Commit(old.Id)).Status);
    }

    [Fact]
    public void PackageRefusesAnUnlistedEntryAndAnExtractedFolderWithAnExtraFile()
    {
        var zip = Path.Combine(directory, "p.zip");
        // The extra entry is empty, so only its absence from the manifest can make it fail.
        File.WriteAllBytes(zip, Package(key, "1.1.0", extra: z => z.CreateEntry("extra.txt").Open().Dispose()));
        // The check runs even with no destination folder given.
        Assert.Equal(L.T("Fișier nelistat în manifest: ") + "extra.txt", Assert.Throws<InvalidDataException>(() => UpdatePackage.ReadArchive(zip, null, Pem)).Message);

        File.WriteAllBytes(zip, Package(key, "1.1.0"));
        var folder = Path.Combine(directory, "payload");
        UpdatePackage.ReadArchive(zip, folder, Pem);
        Assert.Equal("1.1.0", UpdatePackage.VerifyDirectory(folder, Pem).Version);
        // A file added after extraction is caught; its path is reported relative to the folder,
        // with a forward slash.
        File.WriteAllText(Path.Combine(folder, "lib", "extra.dll"), "x");
        Assert.Equal(L.T("Fișier străin în folderul actualizării: ") + "lib/extra.dll", Assert.Throws<InvalidDataException>(() => UpdatePackage.VerifyDirectory(folder, Pem)).Message);
    }

    /// <summary>A host as BatchHostUpdate sees it: records the upload; Status answers from the script.</summary>
    sealed class FakeTarget(Func<FakeTarget, UpdateState> status, Exception? chunkError = null) : IHostUpdateTarget
    {
        internal readonly List<string> Actions = [];
        internal readonly List<long> Offsets = [];
        internal readonly MemoryStream Received = new();
        internal int Reconnects;
        public string Version => "1.0.0";
        /// <summary>
        /// The script receives the target, so the reported phase can depend on the actions recorded
        /// so far.
        /// </summary>
        public Task<UpdateState> Status(CancellationToken ct) => Task.FromResult(status(this));
        public Task<UpdateState> Begin(long length, CancellationToken ct) => Task.FromResult(new UpdateState("job", "uploading", null!, "", 0, length));
        /// <summary>
        /// The chunk error is thrown before anything is recorded, so a broken upload leaves Offsets
        /// and Received empty.
        /// </summary>
        public Task Chunk(string id, long offset, byte[] bytes, int count, CancellationToken ct) { if (chunkError is not null) throw chunkError; Offsets.Add(offset); Received.Write(bytes, 0, count); return Task.CompletedTask; }
        public Task Action(string id, string action, CancellationToken ct) { Actions.Add(action); return Task.CompletedTask; }
        public Task Reconnect(CancellationToken ct) { Reconnects++; return Task.CompletedTask; }
    }

    [Fact]
    public async Task BatchUpdatesTwoHostsFromOnePackageWhereOneFails()
    {
        // 1,500,000 bytes are sent as 1,048,576 at offset 0 and 451,424 at offset 1,048,576.
        var bytes = RandomNumberGenerator.GetBytes(1_500_000);
        // One stream serves both targets, so each run must read it from its start for the byte
        // checks below to hold.
        using var package = new MemoryStream(bytes);
        var good = new FakeTarget(t => t.Actions.Contains("install") ? new("job", "succeeded", "1.1.0", "") : new("job", "ready", "1.1.0", ""));
        var bad = new FakeTarget(_ => new("job", "failed", null!, "Verificarea a eșuat: x"));
        var seen = new List<string>();

        var results = new List<HostUpdateResult>();
        // The failing host goes first, so the good host proves the stream is reused after a
        // failure.
        foreach (var target in new[] { bad, good })
            results.Add(await BatchHostUpdate.Run(target, package, new Version(1, 1, 0), seen.Add, TestContext.Current.CancellationToken));

        Assert.Equal(new HostUpdateResult("failed", "Verificarea a eșuat: x"), results[0]);
        // A host that fails verification gets prepare but never install.
        Assert.Equal(["prepare"], bad.Actions);
        Assert.Equal(new HostUpdateResult("succeeded", L.F($"actualizată la {new Version(1, 1, 0)}")), results[1]);
        Assert.Equal(["prepare", "install"], good.Actions);
        foreach (var target in new[] { bad, good })
        {
            Assert.Equal([0L, 1_048_576L], target.Offsets);
            Assert.Equal(bytes, target.Received.ToArray());
        }
        // Run reconnects to the good host at least once.
        Assert.True(good.Reconnects > 0);
        Assert.Contains(L.T("verificare pe gazdă…"), seen);

        // A host whose upload breaks gets its job cancelled and the error back.
        var broken = new FakeTarget(_ => throw new InvalidOperationException(), new IOException("connection lost"));
        // Status would throw as well; the chunk error comes back and cancel is the only action
        // sent.
        await Assert.ThrowsAsync<IOException>(() => BatchHostUpdate.Run(broken, package, new Version(1, 1, 0), _ => { }, TestContext.Current.CancellationToken));
        Assert.Equal(["cancel"], broken.Actions);
    }
}
