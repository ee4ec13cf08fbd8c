/*
 * Builds, checks and merges snapshots of saved computers and their group layout, and writes such
 * snapshots to disk so that an interrupted write can be rolled back. ViewerTransfer.Validate is
 * the common gate: ExportList and Plan run it on their input, and Plan, EnrollPending and
 * ViewerDataTransaction.Apply run it on what they produce or store. Plan merges an exported list
 * into the current archive. It adds each entry either as a copy of an already enrolled computer
 * with the same identity or as a new entry that EnrollPending can complete later. Apply saves the
 * old file contents in a journal before overwriting them, and Recover, which Apply also runs
 * first, puts those contents back.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RemotePC;

/// <summary>
/// Ready counts copies of enrolled computers, NeedsEnrollment counts new entries without
/// credentials, Skipped counts addresses already saved for the same host, and Conflicts counts
/// addresses already saved under a different identity.
/// </summary>
internal sealed record ListImportPlan(ViewerArchive Result, int Ready, int NeedsEnrollment, int Skipped, int Conflicts);

internal static class ViewerTransfer
{
    /// <summary>
    /// Caps the computers in an archive, the entries in Order and Membership, and the total entries
    /// in an imported list.
    /// </summary>
    internal const int MaximumComputers = 500;

    internal static ViewerArchive Snapshot(ClientProfiles profiles, ClientOrganization layout) =>
        new(1, DateTimeOffset.UtcNow, Environment.MachineName, [.. profiles.Computers], layout.Snapshot(profiles.Computers));

    /// <summary>
    /// Checks run in order with short-circuiting, so later tests can rely on earlier ones, such as
    /// null collections being rejected before Any is called on them; id uniqueness uses the default
    /// ordinal string comparison.
    /// </summary>
    internal static void Validate(ViewerArchive value)
    {
        if (value.Version != 1 || value.Computers is null || value.Computers.Count > MaximumComputers || value.Organization is null ||
            value.Computers.Any(p => p is null || string.IsNullOrEmpty(p.Id) || p.Id.Length > 80) ||
            value.Computers.Select(p => p.Id).Distinct().Count() != value.Computers.Count)
            throw new InvalidDataException(L.T("Lista de PC-uri din backup este invalidă."));
        // The results of these calls are discarded, so only an exception they raise has any effect
        // here.
        foreach (SavedPc pc in value.Computers)
        {
            ClientProfiles.ValidName(pc.Name);
            NativeConnection.Address(pc.Address);
            NativeConnection.NormalizePin(pc.Fingerprint);
            if (pc.PublicKeyPin is not null) NativeConnection.NormalizePin(pc.PublicKeyPin);
            // An empty credential passes, which Plan relies on for new entries; enum values read
            // from JSON, such as 99, fail unless they are defined members.
            if (pc.Credential is not { Length: <= 1024 } || pc.Credential.Any(char.IsControl) ||
                !Enum.IsDefined(pc.Quality) || !Enum.IsDefined(pc.AudioSource))
                throw new InvalidDataException(L.T("Autorizație sau preferințe invalide în backup."));
        }
        PcOrganization org = value.Organization;
        // Names are compared after ToUpperInvariant, so "Work" and "WORK" count as duplicates;
        // ValidGroupName runs first, so Name is not null by then.
        if (org.Groups is null || org.Groups.Count > 100 || org.Order is null || org.Order.Count > MaximumComputers ||
            org.Membership is null || org.Membership.Count > MaximumComputers ||
            org.Groups.Any(g => g is null || string.IsNullOrEmpty(g.Id) || g.Id.Length > 80 || !ValidGroupName(g.Name)) ||
            org.Groups.Select(g => g.Id).Distinct().Count() != org.Groups.Count ||
            org.Groups.Select(g => g.Name.ToUpperInvariant()).Distinct().Count() != org.Groups.Count ||
            org.Order.Distinct().Count() != org.Order.Count)
            throw new InvalidDataException(L.T("Organizarea din backup este invalidă."));
        HashSet<string> ids = value.Computers.Select(p => p.Id).ToHashSet();
        // Order may leave computers out, and a computer with no Membership key is ungrouped, but
        // every id used must exist and every membership must point at a real group id.
        if (org.Order.Any(id => !ids.Contains(id)) ||
            org.Membership.Any(p => !ids.Contains(p.Key) || !org.Groups.Any(g => g.Id == p.Value)))
            throw new InvalidDataException(L.T("Organizarea conține referințe inexistente."));
    }

    /// <summary>
    /// Names must be 1 to 50 characters, with no outer whitespace and no control characters, and
    /// must not equal, ignoring case, the text returned by L.T used for the ungrouped label.
    /// </summary>
    private static bool ValidGroupName(string? name) =>
        name is not null && name is { Length: >= 1 and <= 50 } && name == name.Trim() && !name.Any(char.IsControl) &&
        !name.Equals(L.T("Fără grup"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Public key pins are compared only when both sides have one; if either side lacks a pin, the
    /// normalized fingerprints decide.
    /// </summary>
    internal static bool SameHost(SavedPc pc, PcListEntry entry) => pc.PublicKeyPin is not null && entry.PublicKeyPin is not null
        ? NativeConnection.NormalizePin(pc.PublicKeyPin) == NativeConnection.NormalizePin(entry.PublicKeyPin)
        : NativeConnection.NormalizePin(pc.Fingerprint) == NativeConnection.NormalizePin(entry.Fingerprint);

    /// <summary>
    /// An empty-id pseudo-group comes first and collects computers whose membership is missing or
    /// "". Passing "" exports only those computers, and an unknown id exports no groups.
    /// Credentials never leave through the entries.
    /// </summary>
    internal static PcListDocument ExportList(ViewerArchive snapshot, string? groupId)
    {
        Validate(snapshot);
        // ToDictionary cannot meet a duplicate key, because Validate rejects repeated Order ids;
        // computers missing from Order get int.MaxValue and keep their list order under the stable
        // OrderBy.
        Dictionary<string, int> ranks = snapshot.Organization.Order.Select((id, rank) => (id, rank)).ToDictionary(p => p.id, p => p.rank);
        IEnumerable<PcGroup> groups = new[] { new PcGroup("", "", false) }.Concat(snapshot.Organization.Groups);
        if (groupId is not null) groups = groups.Where(g => g.Id == groupId);
        return new PcListDocument("RemotePC-PC-list", 1, [.. groups.Select(g => new PcListGroup(g.Name,
            [.. snapshot.Computers.Where(pc => snapshot.Organization.Membership.GetValueOrDefault(pc.Id, "") == g.Id)
                .OrderBy(pc => ranks.GetValueOrDefault(pc.Id, int.MaxValue))
                .Select(pc => new PcListEntry(pc.Name, pc.Address, pc.Fingerprint, pc.PublicKeyPin))]))]);
    }

    internal static ListImportPlan Plan(ViewerArchive current, PcListDocument document)
    {
        Validate(current);
        // Up to 101 groups are accepted, one unnamed group plus the 100 named groups Validate
        // allows; an empty name marks ungrouped entries.
        if (document.Format != "RemotePC-PC-list" || document.Version != 1 || document.Groups is null || document.Groups.Count > 101 ||
            document.Groups.Any(g => g is null || (g.Name != "" && !ValidGroupName(g.Name)) || g.Computers is null) ||
            document.Groups.Sum(g => g.Computers.Count) > MaximumComputers)
            throw new InvalidDataException(L.T("Fișierul nu este o listă ValnoZa validă."));
        List<SavedPc> computers = [.. current.Computers];
        List<PcGroup> groups = [.. current.Organization.Groups];
        // Appending every existing id gives each current computer a rank before new ids are added
        // after them.
        List<string> order = [.. current.Organization.Order.Concat(computers.Select(p => p.Id)).Distinct()];
        Dictionary<string, string> membership = new(current.Organization.Membership);
        int ready = 0, pending = 0, skipped = 0, conflicts = 0;
        foreach (PcListGroup group in document.Groups)
        {
            // The target group is looked up once per document group and reused for its later
            // entries.
            string? targetGroupId = null;
            foreach (PcListEntry entry in group.Computers)
            {
                if (entry is null) throw new InvalidDataException(L.T("Intrare goală în listă."));
                string name = ClientProfiles.ValidName(entry.Name);
                string address = NativeConnection.Address(entry.Address).AbsoluteUri;
                string fingerprint = NativeConnection.NormalizePin(entry.Fingerprint);
                string? publicKeyPin = entry.PublicKeyPin is null ? null : NativeConnection.NormalizePin(entry.PublicKeyPin);
                // Addresses on both sides are compared in normalized AbsoluteUri form.
                SavedPc? existing = computers.FirstOrDefault(p => NativeConnection.Address(p.Address).AbsoluteUri == address);
                if (existing is not null)
                {
                    // An entry whose address is already saved is never added, so the existing
                    // entry and its settings stay untouched.
                    if (SameHost(existing, entry)) skipped++; else conflicts++;
                    continue;
                }
                // With no address match, an enrolled computer with the same identity is cloned
                // under a new id, name and address, keeping its credential (ready); otherwise a
                // new entry with an empty credential is counted as needing enrollment.
                SavedPc? enrolled = computers.FirstOrDefault(p => p.IsEnrolled && SameHost(p, entry));
                SavedPc added = enrolled is not null
                    ? enrolled with { Id = Guid.NewGuid().ToString("N"), Name = name, Address = address }
                    : new SavedPc(Guid.NewGuid().ToString("N"), name, address, fingerprint, "") { PublicKeyPin = publicKeyPin };
                computers.Add(added);
                order.Add(added.Id);
                if (enrolled is null) pending++; else ready++;
                if (group.Name.Length > 0)
                {
                    // The match ignores case, so two document groups named "Lab" and "LAB" both
                    // land in the one group created for the first.
                    targetGroupId ??= groups.FirstOrDefault(g => g.Name.Equals(group.Name, StringComparison.OrdinalIgnoreCase))?.Id;
                    if (targetGroupId is null)
                    {
                        PcGroup created = new(Guid.NewGuid().ToString("N"), group.Name, false);
                        groups.Add(created);
                        targetGroupId = created.Id;
                    }
                    membership[added.Id] = targetGroupId;
                }
            }
        }
        ViewerArchive result = current with { Computers = computers, Organization = new PcOrganization { Groups = groups, Order = order, Membership = membership } };
        // This final check catches totals that exceed the limits, for example 480 current
        // computers plus 30 new ones gives 510, which is more than 500.
        Validate(result);
        return new ListImportPlan(result, ready, pending, skipped, conflicts);
    }

    internal static ViewerArchive EnrollPending(ViewerArchive current, string id, SavedPc enrolled)
    {
        // Single throws unless exactly one unenrolled computer has this id.
        SavedPc pending = current.Computers.Single(p => p.Id == id && !p.IsEnrolled);
        PcListEntry entry = new(pending.Name, pending.Address, pending.Fingerprint, pending.PublicKeyPin);
        if (!enrolled.IsEnrolled || !SameHost(enrolled, entry))
            throw new InvalidOperationException(L.T("Gazda înrolată nu corespunde identității din lista importată. Verifică adresa și sursa listei."));
        // Every unenrolled computer matching the enrolled identity gets its credential,
        // fingerprint and pin, so duplicates imported at different addresses are completed
        // together; ids, names and addresses stay.
        ViewerArchive result = current with { Computers =
            [.. current.Computers.Select(pc => pc.IsEnrolled || !SameHost(enrolled, new PcListEntry(pc.Name, pc.Address, pc.Fingerprint, pc.PublicKeyPin))
                ? pc
                : pc with { Credential = enrolled.Credential, Fingerprint = enrolled.Fingerprint, PublicKeyPin = enrolled.PublicKeyPin })] };
        Validate(result);
        return result;
    }
}

internal static class ViewerDataTransaction
{
    const string JournalFile = "viewer-restore.dpapi";

    internal static void Recover(string directory)
    {
        string journalPath = Path.Combine(directory, JournalFile);
        if (!File.Exists(journalPath)) return;
        // The 24 MiB cap leaves room for two 8 MiB files after base64 encoding in JSON, about 21.3
        // MiB, plus wrapping.
        byte[] cipher = SafeFiles.Read(journalPath, 24 << 20), plain = Dpapi.Transform(cipher, false);
        try
        {
            Journal journal = JsonSerializer.Deserialize<Journal>(plain) ?? throw new InvalidDataException(L.T("Restaurarea întreruptă nu poate fi recuperată."));
            RestoreFile(Path.Combine(directory, "computers.dpapi"), journal.Computers);
            RestoreFile(Path.Combine(directory, "organization.dpapi"), journal.Organization);
            // The journal is deleted only after both files are restored, so a failure midway
            // leaves it for the next attempt.
            File.Delete(journalPath);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    static void RestoreFile(string path, byte[]? value)
    {
        // A null entry means the file did not exist before the restore began, so deleting it
        // returns that state.
        if (value is null) File.Delete(path); else SafeFiles.Write(path, value);
    }

    internal static void Apply(string directory, ViewerArchive archive)
    {
        ViewerTransfer.Validate(archive);
        Directory.CreateDirectory(directory);
        // Replaying a leftover journal first keeps half-written files from an earlier crash from
        // being captured as the new baseline.
        Recover(directory);
        string computersPath = Path.Combine(directory, "computers.dpapi"), organizationPath = Path.Combine(directory, "organization.dpapi");
        // Serializing before the journal is written means a serialization failure leaves the disk
        // untouched.
        byte[] computers = Wrap(archive.Computers), organization = Wrap(archive.Organization);
        Journal journal = new(File.Exists(computersPath) ? SafeFiles.Read(computersPath, 8 << 20) : null,
            File.Exists(organizationPath) ? SafeFiles.Read(organizationPath, 8 << 20) : null);
        SafeFiles.Write(Path.Combine(directory, JournalFile), Wrap(journal));
        try
        {
            SafeFiles.Write(computersPath, computers);
            SafeFiles.Write(organizationPath, organization);
            // A crash before this delete makes the next Recover roll back both files, even though
            // both writes finished.
            File.Delete(Path.Combine(directory, JournalFile));
        }
        catch { Recover(directory); throw; }
    }

    internal static byte[] Wrap<T>(T value)
    {
        // The plaintext JSON is zeroed after Dpapi.Transform returns, and only the transformed
        // bytes are returned.
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(value);
        try { return Dpapi.Transform(plain, true); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Holds the raw prior contents of each file, or null where the file was absent.
    /// </summary>
    private sealed record Journal(byte[]? Computers, byte[]? Organization);
}
