namespace RemotePC;

// ValnoZa deliberately uses a stable product profile instead of a version folder.
// The legacy folder is moved into place once during upgrade.
internal static class ProductDataPaths
{
	internal static string Viewer => UserFolder("RemotePC-Viewer", "ValnoZa-Viewer");
	internal static string Host => UserFolder("RemotePC", "ValnoZa-Host");

	private static string UserFolder(string oldName, string newName) => Migrate(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), oldName, newName);
	// The old folder is renamed only when no new profile exists yet; if both
	// exist, migration stops and both profiles are left untouched.
	internal static string Migrate(string root, string oldName, string newName)
	{
		string oldPath = Path.Combine(root, oldName), newPath = Path.Combine(root, newName);
		// A per-user named mutex serialises migration across processes of the same session.
		using var gate = new Mutex(false, @"Local\ValnoZa-DataMigration-" + Environment.UserName);
		bool owned = false;
		try
		{
			try { owned = gate.WaitOne(TimeSpan.FromSeconds(15)); }
			catch (AbandonedMutexException) { owned = true; }
			if (!owned) throw new IOException("ValnoZa data migration is already running.");
			if (Directory.Exists(oldPath))
			{
				// Runs before the move so the old folder is checked first.
				UpdatePackage.NoLinks(oldPath);
				if (Directory.Exists(newPath)) throw new IOException("Both old and new ValnoZa profiles exist. Migration stopped to preserve both profiles.");
				Directory.Move(oldPath, newPath);
			}
			// The new path is returned even when no old folder existed and the new one has not
			// been created.
			return newPath;
		}
		finally { if (owned) gate.ReleaseMutex(); }
	}
}
