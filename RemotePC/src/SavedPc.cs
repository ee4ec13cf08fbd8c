/*
 * Holds a saved remote PC: its address, certificate fingerprint and device credential, plus
 * viewing preferences that default to balanced quality and smoothing on.
 */
namespace RemotePC;

public sealed record SavedPc(string Id, string Name, string Address, string Fingerprint, string Credential) {
    public RemoteAudioSource AudioSource { get; init; }
    public ImageQuality Quality { get; init; } = ImageQuality.Balanced;
    public string PublicKeyPin { get; init; }
    public bool SmoothImage { get; init; } = true;
    public bool UseH264 { get; init; }
    public string Monitor { get; init; }
    public bool ActualSize { get; init; }
    internal bool IsEnrolled => !string.IsNullOrEmpty(Credential);

    /// <summary>
    /// Both entries need the same non-empty credential; key pins are compared when both have one,
    /// otherwise fingerprints, case-insensitively.
    /// </summary>
    internal bool SharesEnrollment(SavedPc other) => !string.IsNullOrEmpty(Credential) &&
        Credential == other.Credential &&
        (PublicKeyPin is null || other.PublicKeyPin is null
            ? string.Equals(Fingerprint, other.Fingerprint, StringComparison.OrdinalIgnoreCase)
            : string.Equals(PublicKeyPin, other.PublicKeyPin, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => Name + "   —   " + Address;
}
