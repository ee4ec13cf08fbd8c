/*
 * Runs a staged host update from upload to install. On the host side, each update is a job
 * directory named by a GUID under a root directory, holding package.zip, state.json and
 * state.lock, and current.txt names the active job. A Viewer window drives the host through a
 * fixed order: begin with the total size, append chunks in sequence, prepare, poll the status
 * until ready, then install or cancel. The host steps Begin, Chunk, Prepare, Commit and Cancel
 * each run under one semaphore; all but Commit can also hold an authorization scope that checks
 * the token again while holding the access gate. Every state change goes through a lock file and a
 * temp-file rename, and verification finishes on a background task that reports only through
 * state.json.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Windows.Forms;
using Microsoft.AspNetCore.Http.Features;
namespace RemotePC
{
    /// <summary>
    /// Phase is one of uploading, verifying, ready, installing, succeeded, rolled_back, failed or
    /// cancelled; Received and Total count package bytes.
    /// </summary>
    public sealed record UpdateState(string Id, string Phase, string Version, string Message, long Received = 0, long Total = 0);
    public sealed record UpdateBegin(long Length);
    internal sealed class UpdateAuthorization(Access access, string token, CancellationToken cancellation)
    {
        internal IDisposable Enter()
        {
            // The gate is taken before the token is checked and held until the returned scope is
            // disposed, so the check and the step it guards run with no other holder of
            // access.Gate in between.
            Monitor.Enter(access.Gate);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                access.RequireUpdate(access.Authenticate(token), null);
                return new Scope(access.Gate);
            }
            catch
            {
                // If the cancellation or permission check throws, no scope reaches the caller, so
                // the monitor has to be released here.
                Monitor.Exit(access.Gate);
                throw;
            }
        }
        /// <summary>
        /// Monitor ownership belongs to a thread, so Dispose must run on the thread that called
        /// Enter; the callers below hold the scope across no await.
        /// </summary>
        private sealed class Scope(object gate) : IDisposable
        {
            public void Dispose() => Monitor.Exit(gate);
        }
    }
    internal sealed class HostUpdates
    {
        internal static string Root => Path.Combine(ServiceRuntime.DataDirectory, "updates");
        internal static string InstallDirectory => InstallLocations.Get(false);
        /// <summary>
        /// Serializes the steps of this instance only; the background verification and other
        /// processes are kept apart by the state.lock files.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1);
        private readonly string root;
        private readonly Action<string> launch;
        private readonly Version current;
        /// <summary>
        /// Passed to ReadArchive during verification; Create leaves it null.
        /// </summary>
        private readonly string? testKey;
        internal HostUpdates(string root, Action<string> launch, Version current, string? testKey = null)
        {
            this.root = root;
            this.launch = launch;
            this.current = current;
            this.testKey = testKey;
            Directory.CreateDirectory(root);
            UpdatePackage.NoLinks(root);
            var previous = Status();
            // After a restart, a job that was uploading, verifying or ready is marked failed, and
            // the Viewer must send the package again. An installing job is also marked failed
            // unless its recovery-armed file exists or an install-directory backup with its id
            // exists; in either of those cases its state is left as it is.
            if (previous is { Phase: "uploading" or "verifying" or "ready" } ||
                previous is { Phase: "installing" } && !File.Exists(Path.Combine(JobPath(root, previous.Id), "recovery-armed")) && !Directory.Exists(InstallDirectory + ".backup-" + previous.Id))
                WriteState(JobPath(root, previous.Id), previous with { Phase = "failed", Message = L.T("Pregătirea a fost întreruptă de repornirea serviciului; retrimite pachetul.") });
        }
        internal static string JobPath(string root, string id)
        {
            // Only 32 hex digits in GUID format N pass, so an id can hold no path separators or
            // dots and the job path stays directly under root.
            if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException(L.T("Actualizare invalidă."));
            return Path.Combine(root, id);
        }
        private static FileStream StateLock(string job)
        {
            // Retries every 20 ms while another opener holds state.lock; once 3 seconds have
            // passed, the filter no longer catches the IOException and it reaches the caller.
            var timer = Stopwatch.StartNew();
            while (true)
                try
                {
                    return new FileStream(Path.Combine(job, "state.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(3)) { Thread.Sleep(20); }
        }
        internal static void WriteState(string job, UpdateState state)
        {
            // The lock is held across the write and the rename, so ReadState cannot open
            // state.json between them; the temp file is flushed to disk before File.Move replaces
            // the old file.
            using var gate = StateLock(job);
            var target = Path.Combine(job, "state.json");
            using (var output = new FileStream(target + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(JsonSerializer.SerializeToUtf8Bytes(state));
                output.Flush(true);
            }
            File.Move(target + ".tmp", target, true);
        }
        internal static UpdateState? ReadState(string job)
        {
            using var gate = StateLock(job);
            using var input = new FileStream(Path.Combine(job, "state.json"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<UpdateState>(input);
        }
        internal UpdateState? Status()
        {
            // This takes the root's own lock, which guards current.txt; ReadState then takes the
            // job's lock inside it, in root-then-job order.
            using var gate = StateLock(root);
            var link = Path.Combine(root, "current.txt");
            if (!File.Exists(link)) return null;
            var id = File.ReadAllText(link);
            // A pointer that is not a valid id counts as no job rather than an error.
            if (!Guid.TryParseExact(id, "N", out _)) return null;
            var job = JobPath(root, id);
            return File.Exists(Path.Combine(job, "state.json")) ? ReadState(job) : null;
        }
        private void SetCurrent(string id)
        {
            using var gate = StateLock(root);
            var target = Path.Combine(root, "current.txt");
            using (var output = new FileStream(target + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(Encoding.ASCII.GetBytes(id));
                output.Flush(true);
            }
            File.Move(target + ".tmp", target, true);
        }
        internal async Task<UpdateState> Begin(long length, UpdateAuthorization? authorization = null)
        {
            // Accepts 1 byte up to 512 MiB (536,870,912 bytes), checked before waiting on the
            // semaphore.
            if (length <= 0 || length > 512 * 1024 * 1024) throw new ArgumentException(L.T("Dimensiune de pachet invalidă."));
            await gate.WaitAsync();
            try
            {
                using var _ = authorization?.Enter();
                var active = Status();
                // A job in a non-terminal phase blocks a new one with 409. The one exception is an
                // upload whose state.json was last written more than 15 minutes ago: an upload
                // last touched 20 minutes ago is replaced, one touched 10 minutes ago is not.
                if (active is { Phase: not ("succeeded" or "rolled_back" or "failed" or "cancelled") } &&
                    (active.Phase != "uploading" || File.GetLastWriteTimeUtc(Path.Combine(JobPath(root, active.Id), "state.json")) > DateTime.UtcNow.AddMinutes(-15)))
                    throw new AccessException(409, L.T("O actualizare este deja în curs."));
                if (active != null)
                {
                    // Only one job directory is kept: the previous one, whether finished or
                    // abandoned, is removed after NoLinks runs on it.
                    var dir = JobPath(root, active.Id);
                    UpdatePackage.NoLinks(dir);
                    Directory.Delete(dir, true);
                }
                var id = Guid.NewGuid().ToString("N");
                var job = JobPath(root, id);
                Directory.CreateDirectory(job);
                // An empty package.zip is created now so that Chunk can open it with FileMode.Open
                // and find its length equal to offset 0.
                using (File.Create(Path.Combine(job, "package.zip"))) { }
                var state = new UpdateState(id, "uploading", null, L.T("Transfer pachet"), 0, length);
                WriteState(job, state);
                // current.txt switches to the new id only after its state.json has been written.
                SetCurrent(id);
                return state;
            }
            finally { gate.Release(); }
        }
        internal async Task<UpdateState> Chunk(string id, long offset, byte[] bytes, UpdateAuthorization? authorization = null)
        {
            // Each chunk is 1 byte to 1 MiB, the same size as the Viewer's read buffer.
            if (bytes.Length is < 1 or > 1_048_576) throw new ArgumentException(L.T("Fragment invalid."));
            await gate.WaitAsync();
            try
            {
                using var _ = authorization?.Enter();
                var job = JobPath(root, id);
                var state = ReadState(job)!;
                // Chunks must arrive in order with no gap or overlap. For a Total of 2,621,440
                // bytes, valid chunks start at 0 (1 MiB), 1,048,576 (1 MiB) and 2,097,152 (524,288
                // bytes); resending the chunk at 0 after that gets 409.
                if (state.Phase != "uploading" || state.Received != offset || offset + bytes.Length > state.Total)
                    throw new AccessException(409, L.T("Poziția transferului nu corespunde."));
                using (var output = new FileStream(Path.Combine(job, "package.zip"), FileMode.Open, FileAccess.Write))
                {
                    // The file length must match the recorded Received count, otherwise the
                    // request ends before any byte is written.
                    if (output.Length != offset) throw new InvalidDataException();
                    output.Position = offset;
                    output.Write(bytes);
                    output.Flush(true);
                }
                // Received moves forward only after the bytes are flushed to disk, so a chunk
                // interrupted before this line is resent at the same offset.
                state = state with { Received = offset + bytes.Length };
                WriteState(job, state);
                return state;
            }
            finally { gate.Release(); }
        }
        internal async Task Prepare(string id, UpdateAuthorization? authorization = null)
        {
            await gate.WaitAsync();
            string job;
            UpdateState state;
            try
            {
                using var scope = authorization?.Enter();
                job = JobPath(root, id);
                state = ReadState(job)!;
                if (state.Phase != "uploading" || state.Received != state.Total) throw new AccessException(409, L.T("Transfer incomplet."));
                WriteState(job, state with { Phase = "verifying", Message = L.T("Verific semnătura și fișierele") });
                // Verification runs on its own long-running task that is never awaited, and the
                // semaphore is released as soon as the task starts. The captured state is the
                // uploading record, so each with-expression keeps Id, Received and Total.
                _ = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // A throw from either of these calls sends the job to failed; only a
                        // passing manifest sets Version and reaches ready.
                        var manifest = UpdatePackage.ReadArchive(Path.Combine(job, "package.zip"), Path.Combine(job, "payload"), testKey, false);
                        UpdatePackage.RequireNewer(manifest, current, false);
                        WriteState(job, state with { Phase = "ready", Version = manifest.Version, Message = L.T("Pachet verificat; pregătit pentru instalare") });
                    }
                    catch (Exception error)
                    {
                        // The full exception text goes to verification-error.txt, while state.json
                        // gets only the message; if that write fails, the failed state is still
                        // recorded.
                        try { File.WriteAllText(Path.Combine(job, "verification-error.txt"), error.ToString()); } catch { }
                        WriteState(job, state with { Phase = "failed", Message = L.T("Verificarea a eșuat: ") + error.Message });
                    }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            finally { gate.Release(); }
        }
        internal void Commit(string id)
        {
            // Unlike the other steps, Commit does not wait: if the semaphore is taken, it fails at
            // once with 409. It takes no authorization scope.
            if (!gate.Wait(0)) throw new AccessException(409, L.T("Actualizare ocupată."));
            try
            {
                var job = JobPath(root, id);
                var state = ReadState(job)!;
                if (state.Phase != "ready") throw new AccessException(409, L.T("Pachetul nu este pregătit."));
                // The installing phase is recorded before launch runs; if launch throws, the job
                // becomes failed and the error is rethrown to the caller.
                WriteState(job, state with { Phase = "installing", Message = L.T("Instalez; conexiunile se vor întrerupe temporar") });
                try { launch(id); }
                catch (Exception error)
                {
                    WriteState(job, state with { Phase = "failed", Message = L.T("Instalarea nu a pornit: ") + error.Message });
                    throw;
                }
            }
            finally { gate.Release(); }
        }
        internal async Task Cancel(string id, UpdateAuthorization? authorization = null)
        {
            await gate.WaitAsync();
            try
            {
                using var _ = authorization?.Enter();
                var job = JobPath(root, id);
                var state = ReadState(job)!;
                if (state.Phase is not ("uploading" or "ready")) throw new AccessException(409, L.T("Nu se poate anula această etapă."));
                WriteState(job, state with { Phase = "cancelled", Message = L.T("Transfer anulat") });
            }
            finally { gate.Release(); }
        }
        internal static HostUpdates Create()
        {
            static void Launch(string id)
            {
                // Starts the installed executable with --prepare-update and the job id, then
                // returns without waiting; disposing the Process object releases only the handle,
                // not the process.
                var executable = Path.Combine(InstallDirectory, "ValnoZa.exe");
                var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
                start.ArgumentList.Add("--prepare-update");
                start.ArgumentList.Add(id);
                using var _ = Process.Start(start) ?? throw new InvalidOperationException(L.T("Procesul de actualizare nu a pornit."));
            }
            // The running version that verified packages are compared against comes from this
            // assembly's version.
            return new HostUpdates(Root, Launch, typeof(HostUpdates).Assembly.GetName().Version!);
        }
    }
    internal sealed class HostUpdateWindow : Form
    {
        private readonly NativeConnection connection;
        private readonly string hostName;
        private readonly Label info = new() { Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new Padding(12), Text = L.T("Verific gazda…") };
        private readonly ProgressBar progress = new() { Dock = DockStyle.Bottom, Height = 24 };
        private readonly Button choose = new GlassButton { Text = L.T("Alege pachetul ZIP…"), AutoSize = true, Enabled = false };
        private readonly Button refresh = new GlassButton { Text = L.T("Verifică starea"), AutoSize = true };
        private readonly Button cancel = new GlassButton { Text = L.T("Anulează pregătirea"), AutoSize = true, Enabled = false };
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Job id from the last status refresh; the cancel button acts on it.
        /// </summary>
        private string? pendingId;
        /// <summary>
        /// running blocks reentry into Upload and status refreshes during an upload; committed
        /// records a sent install request so closing the window does not cancel it.
        /// </summary>
        private bool running, committed;
        /// <summary>
        /// Job started by this window; FormClosed cancels it unless an install was requested.
        /// </summary>
        private string? jobId;
        /// <summary>
        /// Asks before any package leaves this Viewer; the host must already let enrolled Viewers send
        /// signed updates, and the install itself is confirmed again once the host has verified it.
        /// </summary>
        private static Task<bool> ConfirmSendPackage(HostUpdateWindow owner) => Task.FromResult(MessageBox.Show(owner, L.F($"Trimiți pachetul către {owner.hostName}?\n\nGazda trebuie să permită deja actualizări semnate din Viewerele înrolate (Administrare). Înrolările se păstrează; instalarea se confirmă separat după verificare."), L.T("Actualizare gazdă"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        private static string PhaseText(string phase) => phase switch { "uploading" => "transfer", "verifying" => "verificare", "ready" => L.T("pregătită"), "installing" => "instalare", "succeeded" => L.T("reușită"), "rolled_back" => L.T("revenire la versiunea anterioară"), "failed" => L.T("eșuată"), "cancelled" => L.T("anulată"), _ => L.T("în curs") };
        private async Task Upload()
        {
            // A second click during an upload is ignored.
            if (running) return;
            using var dialog = new OpenFileDialog { Title = L.T("Pachetul signed ValnoZa"), Filter = L.T("Pachet ValnoZa (*.zip)|*.zip"), CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK || !await ConfirmSendPackage(this)) return;
            try
            {
                running = true;
                cancel.Enabled = false;
                choose.Enabled = false;
                progress.Value = 0;
                info.Text = L.T("Verific pachetul local…");
                // A single token covers the local check, the upload and host verification. It
                // fires after five minutes, or when the window closes, since it is linked to
                // lifetime.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                var started = DateTime.UtcNow;
                // The timer ticks on the UI thread every second and rewrites info with the elapsed
                // seconds, replacing the step texts set below until the try block disposes it.
                using var timer = new System.Windows.Forms.Timer { Interval = 1000, Enabled = true };
                timer.Tick += (_, _) => info.Text = L.F($"Transferpachet… {Math.Round((DateTime.UtcNow - started).TotalSeconds)} s");
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                // The archive is read locally, with null for the extraction directory and the key,
                // before any request is sent; a bad file fails here and no host job is created.
                var manifest = await Task.Run(() => UpdatePackage.ReadArchive(dialog.FileName, null, null, false), timeout.Token);
                info.Text = L.F($"Transfer pachet {manifest.Version}…");
                var state = await connection.BeginUpdate(new FileInfo(dialog.FileName).Length, timeout.Token);
                // Recorded as soon as the host creates the job, so closing the window from here on
                // cancels it.
                jobId = state.Id;
                using (var source = File.OpenRead(dialog.FileName))
                {
                    var buffer = new byte[1_048_576];
                    while (true)
                    {
                        int read;
                        try { read = await source.ReadAsync(buffer, timeout.Token); }
                        catch (EndOfStreamException) { read = 0; }
                        if (read == 0) break;
                        // The offset sent is the running Received total, which the host requires
                        // to match its own count. Progress is then Received*100/Total; for 3 MiB
                        // of 10 MiB this gives 30.
                        await connection.UploadUpdate(state.Id, state.Received, buffer, read, timeout.Token); state = state with { Received = state.Received + read };
                        progress.Value = Math.Min(progress.Maximum, (int)(state.Received * 100 / state.Total));
                    }
                }
                info.Text = L.T("Verificare semnări pe gazdă…");
                await connection.UpdateAction(state.Id, "prepare", timeout.Token);
                // The delay runs after each pass, so the first status query comes straight after
                // prepare and later ones every second. Any terminal phase ends the wait with the
                // host's message.
                for (; ; await Task.Delay(1000, timeout.Token))
                {
                    state = await connection.UpdateStatus(timeout.Token) ?? throw new InvalidOperationException(L.T("Gazda nu a confirmat starea actualizării."));
                    info.Text = L.F($"Verificare pachet… {Math.Round((DateTime.UtcNow - started).TotalSeconds)} s");
                    if (state.Phase == "ready") break;
                    if (state.Phase is "cancelled" or "failed" or "succeeded" or "rolled_back") throw new InvalidOperationException(state.Message);
                }
                // The five-minute limit ends with the verification, so the time the question stays
                // open does not cancel the install request. No is the default button, so pressing
                // Enter does not start an install that drops every connection.
                timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                if (MessageBox.Show(this, L.F($"Versiunea verificată {manifest.Version} este pregătită pe {hostName}. Instalarea pornește imediat; toate conexiunile se vor reîntrerupe temporar și vor reveni prin evadare automată dacă noua versiune nu răspunde.{Environment.NewLine}{Environment.NewLine}Continui?"), L.T("Confirmi actualizarea gazdei?"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    await connection.UpdateAction(state.Id, "install", timeout.Token);
                    committed = true;
                    // The connection is the remote view window's own; it stays open so that window reconnects after the install.
                    Close();
                    return;
                }
                // Answering No cancels the verified job on the host, and the window reports that
                // nothing was installed.
                await connection.UpdateAction(state.Id, "cancel", timeout.Token);
                info.Text = L.F($"Actualizarea {manifest.Version} este pregătită pe {hostName}. Instalarea nu a început.");
            }
            catch (Exception error)
            {
                // A closed window, for example one whose lifetime token cancelled the upload, no
                // longer shows the error.
                if (!IsDisposed) info.Text = error.Message;
            }
            finally
            {
                // Controls are touched only while the form exists; the refresh brings the buttons
                // back in line with the host's phase.
                if (!IsDisposed)
                {
                    running = false;
                    choose.Enabled = true;
                    await RefreshState();
                }
            }
        }
        /// <summary>
        /// Statuses 404 and 405 are read as a host that has no update endpoints; any other error
        /// shows its own message.
        /// </summary>
        private static string Error(Exception e) => e is AccessException { Status: 404 or 405 }
            ? L.T("Această gazdă nu oferă încă actualizare din Viewer. Instalează manual o dată versiunea 0.7.0 sau mai nouă și permite actualizările în Administrare.")
            : e.Message;
        private async Task RefreshState()
        {
            // Skipped during an upload so that progress text and button states stay as Upload sets
            // them.
            if (running) return;
            try
            {
                var status = await connection.UpdateStatus(lifetime.Token);
                if (IsDisposed) return;
                info.Text = status == null
                    ? L.T("Gazda acceptă pachete semnate. Alege ZIP-ul ValnoZa pentru o versiune mai nouă.\n\nInstalarea întrerupe temporar toate conexiunile. Viewerele se vor reconecta.")
                    : L.F($"Versiunea raportată la conectare: {connection.HostVersion}\nUltima actualizare: {PhaseText(status.Phase)}\n{status.Message}");
                pendingId = status?.Id;
                // Cancel is offered only in the two phases the host's Cancel accepts.
                cancel.Enabled = status?.Phase is "uploading" or "ready";
                // A new package can be chosen only when there is no job or the last one has
                // finished in any terminal phase.
                choose.Enabled = status is null or { Phase: "succeeded" or "rolled_back" or "failed" or "cancelled" };
            }
            catch (Exception error)
            {
                if (!IsDisposed)
                {
                    info.Text = Error(error);
                    // After a failed status query, no upload can start until a refresh succeeds.
                    choose.Enabled = false;
                }
            }
        }
        internal HostUpdateWindow(NativeConnection connection, string hostName)
        {
            Icon = AppBranding.Icon;
            this.connection = connection;
            this.hostName = hostName;
            Text = L.T("Actualizare gazdă — ") + hostName;
            Width = 660;
            Height = 310;
            MinimumSize = new Size(540, 280);
            StartPosition = FormStartPosition.CenterParent;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(8) };
            actions.Controls.AddRange([choose, refresh, cancel]);
            Controls.Add(info);
            Controls.Add(progress);
            Controls.Add(actions);
            cancel.Click += async (_, _) =>
            {
                // Acts on the id from the last refresh and does nothing during an upload, which
                // has its own cancel path.
                if (pendingId == null || running) return;
                try { await connection.UpdateAction(pendingId, "cancel", lifetime.Token); await RefreshState(); }
                catch (Exception error) { if (!IsDisposed) info.Text = Error(error); }
            };
            choose.Click += async (_, _) => await Upload();
            refresh.Click += async (_, _) => await RefreshState();
            Shown += async (_, _) => await RefreshState();
            FormClosed += async (_, _) =>
            {
                // Cancelling lifetime stops in-flight requests. The cleanup cancel below uses its
                // own 4-second token because lifetime is already cancelled, and any failure is
                // ignored.
                lifetime.Cancel();
                if (jobId != null && !committed)
                    try { using var close = new CancellationTokenSource(4000); await connection.UpdateAction(jobId, "cancel", close.Token); } catch { }
            };
        }
    }
}
