/*
 * Holds an update manifest: version string, string file map, optional product.
 */
namespace RemotePC;
public sealed record UpdateManifest(string Version, Dictionary<string,string> Files, string? Product=null);
