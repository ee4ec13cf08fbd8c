using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace ValnoZa.Viewer.Setup;
internal sealed record Entry(string Path, long Bytes, string SHA256);
internal sealed record PayloadManifest(string Product, string Version, Entry[] Files);
internal sealed class DurableTransaction(string root, Action<string> createDirectory, Action<string> validateDestination, Action<string>? checkpoint = null)
{
 internal sealed record Record(int Schema,string Id,string Action,string Phase,string Destination,string Previous,bool HadOld,string Sid,string? OldIdentity,string? NewIdentity);
 static readonly string[] Phases=["Prepared","OldMoveIntent","NewMoveIntent","ConfigIntent","Committed","RollingBack","RolledBack","CleanupComplete"];
 static string Sid=>WindowsIdentity.GetCurrent().User?.Value??throw new IOException("Windows SID unavailable.");
 static string Candidate(Record r)=>r.Destination+".setup-candidate-"+r.Id;
 static string Backup(Record r)=>r.Destination+".setup-backup-"+r.Id;
 static string Removed(Record r)=>r.Destination+".setup-removed-"+r.Id;
 string Folder(Record r)=>Path.Combine(root,r.Id);
 string Snapshot(Record r)=>Path.Combine(Folder(r),"configuration.json");
 void Save(Record r){DurableJson.Write(Path.Combine(Folder(r),"state.json"),r);checkpoint?.Invoke("saved:"+r.Phase);}
 Record Begin(string action,string destination,string previous,IRecoverableConfiguration configuration)
 { destination=Path.GetFullPath(destination);previous=Path.GetFullPath(previous);validateDestination(destination);validateDestination(previous);if(!Path.GetDirectoryName(destination)!.Equals(Path.GetDirectoryName(previous),StringComparison.OrdinalIgnoreCase))throw new IOException("Migration requires siblings.");
  if(action is "Install" && !destination.Equals(previous,StringComparison.OrdinalIgnoreCase) && Directory.Exists(destination))throw new IOException("Migration target exists.");
  // Any unfinished transaction blocks a new one, which keeps at most one pending journal.
  createDirectory(root);SafeFiles.NoLinks(root);if(Pending().Any())throw new IOException("Recover the previous Viewer transaction first.");bool old=Directory.Exists(previous);
  var r=new Record(2,Guid.NewGuid().ToString("N"),action,"Prepared",destination,previous,old,Sid,old?SafeFiles.DirectoryIdentity(previous):null,null);
  createDirectory(Folder(r));configuration.CaptureSnapshot(Snapshot(r));Save(r);return r;
 }
 IEnumerable<Record> Pending()
 {if(!Directory.Exists(root))yield break;SafeFiles.NoLinks(root);foreach(string folder in Directory.GetDirectories(root)){string id=Path.GetFileName(folder);if(!Guid.TryParseExact(id,"N",out _))throw new IOException("Unknown journal directory.");string state=Path.Combine(folder,"state.json");if(!File.Exists(state))continue;Record r=DurableJson.Read<Record>(state);if(r.Schema!=2||r.Id!=id||r.Action is not("Install"or"Uninstall")||!Phases.Contains(r.Phase)||r.HadOld!=(r.OldIdentity is not null))throw new IOException("Invalid transaction identity/state.");if(r.Phase is "RolledBack"or"CleanupComplete")continue;if(r.Action=="Install"&&r.Phase=="Committed")continue;if(r.Sid!=Sid)throw new IOException("Recovery requires the original Windows identity.");validateDestination(r.Destination);validateDestination(r.Previous);var parent=Path.GetFullPath(r.Destination);
// Stored paths must already be fully qualified and must be siblings, which rejects a journal
// edited to point outside the original parent.
if (parent != r.Destination || Path.GetFullPath(r.Previous) != r.Previous || !Path.GetDirectoryName(parent)!.Equals(Path.GetDirectoryName(r.Previous), StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid transaction paths.");
if (r.Action == "Uninstall" && r.Previous != r.Destination) throw new IOException("Invalid uninstall paths.");
foreach (string p in new[] { Candidate(r), Backup(r), Removed(r), Candidate(r) + ".failed" }) validateDestination(p);
yield return r;
}}
internal int Recover(IRecoverableConfiguration configuration)
{var all=Pending().ToArray();if(all.Length>1)throw new IOException("Ambiguous concurrent transactions; no recovery performed.");foreach(Record r in all){using var destinationLease=new DirectoryLease(Path.GetDirectoryName(r.Destination)!,true);using var transactionLease=new DirectoryLease(Folder(r),true);if(r.Action=="Uninstall"&&r.Phase=="Committed"){(configuration as IHostLifecycle)?.FinishUninstall(Snapshot(r));Cleanup(r);}else Rollback(r,configuration);}return all.Length;}
internal string Install(VerifiedPayload payload,string destination,string? previous,string language,IRecoverableConfiguration configuration)
{var r=Begin("Install",destination,previous??destination,configuration);using var lease=new DirectoryLease(Folder(r),true);
try
{
createDirectory(Candidate(r));
payload.CopyTo(Candidate(r));checkpoint?.Invoke("copied");
// The Host stops its service and waits for its processes before any directory moves.
(configuration as IHostLifecycle)?.Quiesce();
// The candidate's identity is journaled before the old tree moves, so rollback can tell the
// directory it created from any other directory later found at the destination.
r=r with {Phase="OldMoveIntent",NewIdentity=SafeFiles.DirectoryIdentity(Candidate(r))};Save(r);if(r.HadOld)DurableJson.MoveDirectory(r.Previous,Backup(r));checkpoint?.Invoke("moved:old");
// Each intent phase is saved before its move, so after a crash the journal always names a step
// that may or may not have happened. Rollback therefore checks which directories exist rather than
// trusting the phase.
r=r with {Phase="NewMoveIntent"};Save(r);DurableJson.MoveDirectory(Candidate(r),r.Destination);checkpoint?.Invoke("moved:new");
r=r with {Phase="ConfigIntent"};Save(r);configuration.Apply(r.Destination,r.Previous,language);checkpoint?.Invoke("configuration:applied");
// The caller receives the backup path to dispose of, or an empty string when nothing was replaced.
r=r with {Phase="Committed"};Save(r);return r.HadOld?Backup(r):"";
}
catch{var old=DurableJson.Read<Record>(Path.Combine(Folder(r),"state.json"));if(old.Phase!="Committed")Rollback(old,configuration);throw;}
}
internal void Uninstall(string destination,IRecoverableConfiguration configuration)
{var r=Begin("Uninstall",destination,destination,configuration);using var lease=new DirectoryLease(Folder(r),true);
try
{
(configuration as IHostLifecycle)?.Quiesce();
r=r with {Phase="OldMoveIntent"};Save(r);if(r.HadOld)DurableJson.MoveDirectory(r.Destination,Removed(r));checkpoint?.Invoke("moved:removed");
r=r with {Phase="ConfigIntent"};Save(r);configuration.Remove(r.Destination);checkpoint?.Invoke("configuration:removed");
r=r with {Phase="Committed"};Save(r);
}
catch{var old=DurableJson.Read<Record>(Path.Combine(Folder(r),"state.json"));if(old.Phase!="Committed")Rollback(old,configuration);throw;}
// A deleted Host service is never recreated, so it is removed only once the uninstall is committed.
(configuration as IHostLifecycle)?.FinishUninstall(Snapshot(r));
Cleanup(r);
}
void Rollback(Record r,IRecoverableConfiguration configuration)
{r=r with {Phase="RollingBack"};Save(r);
 // The original directory's identity is checked before anything else, so a mismatch stops recovery
 // with the configuration snapshot not yet restored and every directory left where it is.
 foreach(var p in new[]{r.Destination,r.Previous,Candidate(r),Backup(r),Removed(r)})SafeFiles.NoLinks(p);if(r.HadOld){string source=r.Action=="Install"?Backup(r):Removed(r);string existing=Directory.Exists(source)?source:r.Previous;if(!Directory.Exists(existing)||SafeFiles.DirectoryIdentity(existing)!=r.OldIdentity)throw new IOException("Original directory identity missing or changed; recovery stopped without restoring configuration.");}
 (configuration as IHostLifecycle)?.BeforeRollback(Snapshot(r));
 configuration.RestoreSnapshot(Snapshot(r));checkpoint?.Invoke("rollback:configuration");
 // If the destination reappeared after the uninstall move, both trees are kept rather than picking
 // one.
 if(r.Action=="Uninstall"){if(Directory.Exists(Removed(r))){if(Directory.Exists(r.Destination))throw new IOException("Ambiguous uninstall rollback; all evidence retained.");DurableJson.MoveDirectory(Removed(r),r.Destination);}}
 else if(Directory.Exists(Backup(r))){if(Directory.Exists(r.Destination)){if(SafeFiles.DirectoryIdentity(r.Destination)!=r.NewIdentity)throw new IOException("Unexpected replacement directory; recovery stopped.");DurableJson.MoveDirectory(r.Destination,Candidate(r)+".failed");}checkpoint?.Invoke("rollback:new-moved");if(Directory.Exists(r.Previous))throw new IOException("Ambiguous old destination; backup retained.");DurableJson.MoveDirectory(Backup(r),r.Previous);}
 else if(!r.HadOld&&Directory.Exists(r.Destination)){if(SafeFiles.DirectoryIdentity(r.Destination)!=r.NewIdentity)throw new IOException("Unexpected fresh-install destination.");if(Directory.Exists(Candidate(r)))throw new IOException("Ambiguous fresh-install destination.");DurableJson.MoveDirectory(r.Destination,Candidate(r)+".failed");}
 (configuration as IHostLifecycle)?.AfterRollback(Snapshot(r));
 checkpoint?.Invoke("rollback:files");Save(r with {Phase="RolledBack"});
}
void Cleanup(Record r)
{string p=Removed(r);SafeFiles.NoLinks(p);if(Directory.Exists(p)){if(SafeFiles.DirectoryIdentity(p)!=r.OldIdentity)throw new IOException("Uninstall cleanup directory identity changed.");foreach(string f in Directory.GetFiles(p,"*",SearchOption.AllDirectories)){File.Delete(f);checkpoint?.Invoke("cleanup:file");}Directory.Delete(p,true);}Save(r with {Phase="CleanupComplete"});
}
}
