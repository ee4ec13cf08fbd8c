namespace RemotePC;

/// <summary>
/// The program's texts are written in Romanian at each call site; T and F hand them on as
/// written, F formatting its holes in the current culture.
/// </summary>
internal static class L
{
    internal static string T(string text) => text;
    internal static string F(FormattableString text) => text.ToString(CultureInfo.CurrentCulture);
}
