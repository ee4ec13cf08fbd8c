using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Timer = System.Windows.Forms.Timer;

namespace RemotePC;

/// <summary>
/// The service side of the chat pipe. It is separate from the control pipe because that one caps
/// requests at 256 bytes and a chat message may hold 2000 characters.
/// </summary>
internal static class HostChatServer
{
    internal const string PipeName = "RemotePC-Service-Chat-v1";
    /// <summary>2000 characters escaped as \uXXXX stay under this cap.</summary>
    internal const int RequestLimit = 16384;

    internal static async Task Serve(Access access, CancellationToken ct, Func<NamedPipeServerStream>? pipeFactory = null)
    {
        // One pipe instance serves all clients, one connection at a time.
        using var pipe = pipeFactory?.Invoke() ?? PipeMessages.Create(PipeName);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each request gets 3 seconds to be read and answered, so a stalled client cannot
                // hold the pipe.
                deadline.CancelAfter(3000);
                HostChatReply reply;
                try
                {
                    var request = JsonSerializer.Deserialize<HostChatRequest>(await PipeMessages.Read(pipe, RequestLimit, deadline.Token))
                        ?? throw new AccessException(400, L.T("Cerere de chat invalidă."));
                    reply = access.LocalChat(request);
                }
                catch (AccessException ex) { reply = new(false, ex.Message, Status: ex.Status); }
                catch (JsonException) { reply = new(false, L.T("Cerere de chat invalidă."), Status: 400); }
                catch (Exception ex) when (ex is not (IOException or OperationCanceledException)) { reply = new(false, ex.Message, Status: 500); }
                await PipeMessages.Reply(pipe, JsonSerializer.SerializeToUtf8Bytes(reply), deadline.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException) { }
            finally { if (pipe.IsConnected) pipe.Disconnect(); }
        }
    }
}

internal static class HostChatClient
{
    /// <summary>A reply carries up to one page of ten 2000-character messages or the thread list.</summary>
    private const int ReplyLimit = 1 << 20;

    /// <summary>
    /// Like ServiceControlClient.Call: the pipe must belong to the running service before the
    /// request is sent. A refused request comes back as a reply with Ok false and its Status.
    /// </summary>
    internal static async Task<HostChatReply> Call(HostChatRequest request)
    {
        // 5 seconds in total for connecting, sending and reading the reply.
        using var ct = new CancellationTokenSource(5000);
        // Identification lets the service identify the caller but not impersonate it.
        using var pipe = new NamedPipeClientStream(".", HostChatServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(ct.Token);
        ServiceControlClient.VerifyServer(pipe);
        await PipeMessages.Write(pipe, JsonSerializer.SerializeToUtf8Bytes(request), ct.Token);
        var reply = JsonSerializer.Deserialize<HostChatReply>(await PipeMessages.Read(pipe, ReplyLimit, ct.Token))
            ?? throw new IOException(L.T("Răspuns invalid."));
        // A one-byte acknowledgement after the reply is read. If it cannot be written, the reply
        // is still returned.
        try { await pipe.WriteAsync(new byte[] { 1 }, ct.Token); } catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        return reply;
    }
}

/// <summary>
/// The console's chat: polls the service's thread list, raises notify for new viewer messages and
/// shows one ChatWindow whose Conversations box switches between viewers.
/// </summary>
internal sealed class HostChatController
{
    private readonly ServiceConsoleWindow owner;
    private readonly Func<HostChatRequest, Task<HostChatReply>> call;
    private readonly Action<string> notify;
    private readonly Timer poll = new() { Interval = 2000 };
    private readonly Dictionary<string, long> seenIncoming = [];
    private readonly ChatBuffer buffer = new();
    private ChatThreadInfo[] threads = [];
    private ChatWindow? window;
    private string? deviceId;
    private bool busy, listed;

    internal HostChatController(ServiceConsoleWindow owner, Func<HostChatRequest, Task<HostChatReply>> call, Action<string> notify)
    {
        this.owner = owner;
        this.call = call;
        this.notify = notify;
        // busy in Refresh skips a tick while the previous one is still running.
        poll.Tick += async (_, _) => await Refresh();
        // Polling needs the console's handle, so it starts only once the handle exists.
        owner.HandleCreated += (_, _) => poll.Start();
        owner.Disposed += (_, _) => { poll.Dispose(); window?.Dispose(); };
    }

    internal void Open()
    {
        if (window is { IsDisposed: false }) { window.Activate(); return; }
        window = new ChatWindow(L.T("Viewere"), Send);
        window.Conversations.SelectedIndexChanged += async (_, _) =>
        {
            // Reselecting the same viewer does nothing. Switching clears the buffer and the draft
            // before the first read.
            if (window?.Conversations.SelectedItem is not ConversationItem item || item.Thread.DeviceId == deviceId) return;
            deviceId = item.Thread.DeviceId;
            buffer.Clear();
            window.ResetDraft();
            await Refresh();
        };
        // Open creates a new window after this one closes.
        window.FormClosed += (_, _) => window = null;
        window.Show(owner);
        _ = Refresh();
    }

