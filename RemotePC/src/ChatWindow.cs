
/*
 * A WinForms chat window shows a message transcript and sends the user's draft through a delegate
 * supplied by the caller. Outside code calls SetStatus to allow or block sending and calls Display
 * to redraw the transcript. Pressing Enter or clicking the button runs Send, which locks the
 * inputs and awaits the delegate. On success it clears the draft; on failure it keeps the draft
 * and shows the error. ChatBuffer collects feed messages in sequence order for one store and keeps
 * only the newest entries up to the history limit.
 */
namespace RemotePC;

/// <summary>The dashboard-owned side of the dedicated private desktop chat.</summary>
internal sealed record HostChatReply(
    bool Ok,
    string? Error = null,
    string? Store = null,
    ChatThreadInfo[]? Threads = null,
    ChatFeed? Feed = null,
    int Status = 0);

internal sealed class ChatWindow : Form
{
    private readonly RichTextBox history;
    private readonly TextBox draft;
    private readonly Button send;
    private readonly Label status;
    private readonly Label error;
    private readonly Func<ChatSend, Task> submit;
    /// <summary>
    /// busy is true while submit is being awaited; available holds the last canSend value given to
    /// SetStatus.
    /// </summary>
    private bool busy;
    private bool available;
    /// <summary>
    /// Kept after a failed send so that a retry with the same text reuses the same Guid.
    /// </summary>
    private ChatSend? pending;
    /// <summary>
    /// Holds the last text shown, so Display can skip a redraw when nothing changed.
    /// </summary>
    private string rendered = "";

    internal ComboBox Conversations { get; }

    internal ChatWindow(string name, Func<ChatSend, Task> submit)
    {
        Icon = AppBranding.Icon;
        Text = $"ValnoZa — Chat — {name}";
        Size = new Size(620, 580);
        MinimumSize = new Size(420, 380);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.FromArgb(243, 246, 250);
        this.submit = submit;
        Padding = new Padding(12);

        history = new RichTextBox
        {
            Name = "ChatHistory",
            ReadOnly = true,
            DetectUrls = false,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
        };
        draft = new TextBox
        {
            Name = "ChatDraft",
            Multiline = true,
            MaxLength = Access.ChatTextLimit,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
        };
        send = new GlassButton { Name = "ChatSend", Text = L.T("Trimite"), Dock = DockStyle.Right, Width = 100 };
        status = new Label
        {
            Name = "ChatStatus",
            Dock = DockStyle.Top,
            Height = 46,
            AutoEllipsis = true,
            Padding = new Padding(6),
        };
        error = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 40,
            ForeColor = Color.Firebrick,
            AutoEllipsis = true,
            Padding = new Padding(6),
            Visible = false,
        };
        Conversations = new ComboBox
        {
            Name = "ChatConversations",
            Dock = DockStyle.Top,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = false,
        };

