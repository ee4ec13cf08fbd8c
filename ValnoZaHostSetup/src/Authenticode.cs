/*
 * Checks that a file carries a valid Windows Authenticode signature and that its signer passes a
 * publisher rule chosen by the caller. Verify and VerifyEngine both run VerifyCore and differ only
 * in that rule: Verify requires the certificate's hash to be in an approved set, and VerifyEngine
 * requires the fixed subject and EKU profile in EnginePublisher.Require. VerifyCore has
 * WinVerifyTrust validate the file, then reads the verified signer and its leaf certificate from
 * the provider state. It applies the rule, demands the Code Signing EKU and calls VerifyTimestamp,
 * which insists on one RFC 3161 timestamp whose SHA-256 imprint covers the primary signature.
 * Every rejection throws.
 */
using System.Formats.Asn1;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace ValnoZa.Viewer.Setup;
internal sealed class Authenticode : IAuthenticode
{
    /// <summary>
    /// The WTHelper functions read provider data that WinVerifyTrust keeps in StateData, so they
    /// are used only between the verifying call and the closing call in VerifyCore's finally block.
    /// </summary>
    [DllImport("wintrust.dll")] private static extern nint WTHelperProvDataFromStateData(nint state);
    [DllImport("wintrust.dll")] private static extern nint WTHelperGetProvSignerFromChain(nint provider, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counter, uint index);
    [DllImport("wintrust.dll")] private static extern nint WTHelperGetProvCertFromChain(nint signer, uint index);
    [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    /// <summary>
    /// certificateHashes must hold values in the form Hash.Of returns for a certificate's raw DER
    /// bytes, otherwise no signer can match.
    /// </summary>
    public void Verify(string path, IReadOnlyCollection<string> certificateHashes)
        => VerifyCore(path, certificate =>
        {
            if (!certificateHashes.Contains(Hash.Of(certificate.RawData)))
                throw new InvalidDataException("Signing certificate is not explicitly approved for Garvavex Services S.R.L.");
        });
    /// <summary>
    /// Uses the fixed engine publisher rule instead of a caller-supplied hash list.
    /// </summary>
    internal void VerifyEngine(string path)
        => VerifyCore(path, EnginePublisher.Require);
    /// <summary>
    /// requirePublisher runs after trust has succeeded and before the EKU and timestamp checks; it
    /// rejects a certificate by throwing.
    /// </summary>
    private static void VerifyCore(string path, Action<X509Certificate2> requirePublisher)
    {
        // The stream stays open until the method returns, so the handle passed to WinVerifyTrust
        // stays valid through the closing call in finally.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var file = new FileInfoData { Size = (uint)Marshal.SizeOf<FileInfoData>(), Path = path, Handle = stream.SafeFileHandle.DangerousGetHandle() };
        // TrustData refers to the file info by pointer, so it is copied into unmanaged memory;
        // DestroyStructure in finally releases the marshalled path string before the block is
        // freed.
        nint filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
        Marshal.StructureToPtr(file, filePointer, false);
        // UIChoice 2 suppresses any UI, RevocationChecks 1 checks revocation across the whole
        // chain, UnionChoice 1 selects the file member, and StateAction 1 keeps verification state
        // in StateData for the helper calls below.
        var data = new TrustData
        { Size = (uint)Marshal.SizeOf<TrustData>(), UIChoice = 2, RevocationChecks = 1, UnionChoice = 1, File = filePointer, StateAction = 1, ProviderFlags = 0x2080 };
        // WinTrust's generic Authenticode verification action.
        Guid action = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        try
        {
            RequireTrustedStatus(WinVerifyTrust(new IntPtr(-1), ref action, ref data),
                Path.GetFileName(path));
            nint provider = WTHelperProvDataFromStateData(data.StateData);
            // Signer index 0 with counter set to false selects the primary signer.
            nint signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signer == IntPtr.Zero) throw new InvalidDataException("Missing verified signer.");
            var signerInfo = Marshal.PtrToStructure<ProviderSigner>(signer);
            // A nonzero Error, no certificates or no signer info means WinTrust produced no usable
            // verified signer.
            if (signerInfo.Error != 0 || signerInfo.CertificateCount == 0 || signerInfo.SignerInfo == IntPtr.Zero)
                throw new InvalidDataException("Invalid verified signer chain.");
            // Certificate index 0 of the signer's chain is the signing certificate;
            // ProviderCertificateHead reads only the leading size field and certificate-context
            // field.
            nint certificatePointer = WTHelperGetProvCertFromChain(signer, 0);
            if (certificatePointer == IntPtr.Zero) throw new InvalidDataException("Missing verified signing certificate.");
            var certificateHead = Marshal.PtrToStructure<ProviderCertificateHead>(certificatePointer);
            // The using declaration disposes this object when the try block ends, before finally
            // closes the provider state.
            using var certificate = new X509Certificate2(certificateHead.Context);
            requirePublisher(certificate);
            // This EKU check runs under both publisher rules; a certificate with no EKU extension
            // fails it.
            if (!certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToArray().Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == "1.3.6.1.5.5.7.3.3")))
                throw new InvalidDataException("Code Signing EKU is required.");
            VerifyTimestamp(provider, signerInfo);
        }
        finally
        {
            // StateAction 2 closes the state opened by the first call. It runs even when
            // verification threw, so no provider data read above may be used after this point.
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.DestroyStructure<FileInfoData>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }
    /// <summary>
    /// Status 0 means success, and any other value throws, with the known revocation HRESULTs given
    /// a name. For example, status -2146762484 reinterpreted as uint is 0x800B010C, which gives
    /// "certificate revoked", and X8 formats the same bits as 800B010C.
    /// </summary>
    internal static void RequireTrustedStatus(int status, string name)
    {
        if (status == 0) return;
        string detail = unchecked((uint)status) switch
        {
            0x80092012 /* CRYPT_E_NO_REVOCATION_CHECK */ => "no revocation check available",
            0x80092013 /* CRYPT_E_REVOCATION_OFFLINE */ => "revocation server unavailable",
            0x800B010E /* CERT_E_REVOCATION_FAILURE */ => "revocation could not be checked",
            0x800B010C /* CERT_E_REVOKED */ => "certificate revoked",
            _ => "Windows trust verification failed"
        };
        throw new InvalidDataException($"Authenticode rejected {name}: 0x{status:X8} ({detail}); no security fallback.");
    }
    private static void VerifyTimestamp(nint provider, ProviderSigner signer)
    {
        // Exactly one countersigner must exist, and that countersigner must have verified with no
        // error.
        if (signer.CounterCount != 1) throw new InvalidDataException("Exactly one verified timestamp is required.");
        nint counter = WTHelperGetProvSignerFromChain(provider, 0, true, 0);
        if (counter == IntPtr.Zero || Marshal.PtrToStructure<ProviderSigner>(counter).Error != 0)
            throw new InvalidDataException("Timestamp chain verification failed.");
        // The primary signer's digest algorithm OID, read as an ANSI string, must be SHA-256.
        var primary = Marshal.PtrToStructure<SignerInfo>(signer.SignerInfo);
        if (Marshal.PtrToStringAnsi(primary.HashAlgorithm.Oid) != "2.16.840.1.101.3.4.2.1")
            throw new InvalidDataException("SHA256 Authenticode digest required.");
        byte[]? token = null;
        // Scans the primary signer's unsigned attributes for the RFC 3161 timestamp attribute. A
        // second occurrence, or an attribute with other than one value, is rejected, so at most
        // one token is accepted.
        for (var i = 0; i < primary.Unsigned.Count; i++)
        {
            var attribute = Marshal.PtrToStructure<CryptAttribute>(primary.Unsigned.Items + i * Marshal.SizeOf<CryptAttribute>());
            if (Marshal.PtrToStringAnsi(attribute.Oid) != "1.3.6.1.4.1.311.3.3.1") continue;
            if (token != null || attribute.Count != 1) throw new InvalidDataException("Ambiguous RFC3161 timestamp.");
            token = BlobBytes(Marshal.PtrToStructure<Blob>(attribute.Values));
        }
        if (token == null) throw new InvalidDataException("RFC3161 timestamp missing.");
        // Reads the token as a CMS ContentInfo whose type must be signed data; its explicit [0]
        // holds the SignedData.
        var contentInfo = new AsnReader(token, AsnEncodingRules.BER).ReadSequence();
        if (contentInfo.ReadObjectIdentifier() != "1.2.840.113549.1.7.2") throw new InvalidDataException("Invalid timestamp token.");
        var signed = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
        var signedData = signed.ReadSequence();
        // The version and the digest-algorithm set are skipped to reach the encapsulated content.
        signedData.ReadInteger(); signedData.ReadSetOf();
        var content = signedData.ReadSequence();
        // The encapsulated content must be TSTInfo, which is held in an OCTET STRING inside an
        // explicit [0] and parsed with a new reader.
        if (content.ReadObjectIdentifier() != "1.2.840.113549.1.9.16.1.4") throw new InvalidDataException("TSTInfo required.");
        var explicitContent = content.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
        var tstInfoReader = new AsnReader(explicitContent.ReadOctetString(), AsnEncodingRules.BER);
        var tstInfo = tstInfoReader.ReadSequence();
        // The TSTInfo version and policy are skipped; only the message imprint is checked.
        tstInfo.ReadInteger();
        tstInfo.ReadObjectIdentifier();
        var imprint = tstInfo.ReadSequence();
        var algorithm = imprint.ReadSequence();
        // An RFC 3161 Authenticode timestamp covers the primary signature value, so the imprint
        // must equal SHA-256 of EncryptedHash. FixedTimeEquals also returns false when the lengths
        // differ, and the algorithm parameters are not read.
        if (algorithm.ReadObjectIdentifier() != "2.16.840.1.101.3.4.2.1" ||
            !CryptographicOperations.FixedTimeEquals(imprint.ReadOctetString(), SHA256.HashData(BlobBytes(primary.EncryptedHash))))
            throw new InvalidDataException("RFC3161 SHA256 message imprint mismatch.");
    }
    /// <summary>
    /// Copies an unmanaged blob into a managed array. Before allocating, it rejects blobs that are
    /// empty, have a null pointer or are larger than 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    private static byte[] BlobBytes(Blob blob)
    {
        if (blob.Length <= 0 || blob.Length > 4 * 1024 * 1024 || blob.Data == IntPtr.Zero)
            throw new InvalidDataException("Invalid signature blob.");
        var result = new byte[blob.Length];
        Marshal.Copy(blob.Data, result, 0, result.Length);
        return result;
    }
    /// <summary>
    /// These structs mirror native WinTrust and CryptoAPI layouts in declaration order, and
    /// PtrToStructure depends on that order, so fields must not be reordered.
    /// </summary>
    private struct Algorithm { public nint Oid; public Blob Parameters; }
    private struct Attributes { public int Count; public nint Items; }
    private struct Blob { public int Length; public nint Data; }
    private struct CryptAttribute { public nint Oid; public int Count; public nint Values; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public nint Handle; public nint KnownSubject; }
    private struct ProviderCertificateHead { public uint Size; public nint Context; }
    /// <summary>
    /// Filled from WinTrust signer entries; Error, CertificateCount, SignerInfo and CounterCount
    /// drive the checks above.
    /// </summary>
    private struct ProviderSigner { public uint Size; public System.Runtime.InteropServices.ComTypes.FILETIME Time; public uint CertificateCount; public nint Certificates; public uint Type; public nint SignerInfo; public uint Error; public uint CounterCount; public nint Counters; public nint Chain; }
    private struct SignerInfo { public int Version; public Blob Issuer; public Blob Serial; public Algorithm HashAlgorithm; public Algorithm EncryptionAlgorithm; public Blob EncryptedHash; public Attributes Signed; public Attributes Unsigned; }
    private struct TrustData { public uint Size; public nint PolicyCallback; public nint SIPClient; public uint UIChoice; public uint RevocationChecks; public uint UnionChoice; public nint File; public uint StateAction; public nint StateData; public nint URL; public uint ProviderFlags; public uint UIContext; }
}
/// <summary>
/// The fixed identity rule for engine binaries, which VerifyEngine passes to VerifyCore.
/// </summary>
internal static class EnginePublisher
{
    internal const string ProfileEku = "1.3.6.1.4.1.311.97.130898388.113277983.394462401.127839580";
    internal const string SubjectDer = "307F310B300906035504061302524F3112301006035504081309427563686172657374311230100603550407130942756375726573746931233021060355040A131A436F6E73616E6472656920536572766963657320532E522E4C2E312330210603550403131A436F6E73616E6472656920536572766963657320532E522E4C2E";
    internal static void Require(X509Certificate2 certificate)
    {
        // The subject's DER encoding must match SubjectDer byte for byte; Convert.ToHexString
        // emits uppercase hex, which matches the constant's case.
        if (Convert.ToHexString(certificate.SubjectName.RawData) != SubjectDer)
            throw new InvalidDataException("Engine publisher identity differs from Garvavex Services S.R.L.");
        var extensions = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToArray();
        // Exactly one EKU extension must exist; resolved value arrays may repeat.
        if (extensions.Length != 1) throw new InvalidDataException("Unambiguous engine EKU required.");
        // The profile OID must appear exactly once, and the code-signing OID and the second fixed
        // OID must each be present; other EKUs are allowed.
        var ekus = extensions[0].EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value!).ToArray();
        if (ekus.Count(o => o == ProfileEku) != 1 || !ekus.Contains("1.3.6.1.5.5.7.3.3") || !ekus.Contains("1.3.6.1.4.1.311.97.1.0"))
            throw new InvalidDataException("Engine must use the approved PublicTrust code-signing profile.");
    }
}
