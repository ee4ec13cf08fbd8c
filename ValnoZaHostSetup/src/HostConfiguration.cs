/*
 * Moves the machine-wide Host install (service, its registry environment, firewall rules, the
 * per-machine autostart value and the ProgramData data folder) from the previous directory to the
 * destination, and can undo that move. CaptureSnapshot must run first: it checks the current state
 * and writes it as durable JSON, and every later step reloads and rechecks that record through
 * State. Apply migrates data and repoints everything at the destination's ValnoZa.exe.
 * BeforeRollback, RestoreSnapshot and AfterRollback put back the captured state in that order.
 * Each step also calls the matching step on the wrapped WindowsConfiguration, whose snapshot is
 * stored next to this one with a ".shell" suffix.
 */
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ValnoZa.Viewer.Setup;
/// <summary>
/// previous is the directory the Host runs from now, and destination is where Apply moves it; both
/// are stored in the snapshot and compared again in later calls.
/// </summary>
internal sealed class HostConfiguration(string previous, string destination) : IRecoverableConfiguration, IHostLifecycle, IDisposable {
 private readonly WindowsConfiguration shell=new();
 internal string Registered=>shell.Registered;
 internal string ViewerDirectory=>shell.ViewerDirectory;
 private static string Data=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ValnoZa-Service");
 private static string LegacyData=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"RemotePC-Service");
 /// <summary>
 /// Captured state: the service, its Environment multi-string and the Run value are null when they
 /// were absent, and each Identity is recorded only when its directory existed.
 /// </summary>
 internal record Snapshot(string Previous,string Destination,ServiceState? Service,string[]? Environment,string? Autostart,bool DataExisted,string? DataIdentity,bool LegacyExisted,string? LegacyIdentity,HostFirewall.Rule[] Rules);
 /// <summary>
 /// Path of the last snapshot written or restored; State falls back to it when no path is given.
 /// </summary>
 private string? snapshot; private const string RunKey=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
 private const string ServiceKey=@"SYSTEM\CurrentControlSet\Services\RemotePCHost";
 /// <summary>
 /// Always opens the 64-bit registry view, so the keys are the same whatever the bitness of the
 /// process.
 /// </summary>
 private static RegistryKey Machine=>RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
 /// <summary>
 /// Picks RemotePC.exe when the directory contains it, otherwise ValnoZa.exe, so the current
 /// executable is found under either name.
 /// </summary>
 internal static string Exe(string directory)=>Path.Combine(directory,File.Exists(Path.Combine(directory,"RemotePC.exe"))?"RemotePC.exe":"ValnoZa.exe");
 public void CaptureSnapshot(string path){
  SafeFiles.ProtectedTree(Data);
  SafeFiles.ProtectedTree(LegacyData);
  // Both folders existing would make the migration in Apply ambiguous, so capture stops before
  // anything is recorded.
  if(Directory.Exists(Data)&&Directory.Exists(LegacyData))throw new IOException("Both Host data directories exist; preserve identities and stop.");
  var service=HostService.Read();
  HostService.Validate(service,[Exe(previous)]);
  // Holding a read handle that shares only reads blocks writes to the executable while its
  // signature is checked.
  if(service is not null){using var _=new FileStream(Exe(previous),FileMode.Open,FileAccess.Read,FileShare.Read);new Authenticode().VerifyEngine(Exe(previous));}
  using var machine=Machine;using var serviceKey=machine.OpenSubKey(ServiceKey);using var autostartKey=machine.OpenSubKey(RunKey);
  object? env=serviceKey?.GetValue("Environment");object? value=autostartKey?.GetValue("RemotePC Status");
  // Any other registry value kind is rejected instead of being stored in the snapshot and then
  // written back wrongly.
  if(env is not null and not string[]||value is not null and not string)throw new IOException("Unexpected Host configuration value type.");
  // A Run value is accepted only if it is exactly the quoted previous executable followed by "
  // --service-console --tray".
  var autostart=value as string;if(autostart is not null&&autostart!="\""+Exe(previous)+"\" --service-console --tray")throw new IOException("Autostart belongs to a different command.");
  var rules=HostFirewall.Read(Exe(previous));
  var intent=new Snapshot(previous,destination,service,(string[]?)env,autostart,Directory.Exists(Data),Directory.Exists(Data)?SafeFiles.DirectoryIdentity(Data):null,Directory.Exists(LegacyData),Directory.Exists(LegacyData)?SafeFiles.DirectoryIdentity(LegacyData):null,rules);
  // The shell snapshot is written before this record, and the path is remembered only after both
  // writes succeed.
  shell.CaptureSnapshot(path+".shell");DurableJson.Write(path,intent);snapshot=path;
 }
 /// <summary>
 /// Every reload rechecks both stored directories against ViewerDirectory and requires the stored
 /// service to point at either executable name under Previous.
 /// </summary>
 private Snapshot State(string? path=null){var state=DurableJson.Read<Snapshot>(path??snapshot??throw new IOException("Missing Host intent."));
 SafeFiles.Destination(state.Previous,ViewerDirectory);SafeFiles.Destination(state.Destination,ViewerDirectory);
 HostService.Validate(state.Service,[Path.Combine(state.Previous,"ValnoZa.exe"),Path.Combine(state.Previous,"RemotePC.exe")]);return state;}
 public void Quiesce(){var state=State();HostService.Validate(HostService.Read(),[Exe(state.Previous)]);HostService.Stop();WaitClosed(state.Previous,state.Destination);}
 /// <summary>
 /// Polls every 100 ms and returns once no ValnoZa or RemotePC process runs from the given
 /// directories. It throws after 15 seconds and never ends a process.
 /// </summary>
 internal static void WaitClosed(params string[] directories){var clock=System.Diagnostics.Stopwatch.StartNew();
  while(true){bool open=false;foreach(var p in System.Diagnostics.Process.GetProcesses())using(p){
   // A matching process whose image path cannot be read counts as a failure, since it cannot be
   // ruled out.
   if(p.ProcessName is not("ValnoZa" or "RemotePC"))continue;string path=p.MainModule?.FileName??throw new IOException("Cannot identify running product.");
   if(directories.Contains(Path.GetDirectoryName(path),StringComparer.OrdinalIgnoreCase))open=true;}
   if(!open)return;if(clock.Elapsed>TimeSpan.FromSeconds(15))throw new IOException("Close Host windows/tray; no unrelated process will be terminated.");Thread.Sleep(100);}
 }
 public void Apply(string target,string old,string language){
  var state=State();if(target!=state.Destination||old!=state.Previous)throw new IOException("Host transaction destination changed.");
  // When Data already existed, it must still be the same directory that was captured.
  if(state.DataExisted&&(!Directory.Exists(Data)||SafeFiles.DirectoryIdentity(Data)!=state.DataIdentity))throw new IOException("Existing Host data identity changed.");
  // A legacy folder at capture means Data was absent then, so Data must still be missing and the
  // legacy identity unchanged before the folder is moved to Data.
  if(state.LegacyExisted){if(Directory.Exists(Data)||SafeFiles.DirectoryIdentity(LegacyData)!=state.LegacyIdentity)throw new IOException("Host data migration identity changed.");DurableJson.MoveDirectory(LegacyData,Data);}
  // When neither folder existed, Data is created here with its restricted ACL.
  if(!Directory.Exists(Data))ProtectPrivate(Data);SafeFiles.ProtectedTree(Data);
  HostService.Validate(HostService.Read(),[Path.Combine(state.Previous,"ValnoZa.exe"),Path.Combine(state.Previous,"RemotePC.exe")]);
  HostService.Set(Path.Combine(target,"ValnoZa.exe"),state.Service);using var machine=Machine;using var key=machine.OpenSubKey(ServiceKey,true)??throw new IOException("Missing Host service registry.");
  // Removes every DOTNET_BUNDLE_EXTRACT_BASE_DIR entry and appends one that points at Data\bundle.
  // For example, ["A=1","DOTNET_BUNDLE_EXTRACT_BASE_DIR=X"] becomes
  // ["A=1","DOTNET_BUNDLE_EXTRACT_BASE_DIR=<Data>\bundle"].
  key.SetValue("Environment",(state.Environment??[]).Where(x=>!x.StartsWith("DOTNET_BUNDLE_EXTRACT_BASE_DIR=",StringComparison.OrdinalIgnoreCase)).Append("DOTNET_BUNDLE_EXTRACT_BASE_DIR="+Path.Combine(Data,"bundle")).ToArray(),RegistryValueKind.MultiString);
  HostFirewall.Apply(state.Rules,Path.Combine(target,"ValnoZa.exe"));
  using var autostartKey=machine.CreateSubKey(RunKey);autostartKey.SetValue("RemotePC Status","\""+Path.Combine(target,"ValnoZa.exe")+"\" --service-console --tray");
  shell.Apply(target,old,language);
  // Starts a service that did not exist before, or one that was running at capture; a service that
  // was stopped stays stopped.
  if(state.Service is null||state.Service.Running)HostService.Start();
 }
 public void Remove(string target){var state=State();if(target!=state.Destination)throw new IOException("Uninstall target changed.");
  shell.Remove(target);}
 public void BeforeRollback(string path){
  // Unlike Quiesce, this also accepts a service that already points at the destination, because
  // Apply may have run partly or fully.
  var state=State(path);HostService.Validate(HostService.Read(),[Path.Combine(state.Previous,"ValnoZa.exe"),Path.Combine(state.Previous,"RemotePC.exe"),Path.Combine(state.Destination,"ValnoZa.exe")]);
  HostService.Stop();WaitClosed(state.Previous,state.Destination);
 }
 public void RestoreSnapshot(string path) {
  var s=State(path);snapshot=path;HostFirewall.Restore(s.Rules,Path.Combine(s.Destination,"ValnoZa.exe"));
  using var m=Machine;using var run=m.CreateSubKey(RunKey);
  if(s.Autostart is null)run.DeleteValue("RemotePC Status",false);else run.SetValue("RemotePC Status",s.Autostart);
  if(s.Service is null)HostService.Delete();else{if(HostService.Read()is null)throw new IOException("Original service missing; refusing to invent configuration.");
   // Takes the text between the opening quote and the next quote of the stored command line. For
   // example, "\"C:\A\RemotePC.exe\" --x" gives C:\A\RemotePC.exe.
   HostService.Set(s.Service.BinaryPath.Substring(1,s.Service.BinaryPath.IndexOf('"',1)-1),s.Service);
   using var key=m.OpenSubKey(ServiceKey,true)??throw new IOException("Service missing.");
   if(s.Environment is null)key.DeleteValue("Environment",false);else key.SetValue("Environment",s.Environment,RegistryValueKind.MultiString);}
  // Reverses the migration: the folder at Data must be the captured legacy directory before it is
  // moved back.
  if(s.LegacyExisted&&!Directory.Exists(LegacyData)){if(!Directory.Exists(Data)||SafeFiles.DirectoryIdentity(Data)!=s.LegacyIdentity)throw new IOException("Cannot safely restore original Host data.");
   SafeFiles.ProtectedTree(Data);DurableJson.MoveDirectory(Data,LegacyData);}
  if(s.DataExisted&&(!Directory.Exists(Data)||SafeFiles.DirectoryIdentity(Data)!=s.DataIdentity))throw new IOException("Original Host data identity no longer matches.");
  if(s.LegacyExisted&&(!Directory.Exists(LegacyData)||SafeFiles.DirectoryIdentity(LegacyData)!=s.LegacyIdentity))throw new IOException("Original legacy Host data identity no longer matches.");
  shell.RestoreSnapshot(path+".shell");
 }
 /// <summary>
 /// Started only after the restore finishes, and only if the service was running at capture.
 /// </summary>
 public void AfterRollback(string path) {if(State(path).Service?.Running??false)HostService.Start();}
 public void FinishUninstall(string path){var state=State(path);HostService.Validate(HostService.Read(),[Path.Combine(state.Previous,"ValnoZa.exe"),Path.Combine(state.Previous,"RemotePC.exe")]);HostService.Stop();HostService.Delete();HostFirewall.Remove(state.Rules);
  // The Run value is deleted only if it is absent or still equals the captured command.
  using var machine=Machine;using var key=machine.OpenSubKey(RunKey,true);object? value=key?.GetValue("RemotePC Status");if(value is not null&&!Equals(value,state.Autostart))throw new IOException("Autostart changed during uninstall; refusing removal.");key?.DeleteValue("RemotePC Status",false);}
 /// <summary>
 /// Uses the snapshot path remembered by CaptureSnapshot or RestoreSnapshot.
 /// </summary>
 public void Rollback() {var path=snapshot??throw new IOException("No snapshot");BeforeRollback(path);RestoreSnapshot(path);AfterRollback(path);}
 /// <summary>
 /// The ACL drops all inherited entries, and the owner is set to the Administrators group.
 /// </summary>
 private static void ProtectPrivate(string path){SafeFiles.NoLinks(path);var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
  // LocalSystem and Administrators get full control, which is inherited by subfolders and files;
  // the directory is created with this ACL.
  foreach(var sid in new[]{"S-1-5-18","S-1-5-32-544"})security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  security.CreateDirectory(path);
 }
 public void Dispose()=>shell.Dispose();
}
