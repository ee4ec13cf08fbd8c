/*
 * Wraps a failed update's cause as the inner exception, prefixing its message with localized text.
 */
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RemotePC;

internal sealed class UpdateRolledBackException : Exception
{
    public UpdateRolledBackException(Exception cause) : base(L.T("Versiunea anterioară a fost restaurată: ") + cause.Message, cause) { }
}
