/*
 * Lets only one console run per Windows user and role in a session, using a named mutex for
 * presence and a named auto-reset event to ask the running console to show itself. Run picks the
 * role from Administrator membership; a later start either signals the first one or exits quietly,
 * while the first polls the event on a timer and opens its window.
 */
namespace RemotePC;

using System.Security.Principal;
using System.Windows.Forms;

/// <summary>At most one console per user and role; the role is Admin or Status.</summary>
internal sealed class ConsoleInstance : IDisposable
{
    private readonly Mutex presence;
    private readonly EventWaitHandle activation;
    internal bool IsFirst { get; }

    internal ConsoleInstance(string role)
    {
        var user = WindowsIdentity.GetCurrent().User!.Value;
        // The Local\ prefix scopes both names to the current session, and the user SID keeps
        // different users apart.
        var name = $@"Local\RemotePC-Console-{user}-{role}";
        presence = new Mutex(false, name, out var first);
        IsFirst = first;
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-Show");
    }

    internal void Activate() => activation.Set();
    internal bool TakeActivation() => activation.WaitOne(0);
    public void Dispose() { activation.Dispose(); presence.Dispose(); }

    internal static void Run(bool startInTray)
    {
        bool admin;
        using (var identity = WindowsIdentity.GetCurrent())
            admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        using var instance = new ConsoleInstance(admin ? "Admin" : "Status");
        if (!instance.IsFirst)
        {
            // A second tray start stays silent; any other start shows the running console.
            if (!startInTray) instance.Activate();
            return;
        }
        using var window = new ServiceConsoleWindow(startInTray && !admin, !admin);
        using var show = new Timer { Interval = 300 };
        // Every 300 ms the timer consumes one pending signal, since the auto-reset event clears on
        // a successful wait.
        show.Tick += (_, _) => { if (instance.TakeActivation()) window.OpenWindow(); };
        show.Start();
        Application.Run(window);
    }
}
