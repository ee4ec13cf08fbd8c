/*
 * Holds process-wide licence status on top of HostLicense. Initialize derives the machine id from
 * the hashed MachineGuid, loads the trusted key from an embedded resource, runs a local check, and
 * starts a loop. That loop renews online on its first pass and every 360th minute after, and
 * checks locally in the other minutes. CheckLocal publishes the expiry, a tick-count deadline and
 * Message; Valid reads them without locking. gate serialises network calls and local checks.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
namespace RemotePC;
static class HostLicenseRuntime
{
    static readonly object gate = new(); static readonly HttpClient http = new(); static HostLicense? license; static long expires, deadline, lastUtc;
    /// <summary>
    /// Valid needs both the wall-clock expiry and the monotonic tick deadline to lie ahead, so
    /// changing the system clock alone cannot extend it. It returns false when the clock is more
    /// than 300 seconds behind the last seen time, and otherwise moves lastUtc forward.
    /// </summary>
    internal static string Message { get; private set; } = L.T("Se verifică licența…"); internal static bool Valid { get { var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds(); var last=Interlocked.Read(ref lastUtc); if(now+300<last)return false; if(now>last)Interlocked.Exchange(ref lastUtc,now); return now<Interlocked.Read(ref expires)&&Environment.TickCount64<Interlocked.Read(ref deadline); } }
    internal static void Initialize(string directory)
    {
        // The machine id is the lowercase hex SHA-256 of MachineGuid.
        using var registry=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); var guid=registry?.GetValue("MachineGuid") as string; if(string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException(L.T("Identificatorul Windows nu este disponibil.")); var machine=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guid))).ToLowerInvariant();
        // Because counter starts at 0, the first pass renews; passes 360, 720 and so on renew
        // again.
        using var stream=typeof(HostLicenseRuntime).Assembly.GetManifestResourceStream("ValnoZa.LicensePublicKey") ?? throw new InvalidOperationException(L.T("Cheia de verificare lipsește.")); using var reader=new StreamReader(stream); license=new(directory,reader.ReadToEnd(),machine,http); CheckLocal(); _=Task.Run(async()=>{ var counter=0; while(true){ if(counter++%360==0)Renew(); else lock(gate)CheckLocal(); await Task.Delay(TimeSpan.FromMinutes(1)); }});
    }
    /// <summary>
    /// Blocks the calling thread until the server answers. Failures reach the caller, which shows
    /// the message.
    /// </summary>
    internal static void Activate(string code) { lock(gate){ license!.Contact(code).GetAwaiter().GetResult(); CheckLocal(); }}
    internal static void StartTrial() { lock(gate){ license!.Contact(null,default,true).GetAwaiter().GetResult(); CheckLocal(); }}
    /// <summary>
    /// Renewal errors are swallowed, and the local check alone then decides the status.
    /// </summary>
    private static void Renew() { lock(gate){ try{ license!.Contact(null).GetAwaiter().GetResult(); }catch{} CheckLocal(); } }
    /// <summary>
    /// With 3600 seconds left, the deadline is the tick count plus 3,600,000 ms. With 90000 seconds
    /// left, the trial shows ceil(1.04) = 2 days. On any failure, expires becomes 0, which makes
    /// Valid false.
    /// </summary>
    private static void CheckLocal() { try{ var lease=license!.Check(); var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds(); Interlocked.Exchange(ref expires,lease.Expires); Interlocked.Exchange(ref deadline,Environment.TickCount64+Math.Max(0,lease.Expires-now)*1000); Interlocked.Exchange(ref lastUtc,now); Message=lease.Trial?L.T("Probă gratuită — zile rămase: ")+Math.Max(0,(int)Math.Ceiling((lease.Expires-now)/86400.0)).ToString():L.T("Licență activă.");}catch{ Interlocked.Exchange(ref expires,0); Message=L.T("Activează licența sau reînnoiește verificarea online."); }}
    /// <summary>
    /// Throws with status 402 and the current Message.
    /// </summary>
    internal static void Require() { if(!Valid) throw new AccessException(402,Message); }
}
/// <summary>
/// Lets the user enter an activation code and, when a trial callback is given, start a trial. The
/// panel is disabled during each call; success closes the dialog with OK, and a failure shows the
/// exception message.
/// </summary>
sealed class HostActivationDialog:Form
{
    internal HostActivationDialog(Func<string,Task> activate, Func<Task>? trial=null) { Text=L.T("ValnoZa — activarea gazdei"); Width=600; Height=340; StartPosition=FormStartPosition.CenterParent; var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(20)}; var input=new TextBox{Width=520,PlaceholderText=L.T("Codul de activare CL-…")}; var message=new Label{AutoSize=true,MaximumSize=new(520,80),Text=L.T("Activarea este necesară înainte de pornirea accesului remote.")}; var button=new Button{Text=L.T("Activează"),AutoSize=true}; panel.Controls.Add(message); panel.Controls.Add(input); panel.Controls.Add(button); Controls.Add(panel); button.Click+=async(_,_)=>{panel.Enabled=false;try{await activate(input.Text.Trim());DialogResult=DialogResult.OK;Close();}catch(Exception exception){message.Text=exception.Message;}finally{panel.Enabled=true;}};if(trial!=null){var startTrial=new Button{Text=L.T("Începe proba gratuită de 14 zile"),AutoSize=true};panel.Controls.Add(startTrial);panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new(520,80),Text=L.T("Necesită internet la activare. Proba este disponibilă o singură dată pentru acest PC. După expirare este necesar un cod.")});startTrial.Click+=async(_,_)=>{panel.Enabled=false;try{await trial();DialogResult=DialogResult.OK;Close();}catch(Exception exception){message.Text=exception.Message;}finally{panel.Enabled=true;}};}}
}
