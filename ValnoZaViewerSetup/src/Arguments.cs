/*
 * Turns the command line into validated setup options. Arguments must come as name/value pairs,
 * and each name must be one of five known flags, used once and matched case-sensitively. The
 * action must be install, uninstall or verify, and the language must be ro or en, with ro used
 * when it is absent. Install and verify need both a payload and a manifest, while uninstall
 * accepts none of payload, manifest or directory.
 */
namespace ValnoZa.Viewer.Setup;

internal sealed record Arguments(string Action, string? Payload, string? Manifest,
    string? Destination, string Language)
{
    internal static Arguments Parse(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        // An odd count would leave a flag without a value, so it is refused before the loop reads
        // args[i + 1].
        if (args.Length % 2 != 0) throw new ArgumentException("Expected named argument/value pairs.");
        // TryAdd fails on a repeated flag, so giving --action twice is rejected instead of letting
        // the later value win.
        for (var i = 0; i < args.Length; i += 2)
            if (!new[] { "--action", "--payload", "--manifest", "--directory", "--language" }.Contains(args[i])
                || !options.TryAdd(args[i], args[i + 1]) || string.IsNullOrWhiteSpace(args[i + 1]))
                throw new ArgumentException("Unknown/duplicate/empty argument.");
        var action = options.GetValueOrDefault("--action");
        var language = options.GetValueOrDefault("--language", "ro");
        if (action is not ("install" or "uninstall" or "verify") || language is not ("ro" or "en"))
            throw new ArgumentException("Invalid action/language.");
        if (action is not "uninstall" && (!options.ContainsKey("--payload") || !options.ContainsKey("--manifest")))
            throw new ArgumentException("Payload and manifest required.");
        if (action == "uninstall" && options.Keys.Any(key => key is "--payload" or "--manifest" or "--directory"))
            throw new ArgumentException("Uninstall uses only the registered Viewer directory.");
        return new(action, options.GetValueOrDefault("--payload"), options.GetValueOrDefault("--manifest"),
            options.GetValueOrDefault("--directory"), language);
    }
}