        var composer = new Panel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(0, 6, 0, 0) };
        composer.Controls.Add(draft);
        composer.Controls.Add(send);
        var hint = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 80,
            Text = L.T("Enter: trimite • Shift+Enter: rând nou • maximum 2000 de caractere\nIstoric temporar: ultimele 100 de mesaje; se șterge la oprirea accesului sau a serviciului."),
            Padding = new Padding(2, 5, 2, 0),
            ForeColor = Color.DimGray,
        };
        Controls.Add(history);
        Controls.Add(composer);
        Controls.Add(error);
        Controls.Add(hint);
        Controls.Add(status);
        Controls.Add(Conversations);
        // The lambda is async void, so Send catches submit failures itself rather than letting
        // them escape the handler.
        send.Click += async (_, _) => await Send();
        // The error strip is visible only while it has text; ResetDraft hides it by setting the
        // text to empty.
        error.TextChanged += (_, _) => error.Visible = error.Text.Length > 0;
        draft.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                // Suppressing the key stops Enter from adding a newline, while Shift+Enter is
                // passed on to AcceptsReturn and inserts a line break.
                e.SuppressKeyPress = true;
                await Send();
            }
        };
        SetStatus(L.T("Aștept conexiunea…"), false);
    }

    internal void SetStatus(string text, bool canSend)
    {
        status.Text = text;
        available = canSend;
        send.Enabled = available && !busy;
    }

    internal void Display(IReadOnlyList<ChatMessage> messages, string peer, bool localIsHost)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var m in messages)
            sb.Append(m.At.LocalDateTime.ToString("HH:mm:ss")).Append("  ")
              .Append(m.FromHost == localIsHost ? L.T("Eu") : peer).AppendLine().AppendLine(m.Text).AppendLine();
        var next = sb.ToString();
        if (rendered == next)
            return;
        // If the caret or selection reaches the end, the view follows new messages; otherwise the
        // user's selection is restored.
        bool atTail = history.SelectionStart + history.SelectionLength >= history.TextLength;
        int start = history.SelectionStart;
        int length = history.SelectionLength;
        history.Text = rendered = next;
        if (atTail)
        {
            history.Select(history.TextLength, 0);
            history.ScrollToCaret();
        }
        else
        {
            // The selection is clamped to the new text. For example, start 50 and length 20 with a
            // new length of 60 gives Select(50, 10); start 80 gives Select(60, 0).
            history.Select(Math.Min(start, history.TextLength), Math.Min(length, Math.Max(0, history.TextLength - start)));
        }
    }

    internal void ResetDraft()
    {
        draft.Clear();
        pending = null;
        error.Text = "";
    }

    internal bool Sending => busy;
    internal bool HasDraft => draft.TextLength > 0;

    private async Task Send()
    {
        if (busy || !available || string.IsNullOrWhiteSpace(draft.Text)) return;
        busy = true;
        send.Enabled = false;
        draft.ReadOnly = true;
        Conversations.Enabled = false;
        // When pending is null, its text is null and cannot equal the non-blank draft, so a new
        // ChatSend is created. Unchanged text after a failure keeps the old id, and edited text
        // gets a new one.
        if (pending?.Text != draft.Text) pending = new ChatSend(Guid.NewGuid(), draft.Text);
        try
        {
            await submit(pending!);
            // The window may be closed while submit is awaited, so controls are touched only if it
            // still exists.
            if (!IsDisposed)
            {
                ResetDraft();
                draft.Focus();
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed) error.Text = L.T("Netrimis / neconfirmat. Reîncearcă: ") + ex.Message;
        }
        finally
        {
            busy = false;
            if (!IsDisposed)
            {
                // This reads available again, because SetStatus may have changed it during the
                // await.
                send.Enabled = available;
                draft.ReadOnly = false;
                Conversations.Enabled = true;
            }
        }
    }
}

/// <summary>Pure recovery/pagination cursor for the 100-message retained transcript.</summary>
internal sealed class ChatBuffer
{
    internal string? Store { get; private set; }
    internal long Cursor { get; private set; }

    internal void Clear()
    {
        Store = null;
        Cursor = 0;
        Messages.Clear();
    }

    internal void Apply(ChatFeed feed)
    {
        // A feed from a different store drops the cursor and all messages before adoption begins.
        if (Store != feed.Store)
        {
            Clear();
            Store = feed.Store;
        }
        // Only sequences above Cursor are added, in ascending order, so replayed messages are
        // skipped. For example, with Cursor 5 and a feed of 4, 7 and 6, messages 6 and 7 are added
        // and Cursor becomes 7.
        foreach (var m in feed.Messages.Where(m => m.Sequence > Cursor).OrderBy(m => m.Sequence))
        {
            Messages.Add(m);
            Cursor = m.Sequence;
        }
        // The oldest entries are removed first. For example, three messages over the limit removes
        // indexes 0 to 2.
        if (Messages.Count > Access.ChatHistoryLimit)
            Messages.RemoveRange(0, Messages.Count - Access.ChatHistoryLimit);
    }

    internal List<ChatMessage> Messages { get; } = [];
}
