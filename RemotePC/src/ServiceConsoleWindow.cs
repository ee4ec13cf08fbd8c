/*
 * Builds an administration window for the background service and keeps it in step with the
 * service. Every button, the tray stop item and a two-second poll go through UpdateState.
 * UpdateState sends one command string through ServiceControlClient.Call and repaints the status,
 * tray text, addresses, viewer list and pairing code from the reply. A shared busy flag lets only
 * one service call run at a time. Which buttons appear depends on whether the current Windows
 * identity is an administrator.
 */
namespace RemotePC;

using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using SIPSorcery.Net;
using Timer=System.Windows.Forms.Timer;

public sealed class ServiceConsoleWindow : TrayHostWindow
{
    readonly Label status = new() { Text=L.T("Verific serviciul Windows…"), AutoSize=true, MaximumSize=new(670,0), Font=new("Segoe UI",12,FontStyle.Bold) };
    readonly TextBox addresses = new() { ReadOnly = true, Multiline = true, Width = 670, Height = 65 };
    readonly TextBox code = new() { ReadOnly=true, Width=320, Font=new("Consolas",22,FontStyle.Bold) };
    readonly ListBox devices = new() { Width = 670, Height = 85 };
    readonly Timer refresh = new() { Interval=2000 };
    readonly Label updatePermission = new() { AutoSize=true, MaximumSize=new(670,0) };
    /// <summary>
    /// busy serializes service calls; activationShown limits the automatic activation prompt to
    /// once per window.
    /// </summary>
    bool busy, activationShown;
    /// <summary>
    /// Set five minutes after a reply carries a code; until any code arrives it keeps its default,
    /// so the code box stays cleared.
    /// </summary>
    DateTimeOffset expires;

