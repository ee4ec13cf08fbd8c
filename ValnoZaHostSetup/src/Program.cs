using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;

namespace ValnoZa.Viewer.Setup;

internal sealed record Arguments(string Action, string? Payload, string? Manifest, string? Destination, string Language)
{
    internal static Arguments Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Arguments come strictly as name/value pairs, so an odd count means a value is missing.
        if (args.Length % 2 != 0) throw new ArgumentException("Expected named argument/value pairs.");
        for (var i = 0; i < args.Length; i += 2)
            if (!new[] { "--action", "--payload", "--manifest", "--directory", "--language" }.Contains(args[i]) || !values.TryAdd(args[i], args[i + 1]) || string.IsNullOrWhiteSpace(args[i + 1]))
                throw new ArgumentException("Unknown/duplicate/empty argument.");
        var action = values.GetValueOrDefault("--action");
        var language = values.GetValueOrDefault("--language", "ro");
        if (action is not ("install" or "uninstall" or "verify") || language is not ("ro" or "en")) throw new ArgumentException("Invalid action/language.");
        if (action != "uninstall" && (!values.ContainsKey("--payload") || !values.ContainsKey("--manifest"))) throw new ArgumentException("Payload and manifest required.");
        // Uninstall never takes a path from the command line; it acts only on the registered or
        // default directory.
        if (action == "uninstall" && values.Keys.Any(key => key is "--payload" or "--manifest" or "--directory")) throw new ArgumentException("Uninstall uses only the registered Host directory.");
        return new Arguments(action, values.GetValueOrDefault("--payload"), values.GetValueOrDefault("--manifest"), values.GetValueOrDefault("--directory"), language);
    }
}

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var options = Arguments.Parse(args);
            // 22000 is the first Windows 11 build number.
            if (!Environment.Is64BitProcess || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) throw new IOException("Windows 11 x64 required.");
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new IOException("Windows administrator approval required.");
            using var policyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HostReleasePolicy.json")
                ?? throw new IOException("Candidate only: no approved embedded release policy.");
            var policy = JsonSerializer.Deserialize<ReleasePolicy>(policyStream) ?? throw new IOException("Invalid policy.");
            policy.Validate();
            var trust = new Authenticode();
            var exe = Environment.ProcessPath ?? throw new IOException("Missing executable identity.");
            BootstrapGuard.Validate(exe);
            // The lease and the open read handle hold the running executable in place while its
            // signature is checked, so the verified file is the one that keeps running.
            using var engineLease = new DirectoryLease(Path.GetDirectoryName(exe)!, true);
            using var engineStream = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
            trust.VerifyEngine(exe);
            // A global mutex so only one update runs per machine, across sessions.
            using var mutex = new Mutex(false, "Global\\RemotePC-UpdateTransaction");
            bool acquired;
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("Another Host update is running.");
            try { Execute(options, policy, trust); }
            finally { mutex.ReleaseMutex(); }
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Host setup stopped: " + exception.Message);
            return 1;
        }
    }

    private static void Execute(Arguments options, ReleasePolicy policy, IAuthenticode trust)
    {
        if (options.Action == "verify")
        {
            using var verified = new VerifiedPayload(options.Payload!, options.Manifest!, policy, trust);
            Console.WriteLine(JsonSerializer.Serialize(new { Valid = true, Product = "Host", Version = policy.Version, Files = verified.Files.Count, Installed = false }));
            return;
        }
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var journal = Path.Combine(programFiles, "ValnoZa Host Transactions");
        if (Directory.Exists(journal)) SafeFiles.ProtectedTree(journal);
        // Any interrupted transaction is finished or rolled back first; when recovery did work
        // this run stops so the request is retried against a settled state.
        using (var recoveryConfiguration = new HostConfiguration("", ""))
        {
            var recovery = new DurableTransaction(journal, SafeFiles.Protect, path => { SafeFiles.Destination(path, recoveryConfiguration.ViewerDirectory); SafeFiles.ProtectedTree(path); }, null);
            if (recovery.Recover(recoveryConfiguration) != 0) throw new IOException("Previous Host transaction recovered safely. Rerun the requested operation; this attempt did not install or uninstall a new release.");
        }
        using var registration = new WindowsConfiguration();
        var current = Path.Combine(programFiles, "ValnoZa Host");
        var legacy = Path.Combine(programFiles, "RemotePC");
        // With no registration, the legacy directory is detected before the current one by the
        // presence of its executable.
        var registered = registration.Registered ?? (File.Exists(Path.Combine(legacy, "RemotePC.exe")) ? legacy : File.Exists(Path.Combine(current, "ValnoZa.exe")) ? current : null);
        var requested = options.Action == "uninstall" ? (registered ?? current) : (options.Destination ?? registered ?? current);
        // An install never targets the legacy directory; it is moved to the current one.
        if (options.Action == "install" && requested.Equals(legacy, StringComparison.OrdinalIgnoreCase)) requested = current;
        var destination = SafeFiles.Destination(requested, registration.ViewerDirectory);
        if (registered != null) registered = SafeFiles.Destination(registered, registration.ViewerDirectory);
        // The only directory change allowed without an uninstall is moving from the legacy
        // directory to the current one.
        if (registered != null && !registered.Equals(destination, StringComparison.OrdinalIgnoreCase))
        {
            if (!registered.Equals(legacy, StringComparison.OrdinalIgnoreCase) || !destination.Equals(current, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Uninstall first to change the installation directory.");
        }
        // A fresh install needs an empty or absent directory so no unrelated files are taken over
        // or removed later.
        if (registered == null && Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new IOException("A dedicated empty directory is required.");
        if (registered != null) SafeFiles.ProtectedTree(registered);
        var parent = Path.GetDirectoryName(destination)!;
        var protectionPaths = new Stack<string>();
        // Missing ancestors are collected deepest first, so popping protects them top down as they
        // are created.
        for (var path = parent; !Directory.Exists(path); path = Path.GetDirectoryName(path)!)
            protectionPaths.Push(path);
        // The lease covers the nearest existing ancestor, since the missing ones cannot be held
        // yet.
        using var parentLease = new DirectoryLease(protectionPaths.Count > 0 ? Path.GetDirectoryName(protectionPaths.Peek())! : parent, true);
        using var configuration = new HostConfiguration(registered ?? destination, destination);
        var transaction = new DurableTransaction(journal, SafeFiles.Protect, path => { SafeFiles.Destination(path, registration.ViewerDirectory); SafeFiles.ProtectedTree(path); }, null);
        if (options.Action == "install")
        {
            using var package = new VerifiedPayload(options.Payload!, options.Manifest!, policy, trust);
            if (registered != null)
            {
                var version = FileVersionInfo.GetVersionInfo(Path.Combine(registered, File.Exists(Path.Combine(registered, "ValnoZa.exe")) ? "ValnoZa.exe" : "RemotePC.exe"));
                // Only major, minor and build are compared; an equal version reinstalls.
                if (new Version(policy.Version) < new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart)) throw new IOException("Downgrade rejected.");
            }
            // 104857600 bytes is 100 MiB of headroom; for example a 40 MiB payload needs 140 MiB
            // free. The checked sum throws instead of wrapping on overflow.
            var needed = checked(package.Files.Sum(f => f.entry.Bytes) + 104857600); // payload + margin
            if (new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace < needed) throw new IOException("Insufficient space for installation/rollback.");
            while (protectionPaths.Count > 0) SafeFiles.Protect(protectionPaths.Pop());
            using var parentGate = new DirectoryLease(parent, true);
            var backup = transaction.Install(package, destination, registered, options.Language, configuration);
            Console.WriteLine("Host installation completed; profiles retained. Previous backup: " + backup);
        }
        else
        {
            using var parentGate = new DirectoryLease(parent, true);
            transaction.Uninstall(destination, configuration);
            Console.WriteLine("Host uninstalled. Computer lists, identities, authorizations and logs retained.");
        }
    }

    private static void AssertClosed(string destination, string? previous)
    {
        // A process whose path cannot be read is treated as blocking, since it may be this product
        // running from the target.
        foreach (var process in Process.GetProcesses())
        using (process)
            if (process.ProcessName is "ValnoZa" or "RemotePC")
            {
                string path;
                try { path = process.MainModule?.FileName ?? throw new IOException("Unknown running product path."); }
                catch (Exception exception) { throw new IOException("Cannot identify a running ValnoZa process; close it before retrying.", exception); }
                // Only processes run from the destination or previous directory block the
                // operation; copies elsewhere are ignored.
                if (new[] { destination, previous }.Where(p => p != null).Any(p => Path.GetDirectoryName(path)!.Equals(p, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Close this Host and its tray icon before continuing.");
            }
    }
}
