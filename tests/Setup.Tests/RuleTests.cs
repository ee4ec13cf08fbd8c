extern alias viewer;
extern alias host;
using V = viewer::ValnoZa.Viewer.Setup;
using H = host::ValnoZa.Viewer.Setup;

namespace Setup.Tests;

/// <summary>The checks both setups' jobs rest on; each case runs against both programs' own copy.</summary>
public sealed class RuleTests
{
    [Theory]
    [InlineData(1, "Expected named argument/value pairs.", "--action")]
    [InlineData(1, "Candidate only: no approved embedded release policy.", "--action", "verify", "--payload", "D", "--manifest", "F")]
    public void MainStopsAtItsGates(int code, string message, params string[] args)
    {
        foreach (var (program, name) in new[] { (typeof(V.Program), "Viewer"), (typeof(H.Program), "Host") })
        {
            // Printed takes an Action, so Main's exit code is captured through the closure.
            var (main, result) = (Payload.Private<Func<string[], int>>(program, "Main"), 0);
            // Each program prefixes its own product name; Trim drops the trailing newline.
            Assert.Equal(name + " setup stopped: " + message, Payload.Printed(() => result = main(args)).Trim());
            Assert.Equal(code, result);
        }
    }

    [Theory]
    [InlineData(null, "--action", "uninstall")]
    [InlineData("Expected named argument/value pairs.", "--action", "verify", "--payload")]
    [InlineData("Unknown/duplicate/empty argument.", "--action", "verify", "--action", "verify")]
    [InlineData("Invalid action/language.", "--action", "repair")]
    [InlineData("Payload and manifest required.", "--action", "install", "--payload", "p")]
    [InlineData("Uninstall uses only the registered", "--action", "uninstall", "--directory", "d")]
    public void ArgumentParsing(string? error, params string[] args)
    {
        if (error is null)
        {
            // With no --language given, the language parses as "ro".
            Assert.Equal(("uninstall", "ro"), (V.Arguments.Parse(args).Action, V.Arguments.Parse(args).Language));
            Assert.Equal(("uninstall", "ro"), (H.Arguments.Parse(args).Action, H.Arguments.Parse(args).Language));
            return;
        }
        // Only the start of the message is fixed; some messages continue after the quoted prefix.
        Assert.StartsWith(error, Assert.Throws<ArgumentException>(() => V.Arguments.Parse(args)).Message);
        Assert.StartsWith(error, Assert.Throws<ArgumentException>(() => H.Arguments.Parse(args)).Message);
    }

    [Theory]
    [InlineData(true, null)]
    [InlineData(false, "Other")]
    public void ReleasePolicyValidation(bool valid, string? product)
    {
        string[] certs = [Payload.Cert], files = ["ValnoZa.exe", "ValnoZa.dll"];
        // A null product means each program's own name, which must validate; "Other" must fail in
        // both.
        var checks = new Action[] {
            () => new V.ReleasePolicy(product ?? "Viewer", "1.0.0", Payload.Cert, certs, files).Validate(),
            () => new H.ReleasePolicy(product ?? "Host", "1.0.0", Payload.Cert, certs, files).Validate() };
        foreach (var check in checks)
            if (valid) check(); else Assert.Throws<InvalidDataException>(check);
    }

    public static TheoryData<string, object[]> Manifests => new()
    {
        { "ok", [] },
        { "Manifest hash is not approved.", [] },
        { "Product/version mismatch.", [] },
        { "Missing owned binary.", [] },
        { "Invalid/duplicate manifest entry.", [Payload.Item("VALNOZA.dll", 1, Payload.Cert)] },
        { "Non-canonical payload path.", [Payload.Item("lib\\a.dll", 1, Payload.Cert)] },
        { "Unsafe payload path.", [Payload.Item("lib/../../a.dll", 1, Payload.Cert)] },
    };

    [Theory]
    [MemberData(nameof(Manifests))]
    public void ManifestValidation(string error, object[] extra)
    {
        foreach (var product in new[] { "Viewer", "Host" })
        {
            // The "Missing owned binary." case leaves out ValnoZa.dll; every other case keeps both
            // owned binaries and adds its extra entry.
            object[] files = [Payload.Item("ValnoZa.exe", 1, Payload.Cert), .. error == "Missing owned binary." ? extra : [Payload.Item("ValnoZa.dll", 1, Payload.Cert), .. extra]];
            var bytes = Payload.ManifestBytes(error == "Product/version mismatch." ? "Other" : product, "1.0.0", files);
            // Payload.Cert is not the manifest's own hash, so the policy approves a different
            // manifest.
            var hash = error == "Manifest hash is not approved." ? Payload.Cert : Payload.Sha(bytes);
            Action read = product == "Viewer"
                ? () => V.ManifestReader.Read(bytes, new(product, "1.0.0", hash, [Payload.Cert], ["ValnoZa.dll", "ValnoZa.exe"]))
                : () => H.ManifestReader.Read(bytes, new(product, "1.0.0", hash, [Payload.Cert], ["ValnoZa.dll", "ValnoZa.exe"]));
            if (error == "ok") read(); else Assert.Equal(error, Assert.Throws<InvalidDataException>(read).Message);
        }
    }

    [Fact]
    public void InstallFoldersMustStayClearOfTheOtherProductAndOfLinks()
    {
        var root = Path.Combine(Path.GetTempPath(), "vz-" + Guid.NewGuid().ToString("N"));
        // The trailing separator and the Host/.. step normalise away, so this sibling folder is
        // accepted.
        Assert.Equal(Path.Combine(root, "Viewer"), V.SafeFiles.Destination(Path.Combine(root, "Host", "..", "Viewer") + "\\", Path.Combine(root, "Host")));
        // The other product's folder, anything inside it, their shared parent and the drive root
        // are all refused.
        foreach (var bad in new[] { Path.Combine(root, "Host"), Path.Combine(root, "Host", "sub"), root, Path.GetPathRoot(root)! })
            Assert.Throws<IOException>(() => H.SafeFiles.Destination(bad, Path.Combine(root, "Host")));
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); // a Unix symlink under Wine
        // The link check runs only where the desktop folder is a reparse point; elsewhere there is
        // no link to test.
        if ((File.GetAttributes(desktop) & FileAttributes.ReparsePoint) != 0)
            Assert.Throws<IOException>(() => V.SafeFiles.NoLinks(Path.Combine(desktop, "missing", "ValnoZa Viewer")));
    }
}
