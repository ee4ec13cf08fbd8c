/*
 * Installs an update as a transaction run under the SYSTEM account. A prepare pass copies the
 * current install to a runner folder, arms a boot-time recovery task and relaunches that copy to
 * apply the update. The apply pass verifies the job payload, builds a locked-down candidate folder
 * and self-tests it. It then swaps the candidate with the install folder through Swap, and the
 * service must confirm the new version through the health file that WriteHealth produces. Every
 * pass holds one global mutex and records progress as the job's phase, so an interrupted swap can
 * be restored from the backup folder on a later pass.
 */
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
namespace RemotePC;
internal static class UpdateInstaller
{
    internal static string HealthFile => Path.Combine(ServiceRuntime.DataDirectory, "update-health.json");
    internal static void WriteHealth()
    {
        // Writing a .tmp file and then moving it over the target means a reader sees either the
        // old or the new whole file. Version has three parts, for example 1.4.2, to match the
        // version strings StartAndCheck compares.
        File.WriteAllText(HealthFile+".tmp", JsonSerializer.Serialize(new { Version = typeof(UpdateInstaller).Assembly.GetName().Version!.ToString(3), Pid = Environment.ProcessId }));
        File.Move(HealthFile+".tmp", HealthFile, true);
    }
    /// <summary>
    /// Recreates every file under source at the same relative path under target, creating
    /// subfolders as needed; FileMode.CreateNew makes the copy throw if a destination file already
    /// exists.
    /// </summary>
    internal static void CopyTree(string source, string target)
    {
        UpdatePackage.NoLinks(source);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = File.OpenRead(file);
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
            input.CopyTo(output);
        }
    }
    /// <summary>
    /// Replaces the folder's ACL with a protected one that inherits nothing from its parent:
    /// Administrators own it and, with SYSTEM, get full control, while Users get read and execute
    /// only; the inheritance flags pass these rules to files copied in later.
    /// </summary>
    static void ApplyInstallerAcl(string directory)
    {
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(true, false);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        acl.SetOwner(administrators);
        foreach (var sid in new[]{administrators,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)})
            acl.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        new DirectoryInfo(directory).SetAccessControl(acl);
    }
    /// <summary>
    /// Runs a program from the Windows system directory rather than searching PATH, and adds each
    /// argument through ArgumentList so it is quoted on its own; a start failure, a run over 30
    /// seconds or a nonzero exit code throws IOException.
    /// </summary>
    static void Tool(string name, params string[] args)
    {
        var info=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,name)){UseShellExecute=false,CreateNoWindow=true};
        foreach(var arg in args)info.ArgumentList.Add(arg);
        using var p=Process.Start(info)??throw new IOException(L.T("Procesul de administrare nu a pornit."));
        if(!p.WaitForExit(30000)||p.ExitCode!=0)throw new IOException(L.T("Operația Windows a eșuat: ")+name);
    }
    /// <summary>
    /// Starts exe with the mode and job id and returns without waiting; disposing the Process
    /// object only releases the handle.
    /// </summary>
    static void Launch(string exe,string mode,string id)
    {
        var info=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true};
        info.ArgumentList.Add(mode);info.ArgumentList.Add(id);
        using var _=Process.Start(info)??throw new IOException(L.T("Updater indisponibil."));
    }
    internal static void Run(string mode,string id)
    {
        // Only the SYSTEM account may run a pass; any other caller gets exit code 5 and nothing is
        // touched.
        if(!WindowsIdentity.GetCurrent().IsSystem){Environment.ExitCode=5;return;}
        var job=HostUpdates.JobPath(HostUpdates.Root,id);
        var install=HostUpdates.InstallDirectory;
        // For install folder X and job id 42 these are X.candidate-42 and X.backup-42, siblings of
        // X, which Swap requires so each Directory.Move stays within one parent.
        var candidate=install+".candidate-"+id;var backup=install+".backup-"+id;
        var recovery="RemotePC-UpdateRecovery-"+id;
        // The owns flag makes the finally release the mutex only if this pass acquired it.
        using var mutex=new Mutex(false,@"Global\RemotePC-UpdateTransaction");
        var owns=false;
        try
        {
            // An abandoned mutex means the previous holder died mid-pass; it is taken as owned so
            // recovery can proceed.
            try{owns=mutex.WaitOne(TimeSpan.FromSeconds(90));}catch(AbandonedMutexException){owns=true;}
            if(!owns)throw new IOException(L.T("Alt updater rulează."));
            UpdatePackage.NoLinks(HostUpdates.Root);
            var state=HostUpdates.ReadState(job);
            if(mode=="--prepare-update")
            {
                if(state.Phase!="installing")return;
                UpdatePackage.RequireNewer(UpdatePackage.VerifyDirectory(Path.Combine(job,"payload")),typeof(UpdateInstaller).Assembly.GetName().Version!);
                var runner=Path.Combine(job,"runner");
                // The install is copied to the job's runner folder so that later passes run from
                // outside the folder Swap moves.
                CopyTree(install,runner);
                var exe=Path.Combine(runner,"ValnoZa.exe");
                // The ONSTART task runs the runner copy with --recover-update as SYSTEM at boot,
                // so a reboot during the swap still reaches the recovery branch; /F replaces a
                // task with the same name.
                Tool("schtasks.exe","/Create","/TN",recovery,"/SC","ONSTART","/RU","SYSTEM","/RL","HIGHEST","/TR",$"\"{exe}\" --recover-update {id}","/F");
                // CreateNew makes a second prepare for the same job throw here instead of
                // launching again, and Flush(true) puts the marker on disk.
                using(var stream=new FileStream(Path.Combine(job,"recovery-armed"),FileMode.CreateNew,FileAccess.Write)){stream.Write(System.Text.Encoding.ASCII.GetBytes(id));stream.Flush(true);}
                Launch(exe,"--apply-update",id);return;
            }
            // A succeeded or rolled_back job, or a failed one with no backup to restore, only has
            // its boot task removed; a failed job that still has a backup falls through.
            if(state.Phase is "succeeded" or "rolled_back" || state.Phase=="failed" && !Directory.Exists(backup)){TryDeleteTask(recovery);return;}
            if(mode=="--recover-update")
            {
                StopInstalled();
                if(Directory.Exists(backup))Restore(install,backup);
                // The old version is expected after recovery, so no version is checked.
                StartAndCheck(null);HostUpdates.WriteState(job,state with{Phase="rolled_back",Message=L.T("Actualizare întreruptă; versiunea anterioară a fost repornită")});
                Audit(job,"update_recovered_after_interruption");TryDeleteTask(recovery);return;
            }
            if(mode!="--apply-update" || state.Phase!="installing")throw new InvalidOperationException();
            var next=UpdatePackage.VerifyDirectory(Path.Combine(job,"payload"));
            UpdatePackage.RequireNewer(next,typeof(UpdateInstaller).Assembly.GetName().Version!);
            // Leftover folders mean an earlier attempt did not finish; the pass refuses rather
            // than overwrite them.
            if(Directory.Exists(candidate)||Directory.Exists(backup))throw new IOException(L.T("O pregătire anterioară necesită recuperare."));
            // The ACL is set on the empty folder before copying so the copied files inherit it.
            Directory.CreateDirectory(candidate);ApplyInstallerAcl(candidate);CopyTree(Path.Combine(job,"payload"),candidate);
            // The copy is verified again so the files that will run are the ones checked.
            UpdatePackage.VerifyDirectory(candidate);
            var copied=AssemblyName.GetAssemblyName(Path.Combine(candidate,"ValnoZa.dll")).Version;
            if(copied?.ToString(3)!=next.Version)throw new InvalidDataException(L.T("Versiunea programului nu corespunde manifestului."));
            var test=new ProcessStartInfo(Path.Combine(candidate,"ValnoZa.exe"),"--update-self-test"){UseShellExecute=false,CreateNoWindow=true};
            // The new binary must start and pass its self-test within 30 seconds before the
            // running service is stopped; on timeout it is killed and briefly awaited so its files
            // in the candidate folder are released.
            using(var process=Process.Start(test)){if(!process!.WaitForExit(30000)){process.Kill();process.WaitForExit(5000);}if(!process.HasExited||process.ExitCode!=0)throw new IOException(L.T("Noua versiune nu trece verificarea de pornire."));}
            // The new version must report its own version through the health file; the rollback
            // restart accepts any version.
            Swap(install,candidate,backup,StopInstalled,()=>StartAndCheck(next.Version),()=>StartAndCheck(null));
            HostUpdates.WriteState(job,state with{Phase="succeeded",Version=next.Version,Message=L.T("Actualizare instalată; serviciul este disponibil")});
            Audit(job,"update_succeeded_"+next.Version);
            TryDeleteTask(recovery);
            // The backup is removed only after success is recorded; a failed delete is ignored.
            try { UpdatePackage.NoLinks(backup); Directory.Delete(backup,true); } catch {}
        }
        catch(Exception exception)
        {
            try
            {
                var current=HostUpdates.ReadState(job);
                // A rollback Swap already did gives rolled_back; a remaining backup means the
                // install may be half swapped, so the phase stays installing for the boot task to
                // retry; otherwise the job failed.
                var final=exception is UpdateRolledBackException?"rolled_back":Directory.Exists(backup)?"installing":"failed";
                if(Directory.Exists(backup))
                try{StopInstalled();Restore(install,backup);StartAndCheck(null);final="rolled_back";}catch{}
                HostUpdates.WriteState(job,current with{Phase=final,Message=L.T("Actualizarea a eșuat: ")+exception.Message+(final=="installing"?L.T(". Recuperarea va reîncerca la restart."):"")});
                Audit(job,"update_failure_"+exception.GetType().Name);
                // The boot task is kept only while recovery is still needed.
                if(final!="installing")TryDeleteTask(recovery);
            }
            catch{}
            Environment.ExitCode=1;
        }
        finally{if(owns)mutex.ReleaseMutex();}
    }
    /// <summary>
    /// Runs stop, two renames and startNew. On any failure it stops again, restores the backup if
    /// the first rename happened, starts the old version and throws UpdateRolledBackException,
    /// which Run records as rolled_back; if the rollback itself throws, that exception escapes
    /// instead.
    /// </summary>
    internal static void Swap(string install,string candidate,string backup,Action stop,Action startNew,Action startOld)
    {
        // The three paths must share one parent and differ, and backup must not exist yet, so no
        // move can land on an existing folder.
        if(Path.GetDirectoryName(install)!=Path.GetDirectoryName(candidate)||Path.GetDirectoryName(install)!=Path.GetDirectoryName(backup)||install==candidate||install==backup||candidate==backup||Directory.Exists(backup))throw new ArgumentException(L.T("Tranzacție invalidă."));
        UpdatePackage.NoLinks(install);UpdatePackage.NoLinks(candidate);
        try
        {
            stop();Directory.Move(install,backup);Directory.Move(candidate,install);startNew();
        }
        catch(Exception exception)
        {
            // backup exists only if the first move succeeded; before that the old install is still
            // in place.
            stop();if(Directory.Exists(backup))Restore(install,backup);startOld();
            throw new UpdateRolledBackException(exception);
        }
    }
    /// <summary>
    /// Deletes the current install folder if present and renames backup into its place, consuming
    /// the backup.
    /// </summary>
    internal static void Restore(string install,string backup)
    {
        UpdatePackage.NoLinks(backup);
        if(Directory.Exists(install)){UpdatePackage.NoLinks(install);Directory.Delete(install,true);}
        Directory.Move(backup,install);
    }
    /// <summary>
    /// Each log is written separately and errors are ignored, so auditing never changes a pass's
    /// outcome.
    /// </summary>
    static void Audit(string job,string action)
    {
        try{new AuditLog(job).Write(action,null,null);}catch{}
        try{new AuditLog(ServiceRuntime.DataDirectory).Write(action,null,null);}catch{}
    }
    static void TryDeleteTask(string name){try{Tool("schtasks.exe","/Delete","/TN",name,"/F");}catch{}}
    /// <summary>
    /// Stops the service, then kills other ValnoZa processes whose executable path equals the
    /// installed one, ignoring case; a process that cannot be inspected is skipped, and one still
    /// running 10 seconds after Kill aborts the pass.
    /// </summary>
    static void StopInstalled()
    {
        ServiceApi.Stop();
        var expected=Path.Combine(HostUpdates.InstallDirectory,"ValnoZa.exe");
        foreach(var process in Process.GetProcessesByName("ValnoZa"))
        using(process)
        {
            if(process.Id==Environment.ProcessId)continue;
            try
            {
                if(string.Equals(process.MainModule?.FileName,expected,StringComparison.OrdinalIgnoreCase))
                {process.Kill();if(!process.WaitForExit(10000))throw new IOException(L.T("ValnoZa nu s-a închis."));}
            }
            catch(InvalidOperationException){}
        }
    }
    /// <summary>
    /// Deletes the old health file first so only one written after this start counts. Within 45
    /// seconds the service must be running (state 4), the file's Pid must equal the service's
    /// process id and, unless version is null, its Version must match. The same state and pid must
    /// still hold 5 seconds later, catching an immediate crash or restart.
    /// </summary>
    static void StartAndCheck(string? version)
    {
        File.Delete(HealthFile);
        ServiceApi.Start();
        var started=System.Diagnostics.Stopwatch.StartNew();
        while(started.Elapsed<TimeSpan.FromSeconds(45))
        {
            var current=ServiceApi.Status();
            if(current.State==4&&File.Exists(HealthFile))
            try
            {
                // Sharing ReadWrite and Delete keeps the writer's replace unblocked; a partly
                // written file throws JsonException and the loop retries after 300 ms.
                using var stream=new FileStream(HealthFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
                using var document=JsonDocument.Parse(stream);if(document.RootElement.GetProperty("Pid").GetInt32()==current.Pid&&(version is null||document.RootElement.GetProperty("Version").GetString()==version)){Thread.Sleep(5000);var still=ServiceApi.Status();if(still.State==current.State&&still.Pid==current.Pid)return;}
            }
            catch(JsonException){}
            Thread.Sleep(300);
        }
        throw new IOException(L.T("Serviciul nu a confirmat pornirea noii versiuni."));
    }
}
internal static class ServiceApi
{
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern nint OpenSCManager(string? machine,string? database,uint access);
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern nint OpenService(nint manager,string name,uint access);
    [DllImport("advapi32.dll",SetLastError=true)]static extern bool QueryServiceStatusEx(nint service,int info,[Out] uint[] data,int size,out int needed);
    [DllImport("advapi32.dll",SetLastError=true)]
    static extern bool ControlService(nint service,uint control,[Out] uint[] status);
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool StartService(nint service,uint count,nint args);
    [DllImport("advapi32.dll")]static extern bool CloseServiceHandle(nint handle);
    /// <summary>
    /// Opens the manager with connect access and the service with query-status, start and stop
    /// rights, and closes both handles even when action throws.
    /// </summary>
    static T With<T>(Func<nint,T> action)
    {
        var manager=OpenSCManager(null,null,0x0001);if(manager==0)throw new System.ComponentModel.Win32Exception();
        try
        {
            var service=OpenService(manager,"RemotePCHost",0x0034);
            if(service==0)throw new System.ComponentModel.Win32Exception();
            try{return action(service);}finally{CloseServiceHandle(service);}
        }
        finally{CloseServiceHandle(manager);}
    }
    internal static (int State,int Pid) Status()
    {
        return With(service=>{
            // Nine 32-bit fields (36 bytes) form SERVICE_STATUS_PROCESS; element 1 is the current
            // state and element 7 the process id.
            var status=new uint[9];
            if(!QueryServiceStatusEx(service,0,status,36,out _))throw new System.ComponentModel.Win32Exception();
            return ((int)status[1],(int)status[7]);
        });
    }
    /// <summary>
    /// Error 0x420, service already running, is tolerated, so a second start is not a failure.
    /// </summary>
    internal static void Start()=>With(service=>{if(!StartService(service,0,0)&&Marshal.GetLastWin32Error()!=0x420)throw new System.ComponentModel.Win32Exception();return true;});
    internal static void Stop()
    {
        // State 1 is stopped, so stopping a stopped service returns at once.
        if(Status().State==1)return;
        // Error 0x426, service not active, is tolerated; the stop is then confirmed by polling
        // every 200 ms for up to 30 seconds.
        With(service=>{if(!ControlService(service,1,new uint[7])&&Marshal.GetLastWin32Error()!=0x426)throw new System.ComponentModel.Win32Exception();return true;});
        var started=System.Diagnostics.Stopwatch.StartNew();
        while(started.Elapsed<TimeSpan.FromSeconds(30)){if(Status().State==1)return;Thread.Sleep(200);}
        throw new IOException(L.T("Serviciul nu s-a oprit în timp util."));
    }
}
