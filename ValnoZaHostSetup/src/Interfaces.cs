/*
 * Declares what setup relies on: signature checks against approved certificate hashes, and
 * configuration apply, remove and rollback, optionally with snapshots saved and restored by path.
 */
namespace ValnoZa.Viewer.Setup;
internal interface IAuthenticode { void Verify(string path, IReadOnlyCollection<string> certificateHashes); }
internal interface IConfiguration { void Apply(string destination, string? previous, string language); void Remove(string destination); void Rollback(); }
internal interface IRecoverableConfiguration : IConfiguration { void CaptureSnapshot(string path); void RestoreSnapshot(string path); }
