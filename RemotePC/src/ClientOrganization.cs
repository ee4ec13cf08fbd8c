/*
 * Keeps the user's PC groups, the PC order and each PC's group membership in a DPAPI-protected
 * file in the given directory, which the constructor loads and validates once. Every change builds
 * a new PcOrganization with a `with` expression, writes it through Save, and only then replaces
 * the in-memory state. Ordered, GroupOf and Snapshot read that state against the caller's current
 * PC list, so entries for PCs or groups that no longer exist are ignored rather than used.
 */
namespace RemotePC;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Groups and order of the saved PCs, kept in a DPAPI-protected file.</summary>
internal sealed class ClientOrganization
{
    private readonly string path;
    private PcOrganization state;

    internal IReadOnlyList<PcGroup> Groups => state.Groups;

    /// <summary>The ordered list, keeping only memberships of existing PCs and groups.</summary>
    internal PcOrganization Snapshot(IReadOnlyList<SavedPc> computers)
    {
        // Memberships are kept only if both the PC id is in this list and the group id is still in
        // Groups.
        var ids = computers.Select(p => p.Id).ToHashSet();
        return new PcOrganization
        {
            Groups = state.Groups.ToList(),
            Order = Ordered(computers).Select(p => p.Id).ToList(),
            Membership = state.Membership.Where(p => ids.Contains(p.Key)
                && state.Groups.Any(g => g.Id == p.Value)).ToDictionary(p => p.Key, p => p.Value),
        };
    }

    internal ClientOrganization(string directory)
    {
        path = Path.Combine(directory, "organization.dpapi");
        // Decrypts with Transform(..., false), the inverse of the Transform(..., true) in Save; a
        // file whose JSON is null is an error, while a missing file starts empty.
        state = File.Exists(path)
            ? JsonSerializer.Deserialize<PcOrganization>(Dpapi.Transform(File.ReadAllBytes(path),
                false)) ?? throw new InvalidDataException(L.T("Organizarea listei nu poate fi citită."))
            : new();
        // Only group entries are checked here: each needs a non-empty id and non-blank name, and
        // ids must be unique; stale Order and Membership entries are filtered later when read.
        if (state.Groups == null || state.Order == null || state.Membership == null
            || state.Groups.Any(g => g == null || string.IsNullOrEmpty(g.Id) || string.IsNullOrWhiteSpace(g.Name))
            || state.Groups.Select(g => g.Id).Distinct().Count() != state.Groups.Count)
            throw new InvalidDataException(L.T("Organizarea listei este invalidă."));
    }

    private void Save(PcOrganization next)
    {
        var encrypted = Dpapi.Transform(JsonSerializer.SerializeToUtf8Bytes(next), true);
        // Writing to a temp file and moving it over the old one means a failed write leaves the
        // previous file intact, and state changes only after the move succeeds.
        File.WriteAllBytes(path + ".tmp", encrypted);
        File.Move(path + ".tmp", path, true);
        state = next;
    }

    /// <summary>
    /// Returns "" both for an ungrouped PC and for a membership whose group was deleted; MovePc
    /// compares against "" as the ungrouped group.
    /// </summary>
    internal string GroupOf(string pcId) => state.Membership.TryGetValue(pcId, out var id)
        && state.Groups.Any(g => g.Id == id) ? id : "";

    /// <summary>Never trust a manually edited order file to add or hide a saved connection.</summary>
    internal IReadOnlyList<SavedPc> Ordered(IReadOnlyList<SavedPc> computers)
    {
        // DistinctBy keeps the first position of a repeated id. Example: Order [b, a, b] with
        // computers [a, c, b] gives ranks b=0, a=1, and c gets int.MaxValue, so the result is [b,
        // a, c]; OrderBy is stable, so unranked PCs keep their input order at the end.
        var ranks = state.Order.Select((id, index) => (id, index)).DistinctBy(p => p.id)
            .ToDictionary(p => p.id, p => p.index);
        return computers.OrderBy(pc => ranks.GetValueOrDefault(pc.Id, int.MaxValue)).ToArray();
    }

