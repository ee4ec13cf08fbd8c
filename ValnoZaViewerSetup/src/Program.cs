/*
 * Runs the Viewer setup tool. Main checks the arguments, requires 64-bit Windows 11 and
 * administrator rights, validates the embedded release policy and the running executable, then
 * holds a machine-wide mutex while Execute runs. Execute first replays any interrupted journaled
 * transaction and stops if one was recovered. Otherwise it resolves the target directory, rejects
 * downgrades, low disk space and running Viewer processes, and hands install or uninstall to
 * DurableTransaction. Every exception becomes a message on standard error and exit code 1.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;

namespace ValnoZa.Viewer.Setup;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var options = Arguments.Parse(args);
            // Windows 10 also reports major version 10, so the build number is what separates
            // Windows 11.
            if (!Environment.Is64BitProcess || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
                throw new IOException("Windows 11 x64 required.");
            using var identity = WindowsIdentity.GetCurrent();
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new IOException("Windows administrator approval required.");
            using var policyStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ViewerReleasePolicy.json")
                ?? throw new IOException("Candidate only: no approved embedded release policy.");
            var policy = JsonSerializer.Deserialize<ReleasePolicy>(policyStream) ?? throw new IOException("Invalid policy.");
            policy.Validate();
            var trust = new Authenticode();
            var executable = Environment.ProcessPath ?? throw new IOException("Missing executable identity.");
            BootstrapGuard.Validate(executable);
            using var selfDirectory = new DirectoryLease(Path.GetDirectoryName(executable)!, true);
            // The handle opened with FileShare.Read lets no other process open the executable for
            // writing until Main returns, so the file VerifyEngine checks next stays unchanged
            // during setup.
            using var selfLock = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            trust.VerifyEngine(executable);
            using var operationMutex = new Mutex(false, @"Global\RemotePC-ViewerUpdateTransaction");
            bool owned;
            // WaitOne(0) tries once without blocking. An AbandonedMutexException means the
            // previous holder exited without releasing the mutex, and this thread then owns it, so
            // setup continues.
            try { owned = operationMutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Another Viewer update is running.");
            try { Execute(options, policy, trust); }
            finally { operationMutex.ReleaseMutex(); }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Viewer setup stopped: " + ex.Message);
            return 1;
        }
    }

    private static void Execute(Arguments options, ReleasePolicy policy, IAuthenticode trust)
    {
        // Verify builds VerifiedPayload, prints a one-line JSON summary and returns before any
        // journal, recovery or configuration step.
        if (options.Action == "verify")
        {
            using var payload = new VerifiedPayload(options.Payload!, options.Manifest!, policy, trust);
            Console.WriteLine(JsonSerializer.Serialize(new { verified = true, product = policy.Product,
                version = policy.Version, files = payload.Files.Count, changed = false }));
            return;
        }
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var journal = Path.Combine(programFiles, "ValnoZa Viewer Transactions");
        if (Directory.Exists(journal))
            SafeFiles.ProtectedTree(journal);
        // Recovery uses its own configuration, which is disposed before the one below is opened,
        // so later decisions read the state left after any rollback. Each journaled path must stay
        // under the host directory, and no Viewer may be running from it.
        using (var recoveryConfiguration = new WindowsConfiguration())
        {
            var recovery = new DurableTransaction(journal, SafeFiles.Protect,
                path =>
                {
                    SafeFiles.Destination(path, recoveryConfiguration.HostDirectory);
                    SafeFiles.ProtectedTree(path);
                    AssertClosed(path, path);
                },
                null);
            // A nonzero result means an earlier transaction was recovered. The run then stops, so
            // the requested operation is retried against the restored state.
            if (recovery.Recover(recoveryConfiguration) != 0)
                throw new IOException("Previous Viewer transaction recovered safely. Rerun the requested operation; this attempt did not install or uninstall a new release.");
        }
        using var configuration = new WindowsConfiguration();
        var current = Path.Combine(programFiles, "ValnoZa Viewer");
        var legacy = Path.Combine(programFiles, "RemotePC Viewer");
        // The configuration's registered directory wins. Otherwise an existing legacy install with
        // RemotePC.exe is used, then the current folder with ValnoZa.exe, and null means nothing
        // is installed.
        var registered = configuration.Registered ?? (File.Exists(Path.Combine(legacy, "RemotePC.exe")) ? legacy
            : File.Exists(Path.Combine(current, "ValnoZa.exe")) ? current : null);
        var selectedDestination = options.Action == "uninstall" ? registered ?? current : options.Destination ?? registered ?? current;
        // For example, with a registered legacy folder and no --directory, an install is
        // redirected to the current folder, and the check below allows that move.
        if (options.Action == "install" && selectedDestination.Equals(legacy, StringComparison.OrdinalIgnoreCase))
            selectedDestination = current;
        var destination = SafeFiles.Destination(selectedDestination, configuration.HostDirectory);
        if (registered is not null)
            registered = SafeFiles.Destination(registered, configuration.HostDirectory);
        // A registered install may only be replaced in place or moved from the legacy folder to
        // the current one. Any other change of directory is refused.
        if (registered is not null && !registered.Equals(destination, StringComparison.OrdinalIgnoreCase)
            && !(registered.Equals(legacy, StringComparison.OrdinalIgnoreCase)
                && destination.Equals(current, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Uninstall first to change the installation directory.");
        if (registered is null && Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
            throw new IOException("A dedicated empty directory is required.");
        if (registered is not null) SafeFiles.ProtectedTree(registered);
        AssertClosed(destination, registered);
        var parent = Path.GetDirectoryName(destination)!;
        var created = new Stack<string>();
        // Collects the missing ancestors, nearest first, so the outermost is on top. For example,
        // a parent of C:\A\B\C where only C:\A exists pushes C:\A\B\C, then C:\A\B, and the lease
        // goes on C:\A.
        for (var path = parent; !Directory.Exists(path); path = Path.GetDirectoryName(path)!) created.Push(path);
        using var ancestorLease = new DirectoryLease(created.Count > 0 ? Path.GetDirectoryName(created.Peek())! : parent, true);
        var transaction = new DurableTransaction(journal, SafeFiles.Protect,
            path =>
            {
                SafeFiles.Destination(path, configuration.HostDirectory);
                SafeFiles.ProtectedTree(path);
            },
            null);
        if (options.Action == "install")
        {
            using var payload = new VerifiedPayload(options.Payload!, options.Manifest!, policy, trust);
            if (registered is not null)
            {
                // Only major, minor and build are compared. A policy of 2.1.0 against an installed
                // 2.1.5 is rejected, while equal versions may reinstall.
                var version = FileVersionInfo.GetVersionInfo(Path.Combine(registered, File.Exists(Path.Combine(registered, "ValnoZa.exe")) ? "ValnoZa.exe" : "RemotePC.exe"));
                if (new Version(policy.Version) < new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart))
                    throw new IOException("Downgrade rejected.");
            }
            // Needs the manifest's total bytes plus 100 MiB, so 40 MiB of files needs 140 MiB
            // free. An overflow throws and is reported by Main.
            var required = checked(payload.Files.Sum(f => f.entry.Bytes) + 100L * 1024 * 1024);
            var drive = new DriveInfo(Path.GetPathRoot(destination)!);
            if (drive.AvailableFreeSpace < required)
                throw new IOException("Insufficient space for installation/rollback.");
            while (created.Count > 0) SafeFiles.Protect(created.Pop());
            using var installationLease = new DirectoryLease(parent, true);
            // Checks again just before changing files, because a Viewer may have started since the
            // earlier check.
            AssertClosed(destination, registered);
            var backup = transaction.Install(payload, destination, registered, options.Language, configuration);
            Console.WriteLine("Viewer installation completed; profiles retained. Previous backup: " + backup);
        }
        else
        {
            using var installationLease = new DirectoryLease(parent, true);
            AssertClosed(destination, registered);
            transaction.Uninstall(destination, configuration);
            Console.WriteLine("Viewer uninstalled. Computer lists, identities, authorizations and logs retained.");
        }
    }

    /// <summary>
    /// Throws if a ValnoZa or RemotePC process runs an executable directly inside destination or
    /// previous. Only the executable's own directory is compared, ignoring case, and a null
    /// previous is skipped.
    /// </summary>
    private static void AssertClosed(string destination, string? previous)
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Only processes named ValnoZa or RemotePC are examined; one whose path cannot be
                // read stops setup rather than being skipped.
                if (process.ProcessName is not ("ValnoZa" or "RemotePC")) continue;
                string owner;
                try
                {
                    if (process.MainModule?.FileName is not { } mainModulePath)
                        throw new IOException("Unknown running product path.");
                    owner = mainModulePath;
                }
                catch (Exception ex)
                {
                    throw new IOException("Cannot identify a running ValnoZa process; close it before retrying.", ex);
                }
                if (new[] { destination, previous }.Where(path => path is not null)
                    .Any(path => Path.GetDirectoryName(owner)!.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Close this Viewer and its tray icon before continuing.");
            }
        }
    }
}
