/*
 * Manages Windows Firewall rules for the host through the HNetCfg COM policy: Read snapshots rules
 * carrying the fixed names or bound to the executable, Apply repoints those and adds any missing
 * named rules, Restore undoes Apply, and Remove deletes the snapshotted rules. The snapshot from
 * Read is passed to the later calls, which throw IOException if the firewall no longer matches it.
 * Every COM object obtained is released in a finally block.
 */
namespace ValnoZa.Viewer.Setup;
static class HostFirewall{
 static readonly string[] Names=["RemotePC-Prototype-LAN","RemotePC-Video-LAN"];
 internal sealed record Rule(string Name,string Application);
 static dynamic Open()=>Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")??throw new IOException("Firewall API unavailable."))!;
 internal static Rule[] Read(string executable){
  dynamic policy=Open();
  List<Rule> rules=[];
  try{
   foreach(dynamic rule in (System.Collections.IEnumerable)policy.Rules){
    try{string name=rule.Name,app=rule.ApplicationName;
     if(!Names.Contains(name)&&!string.Equals(app,executable,StringComparison.OrdinalIgnoreCase))continue;
     // A rule matched by name but bound to another path, an empty path, or a repeated name all
     // throw, so the snapshot holds only rules uniquely tied to executable.
     if(string.IsNullOrEmpty(app)||!string.Equals(app,executable,StringComparison.OrdinalIgnoreCase)||rules.Any(r=>r.Name==name))throw new IOException("Ambiguous/foreign Host firewall rule.");
     rules.Add(new(name,app));
    }finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rule);}
   }
   return[.. rules];
  }finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy);}
 }
 internal static void Apply(Rule[] original,string executable){
  dynamic policy=Open();
  try{
   // Each rule must still point at its recorded path before repointing, so a change made since
   // Read aborts instead of being overwritten.
   foreach(var rule in original){dynamic r=policy.Rules.Item(rule.Name);try{if((string)r.ApplicationName!=rule.Application)throw new IOException("Firewall changed.");r.ApplicationName=executable;}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(r);}}
   foreach(string n in Names.Where(n=>!original.Any(r=>r.Name==n))){
    // Scanning every rule for the name before adding keeps two rules from sharing it.
    foreach(dynamic r in (System.Collections.IEnumerable)policy.Rules){try{if((string)r.Name==n)throw new IOException("Firewall name collision.");}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(r);}}
    dynamic added=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"))!;
    // The first name gets TCP (6) on port 7443 and the second UDP (17) on any port; both are
    // inbound (1), allow (1), domain plus private profiles (3), local subnet only.
    try{added.Name=n;added.Description="ValnoZa Host native setup";added.ApplicationName=executable;added.Protocol=n==Names[0]?6:17;if(n==Names[0])added.LocalPorts="7443";added.Direction=1;added.Action=1;added.Profiles=3;added.RemoteAddresses="LocalSubnet";added.Enabled=true;policy.Rules.Add(added);}
    finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(added);}
   }
  }finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy);}
 }
 internal static void Restore(Rule[] original,string executable){
  dynamic policy=Open();
  try{
   // Either the original or the applied path is accepted, so Restore works whether or not Apply
   // reached this rule.
   foreach(var rule in original){dynamic r=policy.Rules.Item(rule.Name);try{if((string)r.ApplicationName!=rule.Application&&(string)r.ApplicationName!=executable)throw new IOException("Firewall ownership changed.");r.ApplicationName=rule.Application;}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(r);}}
   // Passing created=true also demands the setup description, so only rules Apply added are
   // deleted.
   foreach(string n in Names.Where(n=>!original.Any(r=>r.Name==n)))RemoveIfOwned(policy,n,executable,true);
  }finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy);}
 }
 internal static void Remove(Rule[] original){dynamic policy=Open();try{foreach(var rule in original)RemoveIfOwned(policy,rule.Name,rule.Application,false);}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy);}}
 static void RemoveIfOwned(dynamic policy,string name,string executable,bool created){
  bool found=false;
  // A second match or a different path throws; no match at all leaves found false and nothing is
  // removed.
  foreach(dynamic r in (System.Collections.IEnumerable)policy.Rules){try{if((string)r.Name!=name)continue;if(found||(string)r.ApplicationName!=executable||(created&&(string)r.Description!="ValnoZa Host native setup"))throw new IOException("Cannot remove foreign/ambiguous firewall rule.");found=true;}finally{System.Runtime.InteropServices.Marshal.FinalReleaseComObject(r);}}
  if(found)policy.Rules.Remove(name);
 }
}
