namespace RemotePC;

using System.IO;
using System.Text.Json;

/// <summary>
/// The viewer's saved PCs, kept as DPAPI-protected JSON in computers.dpapi, the same format
/// ViewerDataTransaction writes. Every change is validated as a whole list and written before the
/// in-memory list changes, so a failed save leaves both as they were.
/// </summary>
internal sealed class ClientProfiles
{
    private readonly string directory;
    private readonly string path;
    private List<SavedPc> computers;

    internal IReadOnlyList<SavedPc> Computers => computers;

    /// <summary>A missing folder or file is an empty list; nothing is created until a change.</summary>
    internal ClientProfiles(string directory)
    {
        this.directory = directory;
        path = Path.Combine(directory, "computers.dpapi");
        if (!File.Exists(path)) { computers = []; return; }
        byte[] plain = Dpapi.Transform(SafeFiles.Read(path, 8 << 20), false);
        // The plain JSON holds credentials, so it is wiped once parsed.
        try
        {
            computers = JsonSerializer.Deserialize<List<SavedPc>>(plain)
                ?? throw new InvalidDataException(L.T("Lista de PC-uri nu poate fi citită."));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>Trims the name; 1–60 characters on one line, as enrollment and the host require.</summary>
    internal static string ValidName(string name)
    {
        name = name?.Trim() ?? "";
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl))
            throw new ArgumentException(L.T("Numele trebuie să aibă 1–60 de caractere."));
        return name;
    }

    private void Save(List<SavedPc> next)
    {
        ViewerTransfer.Validate(new ViewerArchive(1, DateTimeOffset.UtcNow, Environment.MachineName, next, new PcOrganization()));
        Directory.CreateDirectory(directory);
        SafeFiles.Write(path, ViewerDataTransaction.Wrap(next));
        computers = next;
    }

    private int IndexOf(string id)
    {
        int index = computers.FindIndex(p => p.Id == id);
        return index >= 0 ? index : throw new ArgumentException(L.T("PC-ul nu mai este în listă."));
    }

    internal void Add(SavedPc pc) => Save([.. computers, pc with { Name = ValidName(pc.Name) }]);

    internal void Rename(string id, string name)
    {
        var next = computers.ToList();
        int index = IndexOf(id);
        next[index] = next[index] with { Name = ValidName(name) };
        Save(next);
    }

    internal void Remove(string id)
    {
        IndexOf(id);
        Save([.. computers.Where(p => p.Id != id)]);
    }

    /// <summary>Replaces the saved PC that has the same Id.</summary>
    internal void Update(SavedPc pc)
    {
        var next = computers.ToList();
        next[IndexOf(pc.Id)] = pc with { Name = ValidName(pc.Name) };
        Save(next);
    }
}
