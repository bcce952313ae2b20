/*
 * Migrates an older controller data folder into a new one and can later repair worker identities
 * from an earlier migration. Import reads the old bravato_server.cfg, the compressed worker list,
 * the optional qskgs.db tables and the pool catalogs. It rewrites these into new config keys and a
 * workers.json, stages everything in a sibling "<target>.migrating-<guid>" folder, and only then
 * moves it into place. It returns without doing anything when the target already has a config or
 * the source has none. MatchesMachine and MergeMetadata link saved machine rows to workers.
 * ApplyMachineMetadata and RepairIdentities reuse the machine records that Import stores in the
 * config.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;using System.Security.Cryptography;using System.Text;namespace Bravato.Controller{internal static class LegacyMigration{public static void Import(string source,string target){source=Path.GetFullPath(source);target=Path.GetFullPath(target);if(File.Exists(Path.Combine(target,"bravato_server.cfg"))||!File.Exists(Path.Combine(source,"bravato_server.cfg")))return;var cfg=J.Map(J.Read(File.ReadAllText(Path.Combine(source,"bravato_server.cfg"),Encoding.UTF8)));if(cfg.Count==0)throw new InvalidDataException("旧群控配置为空，原文件未修改");var work=target+".migrating-"+Guid.NewGuid().ToString("N");var backup=Path.Combine(work,"backups","before-4.6-upgrade");Directory.CreateDirectory(backup);foreach(var item in Directory.GetFiles(source))
{var name=Path.GetFileName(item);if(name.StartsWith("bravato",StringComparison.OrdinalIgnoreCase)&&!name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)&&!name.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)&&new FileInfo(item).Length<=256*1048576L)File.Copy(item,Path.Combine(backup,name));}
// Each group entry is either a map with name/group_name and id/group_id, or a plain value used as
// the name. A missing id becomes the 1-based count of groups kept so far, so ["A",
// {"name":"B","id":"7"}] gives "1"→A and "7"→B. Entries with empty names are skipped and take no
// number.
var groups=new Dictionary<string,string>();var names=new List<string>();foreach(var g in J.List(J.Get(cfg,"groups"))){var m=J.Map(g);var groupName=m.Count>0?J.S(m,"name",J.S(m,"group_name","")):Convert.ToString(g);if(groupName=="")continue;var id=J.S(m,"id",J.S(m,"group_id",(names.Count+1).ToString()));groups[id]=groupName;names.Add(groupName);}
cfg["groups"]=names.Distinct().ToArray();
if(J.S(cfg,"user_name","")==""&&J.S(cfg,"qk_user","")!="")cfg["user_name"]=J.S(cfg,"qk_user","");
// DPAPI with CurrentUser scope ties the stored password to the Windows account running the
// migration, so another account cannot decrypt it.
if(J.S(cfg,"password_dpapi","")==""&&J.S(cfg,"qk_pass","")!="")cfg["password_dpapi"]=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(J.S(cfg,"qk_pass","")),null,DataProtectionScope.CurrentUser));
// Turns the feature off when no user name exists from either source, rather than leaving it on
// without credentials.
if(J.S(cfg,"user_name","")=="")cfg["enable_kwqk"]=false;
// Worker ids compare case-insensitively, so ids differing only in case end up as one entry.
var workers=new Dictionary<string,Dictionary<string,object>>(StringComparer.OrdinalIgnoreCase);
var worker=Path.Combine(source,"bravato_server.worker.3.data");
// Reading starts after 2 bytes and ends 4 bytes early, which strips zlib framing from the raw
// deflate stream. A file under 6 bytes makes the MemoryStream constructor throw. Output over 64
// MiB throws before anything is moved into the target.
if(File.Exists(worker)){var raw=File.ReadAllBytes(worker);byte[] decoded;using(var memory=new MemoryStream(raw,2,raw.Length-6))using(var stream=new DeflateStream(memory,CompressionMode.Decompress))using(var output=new MemoryStream()){var bytes=new byte[8192];int count;while((count=stream.Read(bytes,0,bytes.Length))>0){if(output.Length+count>64*1048576L)throw new InvalidDataException("旧矿机列表过大");output.Write(bytes,0,count);}decoded=output.ToArray();};
// A non-empty "pcid" inside an entry overrides its key, and a later entry with the same id
// replaces an earlier one.
foreach(var item in J.Map(J.Read(Encoding.UTF8.GetString(decoded)))){var data=J.Map(item.Value);if(data.Count==0)continue;var id=J.S(data,"pcid",item.Key);data["pcid"]=id;workers[id]=Worker(id,data,groups);}}
// A machine row's metadata is merged only when exactly one worker matches, with its saved group
// taking priority. Its one_key_ fields are copied under new names, for example
// pool_url→pool_viewurl and core_name→corename. A task is kept only when it has both a bill and a
// corename. last_task is set from the first such task only if the config had none.
var wallets=J.List(J.Get(cfg,"wallets")).Select(J.Map).ToList();var tasks=J.List(J.Get(cfg,"flight_history")).Select(J.Map).ToList();var records=new List<Dictionary<string,object>>();var db=Path.Combine(source,"qskgs.db");if(File.Exists(db)){var store=new LegacyDatabase(db);foreach(var w in store.Read("wallet"))if(J.S(w,"walstr","")!="")wallets.Add(new Dictionary<string,object>{{"bill",J.S(w,"bill","")},{"address",J.S(w,"walstr","")},{"name",J.S(w,"walname","")}});foreach(var legacy in store.Read("machine")){string saved;groups.TryGetValue(J.S(legacy,"group_id",""),out saved);var meta=new Dictionary<string,object>{{"machine",legacy},{"group",saved??J.S(legacy,"group","")},{"note",J.S(legacy,"note","")},{"man_gpu_count",J.I(legacy,"man_gpu_count",-1)}};records.Add(meta);var matches=workers.Values.Where(w=>MatchesMachine(legacy,J.S(w,"id",""))).ToArray();if(matches.Length==1)MergeMetadata(matches[0],meta,true);var task=new Dictionary<string,object>();foreach(var kv in new[]{new[]{"bill","bill"},new[]{"algo","algo"},new[]{"wallet","wallet"},new[]{"pool_name","pool_name"},new[]{"pool_server","pool_server"},new[]{"pool_url","pool_viewurl"},new[]{"pool_add_params","pool_add_params"},new[]{"pool_scheme","pool_scheme"},new[]{"core_name","corename"},new[]{"core_ver","corever"},new[]{"core_hash","corehash"},new[]{"params","params"}})if(legacy.ContainsKey("one_key_"+kv[0]))task[kv[1]]=J.Get(legacy,"one_key_"+kv[0]);if(J.S(task,"bill","")!=""&&J.S(task,"corename","")!=""){tasks.Add(new Dictionary<string,object>{{"kind","mining"},{"linux",false},{"body",task},{"at","旧版保存的任务"}});if(!cfg.ContainsKey("last_task"))cfg["last_task"]=task;}}
cfg["legacy_overclock"]=store.Read("overclock").ToArray();cfg["legacy_overclock_card"]=store.Read("overclock_card").ToArray();
var users=new List<Dictionary<string,object>>();
foreach(var u in store.Read("users")){
var bits=J.S(u,"rights","");
// Any malformed account aborts the whole import. The hash must be exactly 32 hex characters and
// rights may contain only '0' and '1'.
var hash=J.S(u,"user_pwd","");if(!(hash.Length==32&&!hash.Any(c=>!Uri.IsHexDigit(c))&&!bits.Any(c=>c!='0'&&c!='1')))throw new InvalidDataException("旧权限账户格式无效，原文件未修改");
// Empty bits grant every right. Otherwise position i must be '1', and rights past the string's end
// are denied. With "101" and three rights, the first and third are kept.
var rights=AccessControl.Rights.Where((r,i)=>bits==""||i<bits.Length&&bits[i]=='1').Select(r=>r[0]).ToArray();
// The hash is lowercased before DPAPI protection, so later comparisons see one consistent case.
users.Add(new Dictionary<string,object>{{"id",J.S(u,"user_id","")},{"name",J.S(u,"user_name","")},{"rights",rights},{"rights_schema",2},{"native_hash_dpapi",Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(hash.ToLowerInvariant()),null,DataProtectionScope.CurrentUser))}});}
// Existing config users are replaced only when the database supplied at least one account.
if(users.Count>0)cfg["users"]=users.ToArray();}
// Config wallets come before database ones, so on a duplicate the config entry wins. Bill is
// compared without case and address with case.
cfg["wallets"]=wallets.GroupBy(w=>J.S(w,"bill","").ToLowerInvariant()+"\n"+J.S(w,"address","")).Select(g=>g.First()).ToArray();
// Duplicates are detected by serialized task body, keeping the first. Only 50 entries survive.
cfg["flight_history"]=tasks.GroupBy(h=>J.Write(J.Get(h,"body"))).Select(g=>g.First()).Take(50).ToArray();
cfg["legacy_machine_records"]=records.ToArray();
// RepairIdentities acts only on version 1, so a fresh import at version 2 is never repaired.
cfg["legacy_migration_version"]=2;
cfg["legacy_migration_source"]=source;
foreach(var extra in new[]{"bravato.cores.db","bravato.pools.db","bravato.cores-linux.db"})if(File.Exists(Path.Combine(source,extra)))File.Copy(Path.Combine(source,extra),Path.Combine(work,extra));
// Non-JSON content falls back to Wire.Catalog. Pools lacking bill, name or server are dropped.
// Within each bill+name group the last entry wins, so legacy pools replace existing ones, and the
// second file overrides the first.
foreach(var custom in new[]{"bravato_server.pools","bravato_pools.json"})if(File.Exists(Path.Combine(source,custom))){var raw=File.ReadAllBytes(Path.Combine(source,custom));object catalog;try{catalog=J.Read(Encoding.UTF8.GetString(raw));}catch{catalog=Wire.Catalog(raw);}var legacyPools=J.List(catalog).Select(J.Map).Where(p=>J.S(p,"bill","")!=""&&J.S(p,"name","")!=""&&J.S(p,"server","")!="");cfg["custom_pools"]=J.List(J.Get(cfg,"custom_pools")).Select(J.Map).Concat(legacyPools).GroupBy(p=>J.S(p,"bill","")+"\n"+J.S(p,"name","")).Select(g=>g.Last()).ToArray();}
// Everything is staged in the work folder first. bravato_server.cfg is moved into an existing
// target last because its presence there is what makes Import return early.
J.Atomic(Path.Combine(work,"workers.json"),J.Write(workers.Values.ToArray()));J.Atomic(Path.Combine(work,"bravato_server.cfg"),J.Write(cfg));J.Atomic(Path.Combine(work,"migration-complete.txt"),$"4.6.x -> 5.0.50\n{DateTime.UtcNow:o}\nOriginal files retained in {source}");if(!Directory.Exists(target))Directory.Move(work,target);else{foreach(var file in Directory.GetFiles(work))if(File.Exists(Path.Combine(target,Path.GetFileName(file))))throw new IOException("迁移目标已有数据，未覆盖："+target);Directory.Move(Path.Combine(work,"backups"),Path.Combine(target,"legacy-backup-"+DateTime.UtcNow.Ticks));foreach(var file in Directory.GetFiles(work).OrderBy(f=>Path.GetFileName(f)=="bravato_server.cfg"?1:0))File.Move(file,Path.Combine(target,Path.GetFileName(file)));Directory.Delete(work);}}
/// <summary>
/// Port defaults to 9168. A non-empty QkPeerIP marks the worker as relay, otherwise lan. A seen
/// value of DateTime.MinValue marks the worker as never contacted.
/// </summary>
static Dictionary<string,object> Worker(string id,Dictionary<string,object> data,Dictionary<string,string> groups){string saved;groups.TryGetValue(J.S(data,"group_id",""),out saved);return new Dictionary<string,object>{{"id",id},{"address",J.S(data,"PeerIP",J.S(data,"ip",""))},{"port",J.I(data,"PeerPort",9168)},{"group",saved??J.S(data,"group","")},{"note",J.S(data,"note","")},{"man_gpu_count",J.I(data,"man_gpu_count",-1)},{"route",J.S(data,"QkPeerIP","")==""?"lan":"relay"},{"data",data},{"seen",DateTime.MinValue.ToString("o")}};}
/// <summary>
/// A machine matches when pcid1 or pcid2 equals the id, ignoring case. It also matches when worker
/// is set and either key equals J.Digest of id followed by worker. An empty id never matches.
/// </summary>
internal static bool MatchesMachine(Dictionary<string,object> machine,string id)
{if(string.IsNullOrEmpty(id))return false;var digest=J.Digest(id+J.S(machine,"worker",""));return new[]{J.S(machine,"pcid1",""),J.S(machine,"pcid2","")}.Any(key=>key!=""&&(string.Equals(key,id,StringComparison.OrdinalIgnoreCase)||(J.S(machine,"worker","")!=""&&string.Equals(key,digest,StringComparison.OrdinalIgnoreCase))));}
/// <summary>
/// Group and note fill only empty worker fields, unless preferSavedGroup lets the record's group
/// overwrite. A GPU count moves only when the worker's is negative and the record's is zero or
/// more.
/// </summary>
static void MergeMetadata(Dictionary<string,object> worker,Dictionary<string,object> record,bool preferSavedGroup)
{foreach(var key in new[]{"group","note"})if(J.S(record,key,"")!=""&&(J.S(worker,key,"")==""||key=="group"&&preferSavedGroup))worker[key]=record[key];if(J.I(worker,"man_gpu_count",-1)<0&&J.I(record,"man_gpu_count",-1)>=0)worker["man_gpu_count"]=record["man_gpu_count"];}
/// <summary>
/// Unlike Import, every matching record is merged here, not only a unique match. Existing group and
/// note are never overwritten.
/// </summary>
internal static void ApplyMachineMetadata(Worker worker,IEnumerable<Dictionary<string,object>> records){var data=worker.ToJson();foreach(var record in records)if(MatchesMachine(J.Map(J.Get(record,"machine")),worker.Id))MergeMetadata(data,record,false);worker.Group=J.S(data,"group","");worker.Note=J.S(data,"note","");worker.ManualGpuCount=J.I(data,"man_gpu_count",-1);}
/// <summary>
/// Recognizes a worker row built from a saved machine task. One of pcid1 or pcid2 equals the row
/// id, pcid equals the id, and both keys exist. The row has no cmd, at least one one_key_ field,
/// and a seen time that is unparsable or MinValue.
/// </summary>
static bool ImportedTaskRow(Dictionary<string,object> row){var data=J.Map(J.Get(row,"data"));var key=J.S(data,"pcid1",J.S(data,"pcid2",""));return key!=""&&string.Equals(key,J.S(row,"id",""),StringComparison.OrdinalIgnoreCase)&&J.S(data,"pcid","")==J.S(row,"id","")&&data.ContainsKey("pcid1")&&data.ContainsKey("pcid2")&&!data.ContainsKey("cmd")&&data.Keys.Any(k=>k.StartsWith("one_key_",StringComparison.Ordinal))&&(!DateTime.TryParse(J.S(row,"seen",""),out var seen)||seen==DateTime.MinValue);}
/// <summary>
/// Each recognized row becomes a machine record like those Import stores. Its pcid is removed so
/// the snapshot resembles a database machine row.
/// </summary>
internal static void RepairIdentities(Settings settings)
{var cfg=settings.Snapshot();if(J.I(cfg,"legacy_migration_version",0)!=1)return;var file=Path.Combine(settings.Root,"workers.json");if(!File.Exists(file))return;var rows=J.List(J.Read(File.ReadAllText(file,Encoding.UTF8))).Select(J.Map).ToList();var tasks=rows.Where(ImportedTaskRow).ToArray();var records=J.List(J.Get(cfg,"legacy_machine_records")).Select(J.Map).ToList();foreach(var row in tasks){var snapshot=J.Clone(J.Map(J.Get(row,"data")));snapshot.Remove("pcid");records.Add(new Dictionary<string,object>{{"machine",snapshot},{"group",J.S(row,"group","")},{"note",J.S(row,"note","")},{"man_gpu_count",J.I(row,"man_gpu_count",-1)}});}
records=records.GroupBy(r=>J.Write(r)).Select(g=>g.First()).ToList();
// Except compares dictionaries by reference, which works because tasks holds the same instances as
// rows.
var corrected=rows.Except(tasks).ToList();
foreach(var record in records){var matches=corrected.Where(w=>MatchesMachine(J.Map(J.Get(record,"machine")),J.S(w,"id",""))).ToArray();if(matches.Length==1)MergeMetadata(matches[0],record,false);}
// Backups are written before any change. The version is raised to 2 only after workers.json is
// rewritten, so an interruption leaves version 1 and the repair runs again.
var backup=Path.Combine(settings.Root,"backups","before-identity-repair-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);File.Copy(file,Path.Combine(backup,"workers.json"));File.Copy(settings.FileName,Path.Combine(backup,"bravato_server.cfg"));settings.Update(d=>{d["legacy_machine_records"]=records.ToArray();d["legacy_identity_repair_backup"]=backup;});J.Atomic(file,J.Write(corrected.ToArray()));settings.Update(d=>{d["legacy_migration_version"]=2;d["legacy_identity_repair_count"]=tasks.Length;});}}}