    /// <summary>
    /// The query is trimmed, so an empty or blank query matches every PC.
    /// </summary>
    internal static bool Matches(SavedPc pc, string query) =>
        pc.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
        || pc.Address.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);

    private string ValidName(string name, string? exceptId = null)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 50 || name.Any(char.IsControl))
            throw new ArgumentException(L.T("Numele grupului trebuie să aibă între 1 și 50 de caractere, pe un singur rând."));
        // exceptId lets a group be renamed to its own name, for example with a change of case
        // only.
        if (name.Equals(L.T("Fără grup"), StringComparison.OrdinalIgnoreCase)
            || state.Groups.Any(g => g.Id != exceptId && g.Name.Equals(
                name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(L.T("Există deja un grup cu acest nume."));
        return name;
    }

    internal PcGroup AddGroup(string name)
    {
        // New groups get a 32-character hex id and start expanded.
        var group = new PcGroup(Guid.NewGuid().ToString("N"), ValidName(name), false);
        Save(state with { Groups = [.. state.Groups, group] });
        return group;
    }

    internal void RenameGroup(string id, string name)
    {
        RequireGroup(id);
        name = ValidName(name, id);
        Save(state with { Groups = [.. state.Groups.Select(g =>
            g.Id == id ? g with { Name = name } : g)] });
    }

    internal void DeleteGroup(string id)
    {
        RequireGroup(id);
        Save(state with
        {
            Groups = [.. state.Groups.Where(g => g.Id != id)],
            Membership = state.Membership.Where(p => p.Value != id).ToDictionary(),
        });
    }

    internal void SetCollapsed(string id, bool collapsed)
    {
        // An unknown id or an unchanged value returns without writing the file.
        if (id.Length == 0 || state.Groups.FirstOrDefault(g =>
            g.Id == id) is not { } current || current.Collapsed == collapsed)
            return;
        Save(state with { Groups = [.. state.Groups.Select(g =>
            g.Id == id ? g with { Collapsed = collapsed } : g)] });
    }

    private void RequireGroup(string id)
    {
        if (id.Length == 0 || !state.Groups.Any(g => g.Id == id))
            throw new ArgumentException(L.T("Grupul nu mai există."));
    }

    internal void MoveGroup(string id, string? beforeId)
    {
        RequireGroup(id);
        if (id == beforeId) return;
        if (beforeId != null) RequireGroup(beforeId);
        var groups = state.Groups.Where(g => g.Id != id).ToList();
        // The index is found after removing the moved group. Example: [A, B, C], move C before A
        // gives [A, B] then inserts at 0: [C, A, B]; a null beforeId appends.
        var at = beforeId == null ? groups.Count : groups.FindIndex(g => g.Id == beforeId);
        groups.Insert(at, state.Groups.Single(g => g.Id == id));
        Save(state with { Groups = groups });
    }

    internal void MovePc(string id, string groupId, string? beforeId,
        IReadOnlyList<SavedPc> computers)
    {
        if (!computers.Any(p => p.Id == id))
            throw new ArgumentException(L.T("PC-ul nu mai este în listă."));
        if (groupId.Length > 0) RequireGroup(groupId);
        if (beforeId == id) return;
        // beforeId must be a listed PC already in the target group, "" meaning ungrouped.
        if (beforeId != null && (!computers.Any(p => p.Id == beforeId)
            || GroupOf(beforeId) != groupId))
            throw new ArgumentException(L.T("Poziția aleasă nu mai există în grup."));
        // The order is rebuilt from Ordered, so stale ids drop out and unranked PCs get explicit
        // positions. Example: [a, b, c], moving c before a gives [a, b] then [c, a, b].
        var ids = Ordered(computers).Select(p => p.Id).Where(p => p != id).ToList();
        ids.Insert(beforeId == null ? ids.Count : ids.IndexOf(beforeId), id);
        var membership = new Dictionary<string, string>(state.Membership);
        if (groupId.Length == 0) membership.Remove(id); else membership[id] = groupId;
        Save(state with { Order = ids, Membership = membership });
    }
}
