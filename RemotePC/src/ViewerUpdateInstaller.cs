/*
 * Installs a new viewer version in three stages, coordinated across processes by a machine-wide
 * mutex and a per-job state.json. The elevated prepare stage copies the ZIP and checks its hash.
 * It extracts and tests a candidate directory, copies the current install into a runner directory,
 * registers a boot-time recovery task, and starts the runner. The runner's apply stage waits for
 * the viewer to close, swaps the directories, and records the outcome. Recovery restores the
 * backup directory if an apply was interrupted. Watch polls the state and reopens the viewer, and
 * SelfTest is the startup check the candidate must pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sys=System.Windows.Forms;

namespace RemotePC {

	/// <summary>
	/// Persisted job status: Phase, the package version and a user-facing message.
	/// </summary>
	sealed record ViewerUpdateState(string Phase,string Version,string Message);
	static class ViewerUpdateInstaller {
		internal const string MutexName=@"Global\RemotePC-ViewerUpdateTransaction";
		internal static string InstallDirectory=>InstallLocations.Get(viewer:true);
		internal static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"ValnoZa Viewer Updates");
		/// <summary>
		/// The id must be exactly 32 hex digits (Guid "N" format), so it can never add separators
		/// or ".." to the job path.
		/// </summary>
		internal static string Job(string id)=>Guid.TryParseExact(id,"N",out _)?Path.Combine(Root,id):throw new ArgumentException(L.T("Identificator de actualizare invalid."));
		internal static bool IsInstalledViewer=>Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(InstallDirectory,StringComparison.OrdinalIgnoreCase);
		/// <summary>
		/// Returns null when no state has been written yet; files over 16 KiB are rejected before
		/// they are deserialized.
		/// </summary>
		internal static ViewerUpdateState? ReadState(string id){string file=Path.Combine(Job(id),"state.json");if(!File.Exists(file))return null;if(new FileInfo(file).Length>16*1024)throw new InvalidDataException(L.T("Stare de actualizare invalidă."));return JsonSerializer.Deserialize<ViewerUpdateState>(File.ReadAllBytes(file));}
		/// <summary>
		/// Writes to a .tmp file, flushes it to disk, then replaces state.json, so a reader sees
		/// either the whole old state or the whole new one.
		/// </summary>
		static void WriteState(string id,string phase,string version,string message){string file=Path.Combine(Job(id),"state.json");using(var fs=new FileStream(file+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){fs.Write(JsonSerializer.SerializeToUtf8Bytes(new ViewerUpdateState(phase,version,message)));fs.Flush(true);}File.Move(file+".tmp",file,true);}
		/// <summary>
		/// recovery_required is deliberately not terminal, so the boot task still retries it.
		/// </summary>
		internal static bool Terminal(string phase)=>phase is "succeeded" or "rolled_back" or "failed";
		/// <summary>
		/// CreateNew makes the copy fail if the destination already exists. The 512 MiB limit is
		/// checked up front and again while reading, in case the source grows during the copy.
		/// </summary>
		internal static void CopyArchive(string source,string destination){
			using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
			if(input.Length<=0||input.Length>512L*1024*1024)throw new InvalidDataException(L.T("Pachet ZIP gol sau prea mare (maximum 512 MiB)."));
			using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);
			byte[] buffer=new byte[65536];long copied=0;int read;
			while((read=input.Read(buffer))>0){copied+=read;if(copied>512L*1024*1024)throw new InvalidDataException(L.T("Pachet ZIP prea mare."));output.Write(buffer,0,read);}output.Flush(true);
		}
		/// <summary>
		/// Uppercase 64-character SHA-256 hex of the file contents.
		/// </summary>
		internal static string Hash(string file){using var fs=File.OpenRead(file);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));}
		/// <summary>
		/// Copies only top-level *.dpapi files, each at most 24 MiB, then writes files.json mapping
		/// each file name to the SHA-256 of its copy.
		/// </summary>
		internal static void BackupProfile(string directory,string destination){
			UpdatePackage.NoLinks(directory);Directory.CreateDirectory(destination);
			var hashes=new Dictionary<string,string>();
			foreach(string file in Directory.EnumerateFiles(directory,"*.dpapi",SearchOption.TopDirectoryOnly)){
				string target=Path.Combine(destination,Path.GetFileName(file));
				using var from=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);
				if(from.Length>24*1024*1024)throw new IOException(L.T("Profilul este prea mare pentru backup."));
				using(var to=new FileStream(target,FileMode.CreateNew)){from.CopyTo(to);to.Flush(true);}
				hashes[Path.GetFileName(file)]=Hash(target);
			}
			File.WriteAllBytes(Path.Combine(destination,"files.json"),JsonSerializer.SerializeToUtf8Bytes(hashes));
		}
		/// <summary>
		/// Refuses a reparse-point parent and any links inside an existing directory. It then
		/// replaces the ACL: inheritance is cut without copying inherited rules, Administrators
		/// become owner, Administrators and SYSTEM get full control, and Users get read/execute,
		/// all inherited by children.
		/// </summary>
		static void ProtectedDirectory(string directory){
			if((File.GetAttributes(Path.GetDirectoryName(directory)!)&FileAttributes.ReparsePoint)!=0)throw new IOException(L.T("Directorul de instalare nu poate fi un link."));
			if(Directory.Exists(directory))UpdatePackage.NoLinks(directory);
			Directory.CreateDirectory(directory);
			var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);
			var admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
			var system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
			var users=new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null);
			acl.SetOwner(admins);foreach(var sid in new[]{admins,system})acl.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
			acl.AddAccessRule(new FileSystemAccessRule(users,FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
			new DirectoryInfo(directory).SetAccessControl(acl);
		}
		/// <summary>
		/// The full path and no shell mean the exe is never resolved through PATH. Each argument
		/// goes into ArgumentList, which quotes it individually.
		/// </summary>
		internal static ProcessStartInfo ChildStartInfo(string exe,params string[] args){
			exe=Path.GetFullPath(exe);
			var si=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(exe)!};
			foreach(string arg in args)si.ArgumentList.Add(arg);
			return si;
		}
		static Process Start(string exe,params string[] args)=>Process.Start(ChildStartInfo(exe,args))??throw new IOException(L.T("Procesul de actualizare nu a pornit."));
		/// <summary>
		/// Waits 30 s for schtasks, killing it on timeout; a nonzero exit code is an error.
		/// </summary>
		static void TaskCommand(params string[] args){using var process=Start(Path.Combine(Environment.SystemDirectory,"schtasks.exe"),args);if(!process.WaitForExit(30000)){process.Kill();throw new IOException(L.T("Windows nu a răspuns la pregătirea recuperării."));}if(process.ExitCode!=0)throw new IOException(L.T("Windows nu a putut pregăti recuperarea actualizării."));}
		/// <summary>
		/// Errors are ignored, for example when the task was already removed.
		/// </summary>
		static void DeleteTask(string id){try{TaskCommand("/Delete","/TN","RemotePC-ViewerRecovery-"+id,"/F");}catch{}}
		/// <summary>
		/// The apply and recover stages must run from Job(id)\runner, the copy made during prepare,
		/// so they never run from the directory being swapped.
		/// </summary>
		static void RequireRunner(string id){string expected=Path.Combine(Job(id),"runner");if(!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new IOException(L.T("Actualizatorul nu rulează din directorul protejat."));UpdatePackage.NoLinks(Root);}
		/// <summary>
		/// args[0] selects the stage and args[1] is the job id. Prepare also takes the ZIP path and
		/// its expected SHA-256.
		/// </summary>
		internal static void Run(string[] args){
			// prepared marks that a job directory exists, so the catch block may write a failure
			// state into it.
			string? id=null;bool locked=false,prepared=false;using var mutex=new Mutex(false,MutexName);
			try{
				if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException(L.T("Actualizarea necesită confirmarea administratorului Windows."));
				if(args.Length<2)throw new ArgumentException();id=args[1];Job(id);
				// Candidatul cu runner este pregătit manual, înainte de închiderea Viewerului.
				try{locked=mutex.WaitOne(args[0]=="--viewer-update-prepare"?TimeSpan.Zero:TimeSpan.FromSeconds(90));}catch(AbandonedMutexException){locked=true;}
				if(!locked)throw new IOException(L.T("O altă instalare Viewer este în curs."));
				if(args[0]=="--viewer-update-prepare"&&args.Length==4){
					if(!IsInstalledViewer)throw new IOException(L.T("Instalează mai întâi Viewerul folosind kitul de instalare."));
					ProtectedDirectory(Root);if(Directory.Exists(Job(id)))throw new IOException(L.T("Identificator de actualizare deja folosit."));
					ProtectedDirectory(Job(id));prepared=true;WriteState(id,"preparing","",L.T("Verific pachetul și pregătesc copia de siguranță…"));
					string package=Path.Combine(Job(id),"package.zip");CopyArchive(args[2],package);
					// Re-hashing the copy inside the protected job directory catches any change to
					// the source after the hash was confirmed.
					if(args[3].Length!=64||!Hash(package).Equals(args[3],StringComparison.OrdinalIgnoreCase))throw new IOException(L.T("Pachetul s-a schimbat după confirmare. Selectează-l din nou."));
					var manifest=UpdatePackage.ReadArchive(package,null,null,true);
					UpdatePackage.RequireNewer(manifest,typeof(ViewerUpdateInstaller).Assembly.GetName().Version,true);
					// The candidate is a sibling of the install directory, e.g.
					// <install>.candidate-<id>, which Swap later moves into place.
					string tempInstall=InstallDirectory+".candidate-"+id;
					if(Directory.Exists(tempInstall))throw new IOException(L.T("Directorul de pregătire există deja."));
					UpdatePackage.ReadArchive(package,tempInstall,null,true);
					ProtectedDirectory(tempInstall);
					ValidateCandidate(tempInstall,manifest.Version);
					string runner=Path.Combine(Job(id),"runner");UpdateInstaller.CopyTree(InstallDirectory,runner);
					string selfPath=Path.Combine(runner,"ValnoZa.exe");
					// The task runs this job's recovery as SYSTEM at every Windows start, until
					// DeleteTask removes it.
					TaskCommand("/Create","/TN","RemotePC-ViewerRecovery-"+id,"/SC","ONSTART","/RU","SYSTEM","/RL","HIGHEST","/TR",$"\"{selfPath}\" --viewer-update-recover {id}","/F");
					WriteState(id,"ready",manifest.Version,L.T("Pachet verificat. Aștept închiderea Viewerului…"));
					// The handle is disposed immediately without waiting, so this process returns
					// and releases the mutex that the apply stage waits up to 90 s for.
					using(Start(selfPath,"--viewer-update-apply",id)){} // Nu e wait: părintele trebuie să închidă mutexul.
					return;
				}
				if(args.Length!=2||args[0] is not("--viewer-update-apply"or"--viewer-update-recover"))throw new ArgumentException(L.T("Comandă de actualizare invalidă."));
				RequireRunner(id);prepared=true;var state=ReadState(id)??throw new IOException(L.T("Starea actualizării lipsește."));
				// A boot-time recovery that finds a finished job only removes its task.
				if(Terminal(state.Phase)){DeleteTask(id);return;}
				if(args[0]=="--viewer-update-recover"){
					EnsureViewerClosed(TimeSpan.FromSeconds(10));
					// Restore returns false when no backup exists, meaning the swap never began
					// and the old install is untouched.
					bool restored=Restore(InstallDirectory,id);
					WriteState(id,restored?"rolled_back":"failed",state.Version,restored?L.T("Actualizare întreruptă. Versiunea veche a fost restaurată."):L.T("Actualizare întreruptă înainte de instalare. Viewerul existent a fost păstrat."));
					DeleteTask(id);return;
				}
				if(state.Phase!="ready")throw new IOException(L.T("Actualizarea nu este pregătită."));
				EnsureViewerClosed(TimeSpan.FromSeconds(90));string candidate=InstallDirectory+".candidate-"+id;
				// The candidate is verified again here, because it sat on disk between the prepare
				// and apply stages.
				var verified=UpdatePackage.VerifyDirectory(candidate,null,true);
				UpdatePackage.RequireNewer(verified,typeof(ViewerUpdateInstaller).Assembly.GetName().Version,true);
				WriteState(id,"installing",verified.Version,L.T("Instalez Viewerul. Lista de calculatoare rămâne pe acest cont Windows…"));
				Swap(InstallDirectory,id,()=>ValidateCandidate(InstallDirectory,verified.Version));
				WriteState(id,"succeeded",verified.Version,L.T("Viewer actualizat la ")+verified.Version+L.T(". Lista și setările au fost păstrate."));
				DeleteTask(id);return;
			}catch(Exception ex){
				// The failure is classified as rolled_back for UpdateRolledBackException,
				// recovery_required if a backup directory still exists, and otherwise failed. The
				// boot task is kept only in the backup case, so a restart can restore it.
				if(prepared&&id is not null){try{WriteState(id,ex is UpdateRolledBackException?"rolled_back":Directory.Exists(InstallDirectory+".backup-"+id)?"recovery_required":"failed",ReadState(id)?.Version??"",ex.Message+(Directory.Exists(InstallDirectory+".backup-"+id)?L.T(" Recuperarea va reîncerca la restartul Windows."):""));if(!Directory.Exists(InstallDirectory+".backup-"+id))DeleteTask(id);}catch{}}
				Environment.ExitCode=1;
			}finally{if(locked)mutex.ReleaseMutex();}
		}
		/// <summary>
		/// Polls every 250 ms for processes of that name whose main module is the installed exe.
		/// This process is skipped, and processes whose module can't be read are ignored. The
		/// method throws once the timeout has elapsed.
		/// </summary>
		static void EnsureViewerClosed(TimeSpan timeout){
			var timer=Stopwatch.StartNew();
			while(true){
				bool found=false;
				foreach(var process in Process.GetProcessesByName("ValnoZa")){using(process){if(process.Id==Environment.ProcessId)continue;try{if(process.MainModule?.FileName?.Equals(Path.Combine(InstallDirectory,"ValnoZa.exe"),StringComparison.OrdinalIgnoreCase)==true)found=true;}catch(InvalidOperationException){continue;}catch(System.ComponentModel.Win32Exception){continue;}}}
				if(!found)return;if(timer.Elapsed>timeout)throw new IOException(L.T("Viewerul este încă deschis. Închide-l și pe celelalte conturi Windows și încearcă din nou."));Thread.Sleep(250);
			}
		}
		static void ValidateCandidate(string directory,string version){
			// Verificarea completă (inclusiv fiecare fișier) rulează în procesul actualizatorului;
			// noul Viewer trebuie să pornească și să execute testele interne.
			if(UpdatePackage.VerifyDirectory(directory,null,true).Version!=version||System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(directory,"ValnoZa.dll")).Version?.ToString(3)!=version)throw new InvalidDataException(L.T("Versiunea programului nu corespunde pachetului."));
			// A self-test running longer than 45 s is killed and counts as a failure, as does a
			// nonzero exit code.
			using var process=Start(Path.Combine(directory,"ValnoZa.exe"),"--viewer-update-self-test");
			if(!process.WaitForExit(45000)){process.Kill();process.WaitForExit(5000);throw new IOException(L.T("Noua versiune nu a terminat verificarea de pornire."));}
			if(process.ExitCode!=0)throw new IOException(L.T("Noua versiune nu a trecut verificarea de pornire."));
		}
		/// <summary>
		/// The install directory moves to the backup, then the candidate moves to the install path,
		/// then check runs. Any failure after the backup exists restores it and throws
		/// UpdateRolledBackException. A sharing or lock violation (Win32 32/33) before that, when
		/// the first move fails, becomes a message that the existing version was kept.
		/// </summary>
		internal static void Swap(string install,string id,Action check){
			if(!Guid.TryParseExact(id,"N",out _))throw new ArgumentException();
			string candidate=install+".candidate-"+id,backup=install+".backup-"+id;
			if(Directory.Exists(backup))throw new IOException(L.T("Backupul acestei actualizări există deja."));
			UpdatePackage.NoLinks(install);UpdatePackage.NoLinks(candidate);
			try{Directory.Move(install,backup);Directory.Move(candidate,install);check();}
			catch(Exception ex)when(Directory.Exists(backup)){Restore(install,id);throw new UpdateRolledBackException(ex);}
			catch(IOException ex)when((ex.HResult&0xffff) is 32 or 33){throw new IOException(L.T("Folderul Viewer este folosit de un alt proces: ")+install+L.T(". Închide ferestrele Viewer și încearcă din nou. Versiunea existentă a fost păstrată."),ex);}
		}
		/// <summary>
		/// A partly installed directory is moved aside under a unique
		/// .failed-&lt;id&gt;-&lt;guid&gt; name rather than deleted, and then the backup becomes
		/// the install again.
		/// </summary>
		internal static bool Restore(string install,string id){
			if(!Guid.TryParseExact(id,"N",out _))throw new ArgumentException();
			string backup=install+".backup-"+id;if(!Directory.Exists(backup))return false;
			UpdatePackage.NoLinks(backup);
			if(Directory.Exists(install)){UpdatePackage.NoLinks(install);Directory.Move(install,install+".failed-"+id+"-"+Guid.NewGuid().ToString("N"));}
			Directory.Move(backup,install);return true;
		}
		/// <summary>
		/// Runs from the runner directory and polls the state every 500 ms for up to 6 minutes.
		/// recovery_required ends the wait early but still counts as unfinished, so the user is
		/// told to restart. On success it reopens the installed viewer to show the result.
		/// </summary>
		internal static void Watch(string id){
			try{
				RequireRunner(id);Environment.CurrentDirectory=AppContext.BaseDirectory;var timer=Stopwatch.StartNew();
				ViewerUpdateState? state=null;
				while(timer.Elapsed<TimeSpan.FromMinutes(6)){state=ReadState(id);if(state is not null&&(Terminal(state.Phase)||state.Phase=="recovery_required"))break;Thread.Sleep(500);}
				if(state is null||!Terminal(state.Phase))throw new IOException(L.T("Actualizarea nu a confirmat finalizarea. Repornește Windows pentru recuperarea automată, apoi deschide Viewerul."));
				using(Start(Path.Combine(InstallDirectory,"ValnoZa.exe"),"--viewer-update-result",id)){}
			}catch(Exception ex){Sys.MessageBox.Show(ex.Message,L.T("ValnoZa — actualizare Viewer"),Sys.MessageBoxButtons.OK,Sys.MessageBoxIcon.Warning);}
		}
		/// <summary>
		/// Touches the icon handle, the trust key and the video runtime, and creates a window
		/// handle against a temporary directory under the install. A failure in any of these
		/// propagates out of this method. The temporary directory is removed even on failure.
		/// </summary>
		internal static void SelfTest(){
			ApplicationConfiguration.Initialize();
			string dir=Path.Combine(AppContext.BaseDirectory,".startup-check-"+Guid.NewGuid().ToString("N"));
			try{_ = AppBranding.Icon.Handle;_ = UpdatePackage.TrustKey;VideoRuntime.Ensure();using var w=new ClientWindow(dir,(_,_)=>Task.FromResult(PcReachability.Offline),null);_ = w.Handle;}
			finally{if(Directory.Exists(dir)){UpdatePackage.NoLinks(dir);Directory.Delete(dir,true);}}
			BrandingShortcuts.RefreshInstalled();
		}
	}
}
