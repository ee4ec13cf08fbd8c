using System.Windows.Forms;

namespace RemotePC;

// Each remote-control session owns a STA thread. The viewer stores only this
// stable handle, so an obsolete reconnect can always close its own window.
sealed partial class ViewerWindowThread
{
    readonly Func<RemoteViewWindow> create;
    readonly TaskCompletionSource<RemoteViewWindow> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    RemoteViewWindow? window;
    int closeRequested;
    int activeAudio;

    internal event Action? AudioStateChanged;
    internal RemoteAudioSource ActiveAudioSource =>
        IsClosing ? RemoteAudioSource.Off : (RemoteAudioSource)Volatile.Read(ref activeAudio);
    internal bool IsClosing => Volatile.Read(ref closeRequested) != 0;
    internal Task Completion => completion.Task;
    internal NativeConnection? UpdateConnection => IsClosing ? null : Volatile.Read(ref window)?.UpdateConnection;

    internal ViewerWindowThread(Func<RemoteViewWindow> create)
    {
        this.create = create;
    }

    internal void Start()
    {
        var thread = new Thread(Run) {
            IsBackground = true,
            Name = "RemotePC viewer UI"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    void Run()
    {
        Exception? failure = null;
        try
        {
            // A close requested before the thread began skips creating the window; the cancelled
            // ready task ends waiting callers.
            if (IsClosing) { ready.TrySetCanceled(); return; }
            // Exceptions on this thread go to the thread exception handling instead of ending the
            // process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);
            using var form = create();
            form.AudioStateChanged += source => {
                Volatile.Write(ref activeAudio, (int)source);
                AudioStateChanged?.Invoke();
            };
            using var context = new ViewerWindowContext(form);
            form.FormClosing += (_, e) => {
                // A cancelled BeginInvoke close would otherwise remain queued and
                // close an immediately reopened window during a storm of Alt+←→R.
                if (!e.Cancel) Interlocked.Exchange(ref closeRequested, 1);
            };
            // Publish only after the HWND exists; a later Invoke then routes to
            // this message queue instead of restarting the native window.
            _ = form.Handle;
            Volatile.Write(ref window, form);
            form.Shown += (_, _) =>
            {
                // Callers get the form only once it is shown; a close that arrived earlier is then
                // replayed through the message queue.
                ready.TrySetResult(form);
                if (IsClosing) form.BeginInvoke(form.Close);
            };
            Application.Run(context);
            failure = context.Failure;
        }
        catch (Exception exception) { failure = exception; }
        finally
        {
            // The finally marks the handle closed and audio off whatever ended the thread, so
            // observers never see a live state for a dead window.
            Interlocked.Exchange(ref closeRequested, 1);
            Volatile.Write(ref activeAudio, (int)RemoteAudioSource.Off);
            Volatile.Write(ref window, null);
            if (failure != null) { ready.TrySetException(failure); completion.TrySetException(failure); }
            else { ready.TrySetCanceled(); completion.TrySetResult(); }
        }
    }

    internal async Task<T> InvokeAsync<T>(Func<RemoteViewWindow, T> action)
    {
        var form = await ready.Task.ConfigureAwait(false);
        return await form.InvokeAsync(() => action(form)).ConfigureAwait(false);
    }

    /// <summary>
    /// Fire-and-forget; the filters swallow failures that are expected when the window is closing
    /// or already gone.
    /// </summary>
    async void Post(Action<RemoteViewWindow> action, bool whenClosing = false)
    {
        try
        {
            _ = await InvokeAsync(form => {
                if (!form.IsDisposed && (whenClosing || !IsClosing)) action(form);
                return true;
            }).ConfigureAwait(false);
        }
        catch (Exception) when (IsClosing || Completion.IsCompleted)
        {
            // A rapid close can win the race before the UI message arrives.
        }
        catch (InvalidOperationException) when (Volatile.Read(ref window) is not { IsDisposed: false, Disposing: false })
        {
            // Close has just disposed the window before this queued control call.
        }
        catch (Exception) when (ready.Task.IsFaulted || ready.Task.IsCanceled)
        {
            // The dedicated UI thread already published a terminal failure.
            // Never turn that diagnostic result into an unobserved task fault.
        }
    }

    internal void Activate() => Post(form => {
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    });

    internal void Rename(string name) => Post(form => form.Rename(name));

    internal void Close()
    {
        // Only the first Close posts; whenClosing lets that posted close run even though the flag
        // is now set.
        if (Interlocked.Exchange(ref closeRequested, 1) == 0)
            Post(form => form.Close(), whenClosing: true);
    }

    sealed partial class ViewerWindowContext : ApplicationContext
    {
        RemoteViewWindow form;
        internal Exception? Failure { get; private set; }
        bool ending;
        /// <summary>
        /// Holds the message loop until the window's background work finishes; ending stops a
        /// second close event from waiting twice.
        /// </summary>
        protected override async void OnMainFormClosed(object? sender, EventArgs e)
        {
            if (ending) return;
            ending = true;
            try
            {
                // STA completion can evaluate inside the native close message.
                await form.BackgroundWork;
            }
            catch (Exception exception) { Failure = exception; }
            finally { base.OnMainFormClosed(sender, e); }
        }
    }
}