    public ServiceConsoleWindow(bool startInTray=false,bool showTray=true):base(startInTray,showTray){
        Text=L.T("ValnoZa — serviciu Windows");Width=750;Height=760;
        AddTrayStop(()=>UpdateState("stop"));AddTrayExit();StartPosition=FormStartPosition.CenterScreen;MinimumSize=new(720,600);
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(20)};Controls.Add(panel);
        panel.Controls.Add(status);
        HostChatController chat=new(this,HostChatClient.Call,
            showTray?new Action<string>(NotifyChat):_ => {});
        if(showTray)AddTrayChat(chat.Open);
        Btn(L.T("Chat cu Viewerele…"),chat.Open);
        Info(showTray?L.T("Pictograma ValnoZa arată accesul și sunetul. X ascunde această fereastră; accesul continuă. OPREȘTE ACCESUL oprește toate conexiunile și sunetul, inclusiv după restart."):L.T("Administrare cu drepturi de administrator. X închide această fereastră; pictograma principală rămâne lângă ceas. OPREȘTE ACCESUL oprește toate conexiunile și sunetul."));
        // Non-administrators get only a button that relaunches this executable elevated with
        // --service-console; the controls added after the if block appear for both roles.
        using(var id=WindowsIdentity.GetCurrent()){
            if(!new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)){
                // Verb "runas" needs UseShellExecute; declining the elevation prompt makes
                // Process.Start throw, and the message is shown instead of crashing.
                Btn(L.T("Administrare (confirmare Windows UAC)"),()=>{try{Process.Start(new ProcessStartInfo(
                       Environment.ProcessPath!,"--service-console"){UseShellExecute=true,Verb="runas"});}catch(Exception ex){MessageBox.Show(this,ex.Message);}});
            } else {
                Btn(L.T("Activează licența gazdei"),ShowActivation);
                Btn(L.T("1. Pornește accesul, inclusiv după restart"),()=>UpdateState("enable"));
                Btn(L.T("2. Generează cod de 8 caractere"),()=>UpdateState("pair"));
                Btn(L.T("Pregătește certificat pentru Safari / iPhone / Mac"),()=>ExportBrowserTrust());
                Btn(L.T("Permite actualizări semnate din Viewerele înrolate"),()=>UpdateState("updates-on"));
                Btn(L.T("Oprește permisiunea de actualizare din Viewer"),()=>UpdateState("updates-off"));
            }
            panel.Controls.Add(updatePermission);
            panel.Controls.Add(code);
            Info(L.T("Cod valabil 5 minute, o singură utilizare. În Viewer: Adaugă PC → IP + cod."));
            Info(L.T("IP-urile acestei gazde:"));panel.Controls.Add(addresses);
            // Controls[^1] is the button Btn just appended, so only the stop button turns red.
            Btn(L.T("OPREȘTE ACCESUL ACUM"),()=>UpdateState("stop"));panel.Controls[^1].ForeColor=Color.Firebrick;
            Btn(L.T("Revocă toți clienții și oprește accesul"),()=>UpdateState("revoke"));
            panel.Controls.Add(devices);
            // revoke-device:<id> is sent only when Confirm returns a device.
            Btn(L.T("Elimină Viewerul selectat…"),()=>{var device=AuthorizedViewerList.Confirm(this,devices);if(device!=null)UpdateState("revoke-device:"+device.Id);});
            Info(L.T("Conexiunile noi pornesc doar în vizualizare. Controlul preluat explicit se păstrează la trecerea login/desktop în aceeași conexiune. Parola/PIN-ul se introduce în Windows; ValnoZa nu îl salvează."));
            Info(L.T("Prototip: login și UAC necesită validare pe PC-ul de test. Fără Ctrl+Alt+Delete securizat, fără deblocare BitLocker înainte de pornirea Windows."));
            Info(L.T("Jurnal: ")+Path.Combine(ServiceRuntime.DataDirectory,"audit.jsonl"));
            // Polling starts only once the handle exists, since UpdateState writes to controls and
            // may call BeginInvoke.
            refresh.Tick+=(_,_)=>UpdateState("status");HandleCreated+=(_,_)=>{UpdateState("status");refresh.Start();};Disposed+=(_,_)=>refresh.Dispose();
        }
        // Both helpers append in call order, so the order of calls above is the on-screen layout.
        void Info(string text)=>panel.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new(670,0),Margin=new(0,8,0,8)});
        void Btn(string text,Action action){var b=new Button{Text=text,AutoSize=true,Padding=new(8)};b.Click+=(_,_)=>action();panel.Controls.Add(b);}
    }
    /// <summary>
    /// WinForms awaits resume on the UI thread, so busy is read and written from one thread only. A
    /// poll that finds busy set is dropped; a user command waits in 50 ms steps and then runs. If
    /// the window is disposed meanwhile, nothing is sent.
    /// </summary>
    async Task UpdateState(string command)
    {
        if(busy&&command=="status")return;
        while(busy&&!IsDisposed)await Task.Delay(50);
        if(IsDisposed)return;
        busy=true;
        try{
            // The window may have closed while the call was pending, so disposal is checked again
            // before any control is touched.
            var reply=await ServiceControlClient.Call(command);if(IsDisposed)return;
            // A failed reply becomes an exception so the catch below reports it.
            if(!reply.Ok)throw new InvalidOperationException(reply.Error);
            var state=reply.State!;
            updatePermission.Text=state.AllowRemoteUpdates?L.T("Actualizări semnate din Viewer: PERMISE"):
                L.T("Actualizări din Viewer: NEPERMISE");
            status.Text=!state.Enabled?L.T("ACCES OPRIT — rămâne oprit după restart"):
                state.Controller is null?L.F($"ACCES PORNIT — {state.Sessions} conexiuni, doar vizualizare")
                    :L.T("CONTROL ACTIV: ")+state.Controller;
            status.ForeColor=!state.Enabled?Color.DimGray:state.Controller is null?Color.DarkGreen:Color.Firebrick;
            if(reply.LicenseMessage!=null)status.Text+="\n"+reply.LicenseMessage;
            // Only an explicit false triggers this; null leaves it alone.
            if(reply.LicenseValid==false&&!activationShown){
                activationShown=true;
                using(var id=WindowsIdentity.GetCurrent())
                    if(new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator))
                        BeginInvoke(ShowActivation);
                    else status.Text+="\n"+L.T("Deschide Administrare pentru activare sau proba gratuită.");
            }
            // Active audio adds its details and forces the red colour, even when access is on with
            // only viewing.
            if(state.AudioSource!=RemoteAudioSource.None){
                status.Text+=L.T("\nAUDIO ACTIV: ")+state.AudioDetails;
                status.ForeColor=Color.Firebrick;
            }
            // Tray text priority: disabled, then microphone, then speakers, then control, then
            // plain access on.
            TrayStatus(!state.Enabled?L.T("ValnoZa — acces oprit"):state.AudioSource==RemoteAudioSource.Microphone?
                L.T("ValnoZa — MICROFON ACTIV"):state.AudioSource==RemoteAudioSource.Speakers?L.T("ValnoZa — SUNET PC ACTIV"):state.Controller!=null?
                L.T("ValnoZa — CONTROL ACTIV"):L.T("ValnoZa — acces pornit"));
            addresses.Text=string.Join(Environment.NewLine,reply.Addresses??[]);
            AuthorizedViewerList.Refresh(devices,state);
            if(reply.Code is not null){code.Text=reply.Code;expires=DateTimeOffset.UtcNow.AddMinutes(5);}
            // A code received at time T stays until the first refresh at or after T+5 minutes (the
            // 2 s poll clears it within about 2 s of that). Disabling access or a revoke clears it
            // at once.
            if(!state.Enabled||DateTimeOffset.UtcNow>=expires||command=="revoke")code.Clear();
        }catch(Exception ex){
            if(!IsDisposed){
                status.Text=L.T("Serviciul nu răspunde: ")+ex.Message;
                TrayStatus(L.T("ValnoZa — serviciul nu răspunde"));
                if(command!="status")MessageBox.Show(this,ex.Message,"ValnoZa");
            }
        }
        finally{busy=false;}
    }
    void ShowActivation()
    {
        // Both callbacks throw on a failed reply, so the service error reaches the dialog; the key
        // path sends "license:" plus the entered value, the trial path "license-trial".
        using(var dialog=new HostActivationDialog(async value=>{
            var reply=await ServiceControlClient.Call("license:"+value);
            if(!reply.Ok)throw new InvalidOperationException(reply.Error);
        },async()=>{
            var reply=await ServiceControlClient.Call("license-trial");
            if(!reply.Ok)throw new InvalidOperationException(reply.Error);
        })){
            dialog.ShowDialog(this);
            // Runs after the modal dialog closes and is not awaited.
            UpdateState("status");
        }
    }
    async Task ExportBrowserTrust()
    {
        // Unlike UpdateState this returns at once when busy instead of waiting; the save dialog
        // opens before busy is set, so polls keep running while the user picks a file.
        if(busy)return;
        using var dialog=new SaveFileDialog{
            Filter=L.T("Profil Apple (*.mobileconfig)|*.mobileconfig"),
            FileName="ValnoZa-"+Environment.MachineName+".mobileconfig"
        };
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        busy=true;
        try{
            var reply=await ServiceControlClient.Call("browser-prepare");
            // A failed reply or a missing BrowserTrust both throw, using the service error or a
            // fixed fallback message.
            var trust=(reply.Ok?reply.BrowserTrust:null)??
                throw new InvalidOperationException(reply.Error??L.T("Actualizează gazda pentru acces Safari."));
            File.WriteAllText(dialog.FileName,trust.Profile);
            // The profile's name and SHA-256 fingerprint are shown so the user can compare them on
            // the target device before trusting it.
            MessageBox.Show(this,L.T("Profilul public a fost salvat. Transferă-l pe dispozitivul tău Apple și verifică această amprentă înainte de a-i acorda încredere. Profilul se poate elimina din configurările dispozitivului.\n\n")+trust.Name+
                "\nSHA-256: "+trust.Sha256+L.T("\n\nInstalează profilul pe iPhone, apoi Configurări → General → Informații → Configurări încredere certificate. Activează numai acest certificat ValnoZa.\n\nFolosește adresa HTTPS a gazdei prin NetBird. Cheia privată rămâne protejată pe gazdă. Fă un backup nou cu versiunea actualizată a instrumentului de backup."),
                L.T("Certificat Safari pregătit"),MessageBoxButtons.OK,MessageBoxIcon.Information);
        }catch(Exception ex){
            MessageBox.Show(this,ex.Message,L.T("Certificat Safari"),MessageBoxButtons.OK,MessageBoxIcon.Error);
        }finally{busy=false;}
    }
}
