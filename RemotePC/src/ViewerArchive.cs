/*
 * Plain data records: an archive with a version, creation time, computer name, saved PCs and their
 * organization, plus a grouped PC-list document of named address entries.
 */
namespace RemotePC;

internal sealed record ViewerArchive(
    int Version,
    DateTimeOffset CreatedUtc,
    string ComputerName,
    List<SavedPc> Computers,
    PcOrganization Organization);

internal sealed record PcListEntry(string Name, string Address, string Fingerprint, string PublicKeyPin);

internal sealed record PcListGroup(string Name, List<PcListEntry> Computers);

internal sealed record PcListDocument(string Format, int Version, List<PcListGroup> Groups);