    private async Task Send(ChatSend message)
    {
        var id = deviceId ?? throw new InvalidOperationException(L.T("Alege un Viewer."));
        var reply = await call(new HostChatRequest("send", id, buffer.Cursor, buffer.Store, message));
        if (!reply.Ok) throw new InvalidOperationException(reply.Error ?? L.T("Mesajul nu a fost trimis."));
        // The echoed feed is shown only if the same viewer is still selected.
        if (reply.Feed is { } feed && id == deviceId) Show(feed);
    }

    private async Task Refresh()
    {
        if (busy) return;
        busy = true;
        try
        {
            var list = await call(new HostChatRequest("list"));
            if (!list.Ok)
            {
                window?.SetStatus(list.Error ?? L.T("Chatul nu este disponibil."), false);
                return;
            }
            threads = list.Threads ?? [];
            foreach (var thread in threads)
            {
                // The first list only records positions, so messages already waiting at start-up
                // are not announced again.
                seenIncoming.TryGetValue(thread.DeviceId, out var seen);
                // A viewer is announced only when the chat window is not focused on that same
                // viewer.
                if (listed && thread.Incoming > seen && (window is null || !window.ContainsFocus || thread.DeviceId != deviceId))
                    notify(thread.Name);
                seenIncoming[thread.DeviceId] = thread.Incoming;
            }
            listed = true;
            if (window is null || window.IsDisposed) return;
            UpdateConversations();
            if (deviceId is null)
            {
                window.SetStatus(threads.Length == 0 ? L.T("Niciun Viewer nu a deschis încă chatul.") : L.T("Alege un Viewer."), false);
                return;
            }
            // Pages of ten are read until the latest message, so a long backlog arrives in one
            // refresh.
            while (true)
            {
                var id = deviceId;
                var reply = await call(new HostChatRequest("read", id, buffer.Cursor, buffer.Store));
                // The user switched viewers or closed the window during the call, so the reply is
                // dropped.
                if (window is null || id != deviceId) return;
                if (!reply.Ok || reply.Feed is not { } feed)
                {
                    window.SetStatus(reply.Error ?? L.T("Chatul nu este disponibil."), false);
                    return;
                }
                Show(feed);
                // Stops on an empty page or once the cursor reaches the latest message.
                if (feed.Messages.Length == 0 || buffer.Cursor >= feed.Latest) break;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException or TimeoutException or JsonException)
        {
            window?.SetStatus(L.T("Serviciul ValnoZa nu răspunde: ") + ex.Message, false);
        }
        finally { busy = false; }
    }

    private void Show(ChatFeed feed)
    {
        if (window is null || window.IsDisposed) return;
        buffer.Apply(feed);
        var thread = threads.FirstOrDefault(t => t.DeviceId == deviceId);
        var name = thread?.Name ?? L.T("Viewer");
        window.Display(buffer.Messages, name, true);
        window.SetStatus(thread is { Connected: true } ? L.F($"Conectat: {name}") : L.F($"{name} nu este conectat acum; mesajul rămâne în istoric."), thread is not null);
        // Max keeps the seen count from going back, so messages read here are not announced later.
        if (thread is not null) seenIncoming[thread.DeviceId] = Math.Max(thread.Incoming, seenIncoming.GetValueOrDefault(thread.DeviceId));
    }

    private void UpdateConversations()
    {
        var box = window!.Conversations;
        box.Visible = threads.Length > 0;
        var current = box.Items.Cast<ConversationItem>().Select(i => i.Thread.DeviceId).ToArray();
        // Same viewers in the same order: the list and its selection stay as they are.
        if (current.SequenceEqual(threads.Select(t => t.DeviceId))) return;
        box.BeginUpdate();
        box.Items.Clear();
        foreach (var thread in threads) box.Items.Add(new ConversationItem(thread));
        box.EndUpdate();
        var index = Array.FindIndex(threads, t => t.DeviceId == deviceId);
        // The selected viewer left the list, so its history is cleared.
        if (index < 0 && deviceId is not null) { deviceId = null; buffer.Clear(); window.Display([], "", true); }
        if (index < 0 && threads.Length > 0) index = 0;
        // Otherwise the first viewer is selected. Setting the index raises SelectedIndexChanged,
        // which loads it. With no viewers the index is -1.
        box.SelectedIndex = index;
    }

    private sealed record ConversationItem(ChatThreadInfo Thread)
    {
        public override string ToString() => Thread.Name;
    }
}
