/*
 * Read loads a whole file after checking that it holds 1 to maximum bytes. Write stages the bytes
 * in a uniquely named temporary sibling with write-through and a flush to disk, then moves it over
 * the target.
 */
namespace RemotePC;

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

internal static class SafeFiles
{
	internal static byte[] Read(string path, int maximum = PortableBackup.MaximumBytes)
	{
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
		if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException(L.T("Fișier gol sau prea mare."));
		// The cast cannot overflow because the length has already been checked against an int
		// maximum.
		byte[] bytes = new byte[(int)stream.Length];
		stream.ReadExactly(bytes);
		return bytes;
	}
	// Flush and commit means the visible file is the crash-safe replacement.
	internal static void Write(string path, byte[] bytes)
	{
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
			{ stream.Write(bytes); stream.Flush(true); }
			// If the move fails, finally deletes the leftover temporary file.
			File.Move(temp, path, true);
		}
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}
}
