/*
 * Seal serializes a value to UTF-8 JSON, derives a 32-byte key with PBKDF2-SHA256 from the
 * password and a random salt, and encrypts with AES-GCM. The whole header is bound as associated
 * data. Open checks magic, version, kind, iteration count and length before deriving the key and
 * decrypting. Derived keys and plaintext JSON buffers are zeroed in finally blocks.
 */
namespace RemotePC;

using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

// Versioned and authenticated outside the protected profile.
internal static class PortableBackup
{
	internal const int MaximumBytes = 8 * 1024 * 1024;
	/// <summary>
	/// The 62-byte header holds the magic at 0–7, the version at 8, the kind at 9, the iteration
	/// count at 10–13, the salt at 14–45, the nonce at 46–57 and the JSON length at 58–61.
	/// </summary>
	private const int HeaderSize = 8 + 1 + 1 + 4 + 32 + 12 + 4;
	private const int TagSize = 16;
	private const int Iterations = 600_000;
	/// <summary>
	/// With this limit, JSON of the largest allowed size produces exactly MaximumBytes of output,
	/// which Open still accepts.
	/// </summary>
	private const int MaximumJsonBytes = MaximumBytes - HeaderSize - TagSize;

	internal static void ValidatePassword(string password)
	{
		// The length counts UTF-16 characters, and a password made only of whitespace is rejected
		// at any length.
		if (password.Length is < 12 or > 256 || string.IsNullOrWhiteSpace(password)) throw new ArgumentException(L.T("Alege o parolă de 12–256 de caractere. Poți folosi o propoziție ușor de reținut."));
	}
	internal static byte[] Seal<T>(T value, string password, BackupKind kind)
	{
		ValidatePassword(password);
		byte[] json = JsonSerializer.SerializeToUtf8Bytes(value);
		try
		{
			if (json.Length > MaximumJsonBytes) throw new InvalidDataException(L.T("Backupul este prea mare."));
			// A 100-byte JSON gives 62 + 100 + 16 = 178 bytes of output.
			byte[] output = new byte[HeaderSize + json.Length + TagSize];
			var header = output.AsSpan(0, HeaderSize);
			"RPCBACK1"u8.CopyTo(header);
			header[8] = 1; header[9] = (byte)kind;
			BinaryPrimitives.WriteInt32LittleEndian(header[10..], Iterations);
			RandomNumberGenerator.Fill(header[14..46]);
			RandomNumberGenerator.Fill(header[46..58]);
			BinaryPrimitives.WriteInt32LittleEndian(header[58..], json.Length);
			byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, header[14..46], Iterations, HashAlgorithmName.SHA256, 32);
			try
			{
				using var aes = new AesGcm(key, TagSize);
				// Every header byte is authenticated, so changing the kind, salt or length byte
				// makes decryption fail.
				aes.Encrypt(header[46..58], json, output.AsSpan(HeaderSize, json.Length), output.AsSpan(HeaderSize + json.Length, TagSize), header);
			}
			finally { CryptographicOperations.ZeroMemory(key); }
			return output;
		}
		finally { CryptographicOperations.ZeroMemory(json); }
	}
	internal static T Open<T>(byte[] data, string password, BackupKind kind)
	{
		ValidatePassword(password);
		if (data.Length < HeaderSize + TagSize || data.Length > MaximumBytes || !data.AsSpan(0, 8).SequenceEqual("RPCBACK1"u8) || data[8] != 1) throw new InvalidDataException(L.T("Fișierul nu este un backup ValnoZa compatibil."));
		if (data[9] != (byte)kind) throw new InvalidDataException(kind == BackupKind.Viewer ? L.T("Acest fișier nu este un backup de Viewer.") : L.T("Acest fișier nu este un backup de gazdă."));
		var header = data.AsSpan(0, HeaderSize);
		int cipherLength = BinaryPrimitives.ReadInt32LittleEndian(header[58..]);
		// The iteration count must equal the constant rather than be taken from the file, and the
		// length must fill the file exactly: a 178-byte file must declare 100.
		if (BinaryPrimitives.ReadInt32LittleEndian(header[10..]) != Iterations || cipherLength < 1 || cipherLength != data.Length - HeaderSize - TagSize) throw new InvalidDataException(L.T("Backupul este deteriorat sau are un format necunoscut."));
		byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, header[14..46], Iterations, HashAlgorithmName.SHA256, 32);
		byte[] json = new byte[cipherLength];
		try
		{
			using var aes = new AesGcm(key, TagSize);
			// A wrong password and altered data both show up as the same authentication failure.
			try { aes.Decrypt(header[46..58], data.AsSpan(HeaderSize, cipherLength), data.AsSpan(HeaderSize + cipherLength, TagSize), json, header); }
			catch (CryptographicException) { throw new InvalidDataException(L.T("Parola este greșită sau backupul a fost modificat/deteriorat. Datele existente nu au fost înlocuite.")); }
			// MaxDepth limits JSON nesting to 16. A JSON null is reported as an empty backup.
			return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { MaxDepth = 16 }) ?? throw new InvalidDataException(L.T("Backupul este gol."));
		}
		finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(json); }
	}
}
