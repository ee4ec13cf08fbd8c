/*
 * Replaces an installation directory by staging and renaming sibling directories, and undoes
 * configuration changes together with those renames. Install copies the payload into a uniquely
 * named candidate directory, moves any existing install to a backup name, renames the candidate
 * into place and then calls configuration.Apply. If a step fails, Install calls
 * configuration.Rollback and reverses the renames. Uninstall moves the install aside, removes its
 * configuration and deletes the directory only after that removal succeeds.
 */
namespace ValnoZa.Viewer.Setup;
internal sealed class FileTransaction(Action<string> createDirectory)
{
    /// <summary>
    /// Returns the backup path, which the caller keeps or deletes, or an empty string when nothing
    /// existed at previous. A null previous means an in-place upgrade: dir becomes
    /// dir.setup-backup-&lt;token&gt;, and the candidate then takes the name dir.
    /// </summary>
    internal string Install(VerifiedPayload payload, string destination, string? previous, string language, IConfiguration configuration)
    {
        destination = Path.GetFullPath(destination);
        previous = previous == null ? destination : Path.GetFullPath(previous);
        // Keeping all staging names beside destination keeps every move within one parent
        // directory, compared case-insensitively.
        if (!string.Equals(Path.GetDirectoryName(destination), Path.GetDirectoryName(previous), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Migration requires sibling directories.");
        // A move to a new name needs the target to be absent; an in-place upgrade may find
        // destination present because it is moved to the backup first.
        if (!previous.Equals(destination, StringComparison.OrdinalIgnoreCase) && Directory.Exists(destination))
            throw new IOException("Migration target exists.");
        SafeFiles.NoLinks(destination); SafeFiles.NoLinks(previous);
        // A new GUID token makes the candidate and backup names unique for each run.
        string token = Guid.NewGuid().ToString("N"), candidate = destination + ".setup-candidate-" + token, backup = destination + ".setup-backup-" + token;
        bool moved = false, published = false;
        // The copy finishes before the try, so nothing is renamed until the payload is fully
        // staged.
        createDirectory(candidate); payload.CopyTo(candidate);
        try
        {
            if (Directory.Exists(previous)) { Directory.Move(previous, backup); moved = true; }
            Directory.Move(candidate, destination); published = true;
            configuration.Apply(destination, previous, language);
            return moved ? backup : "";
        }
        catch (Exception error)
        {
            // Rolls back configuration first and then the renames: the published directory moves
            // to candidate.failed and the backup returns to previous. Errors from both steps are
            // collected; if either step fails, the original and rollback errors are thrown
            // together, otherwise the original exception is rethrown.
            Exception? rollbackError = null;
            try { configuration.Rollback(); }
            catch (Exception nested) { rollbackError = nested; }
            try { if (published) Directory.Move(destination, candidate + ".failed"); if (moved) Directory.Move(backup, previous); }
            catch (Exception nested) { rollbackError = new AggregateException(rollbackError == null ? [nested] : [rollbackError, nested]); }
            if (rollbackError != null) throw new AggregateException("Install and rollback failed; backups preserved.", error, rollbackError);
            throw;
        }
    }
    /// <summary>
    /// Moving the directory aside first lets a failed configuration removal restore the files by
    /// renaming them back.
    /// </summary>
    internal void Uninstall(string destination, IConfiguration configuration)
    {
        destination = Path.GetFullPath(destination); SafeFiles.NoLinks(destination);
        string removed = destination + ".setup-removed-" + Guid.NewGuid().ToString("N");
        bool hadPayload = Directory.Exists(destination);
        if (hadPayload) Directory.Move(destination, removed);
        try { configuration.Remove(destination); }
        catch
        {
            // The directory is renamed back even if Rollback throws.
            try { configuration.Rollback(); } finally { if (hadPayload) Directory.Move(removed, destination); }
            throw;
        }
        if (hadPayload)
        {
            // Checks that the target is a sibling carrying the removal prefix before the recursive
            // delete.
            if (Path.GetDirectoryName(removed) != Path.GetDirectoryName(destination) || !removed.StartsWith(destination + ".setup-removed-", StringComparison.Ordinal)) throw new IOException("Invalid removal path.");
            SafeFiles.NoLinks(removed);
            Directory.Delete(removed, true);
        }
    }
}
