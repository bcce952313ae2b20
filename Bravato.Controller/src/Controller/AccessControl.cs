/*
 * Gates UI actions by per-user rights kept in settings, and handles login, password storage and
 * editing of users. An action name is turned into a right by RightFor, or into an older category
 * by LegacyActionFor. Can then checks that against the logged-in user's stored lists, taking the
 * older path for users whose rights_schema is below 2. Login sets the current id that Can and
 * Operator read. Until any user exists, Can and PromptLogin allow everything. SaveUser and Delete
 * write the whole user list back through settings, and refuse to leave it without a user who can
 * manage rights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Bravato.Controller
{
    public sealed class AccessControl
    {
        /// <summary>
        /// Each entry pairs a right key with its display label. Every non-empty key RightFor
        /// returns appears here.
        /// </summary>
        public static readonly string[][] Rights = {
            new[]{"rights_manage","权限管理"}, new[]{"switch","一键切换"}, new[]{"overclock","一键超频"},
            new[]{"start","一键开始"}, new[]{"stop","一键停止"}, new[]{"upgrade","一键升级"},
            new[]{"upgrade_client","升级矿工"}, new[]{"upgrade_server","升级群控"}, new[]{"upgrade_driver","升级驱动"},
            new[]{"parameters","一键设置"}, new[]{"system_run","一键运行"}, new[]{"file_transfer","一键传输文件"},
            new[]{"static_ip","一键静态IP"}, new[]{"power","一键重启/关机"}, new[]{"records_delete","删除矿工"},
            new[]{"manual_gpu","调整工作显卡数量"}, new[]{"settings","群控设置"}, new[]{"repair_clear","清空维护日志"}
        };
        static readonly string[] Legacy = { "mining","system","remote","packages","records","export","admin" };

        /// <summary>
        /// Maps a new right to the older category that covers it. Keys without a case, such as
        /// "parameters", "settings" or "power", pass through unchanged, so they must match an older
        /// name as written.
        /// </summary>
        public static string LegacyRight(string right)
        {
            switch (right)
            {
                case "switch": case "start": case "stop": return "mining";
                case "overclock": case "manual_gpu": return "parameters";
                case "upgrade_client": case "upgrade_driver": return "packages";
                case "file_transfer": case "system_run": case "static_ip": return "system";
                case "records_delete": return "records";
                case "repair_clear": return "export";
                case "rights_manage": case "upgrade_server": return "admin";
                default: return right;
            }
        }
        /// <summary>
        /// An empty right means the action needs none, and "admin" grants everything. With legacy
        /// set, the older category may also match. Last, a plain "upgrade" covers any "upgrade_"
        /// key: Grants({"upgrade"}, "upgrade_driver") is true, while Grants({"upgrade"},
        /// "settings") is false.
        /// </summary>
        public static bool Grants(IEnumerable<string> values, string right, bool legacy = false)
        {
            var set = new HashSet<string>(values); if (right=="" || set.Contains("admin") || set.Contains(right)) return true;
            if (legacy && set.Contains(LegacyRight(right))) return true;
            return right.StartsWith("upgrade_") && set.Contains("upgrade");
        }

        readonly Settings settings;
        string current = "";
        /// <summary>
        /// Per id, this holds the number of consecutive failed logins and the time before which new
        /// attempts are refused. It lives only in memory and is cleared for an id on a successful
        /// login.
        /// </summary>
        readonly Dictionary<string, Tuple<int, DateTime>> failures = new Dictionary<string, Tuple<int, DateTime>>();
        public AccessControl(Settings s) { settings = s; }
        /// <summary>
        /// Each call reads the settings snapshot again, so callers that change users must write the
        /// whole list back through settings.Update.
        /// </summary>
        public List<Dictionary<string, object>> Users() { return J.List(J.Get(settings.Snapshot(), "users")).Select(J.Map).Select(J.Clone).ToList(); }
        public bool HasUsers { get { return Users().Count > 0; } }
        public string CurrentId { get { return current; } }
        /// <summary>
        /// Shows "name (id)" for the logged-in user. It falls back to the Windows user name when
        /// nobody is logged in or the current id is no longer in the list.
        /// </summary>
        public string Operator { get { var u = Users().FirstOrDefault(x => J.S(x, "id", "") == current); return u == null ? Environment.UserName : J.S(u, "name", "") + " (" + current + ")"; } }

        /// <summary>
        /// Actions not listed here return "", which Grants treats as needing no right. For example,
        /// "actRebootBatch" gives "power".
        /// </summary>
        public static string RightFor(string action)
        {
            if (action == "actFileTransfer") return "file_transfer";
            if (action == "mmiRecountHashrate") return "parameters";
            if (action == "actUninstallOs") return "upgrade_client";
            if (action == "actRightMgr") return "rights_manage";
            if (action == "actStartBatch" || action == "actReturnHiveOs" || action == "actReclaimHiveOs") return "switch";
            if (new[]{ "actStartAll", "N5", "N33" }.Contains(action)) return "start";
            if (new[]{ "actStopBatch", "N6" }.Contains(action)) return "stop";
            if (new[]{ "actOverlockBatch", "N30" }.Contains(action)) return "overclock";
            if (new[]{ "actRebootBatch", "mmiReboot", "mmiRebootOS", "mmiRebootWin" }.Contains(action)) return "power";
            if (new[]{ "actAutoWorker", "actBatchSet", "N15", "N53", "act1KeySetVMem", "actClean" }.Contains(action)) return "parameters";
            if (new[]{ "actExec", "actTestSigning" }.Contains(action)) return "system_run";
            if (action == "actDyn2Static") return "static_ip";
            if (action == "actUpdateClient") return "upgrade_client";
            if (action == "actUpdateServer") return "upgrade_server";
            if (new[]{ "actInstallDrv", "actUpdate2013", "actUpdate2015" }.Contains(action)) return "upgrade_driver";
            if (action == "actSet") return "settings";
            if (action == "N1") return "records_delete";
            if (action == "manualGpuCount") return "manual_gpu";
            if (action == "mmiDelAllRepairLog") return "repair_clear";
            return "";
        }
        /// <summary>
        /// This does not always agree with LegacyRight applied to RightFor. For example,
        /// "mmiRecountHashrate" gives "records" here, but its new right "parameters" stays
        /// "parameters".
        /// </summary>
        public static string LegacyActionFor(string action)
        {
            if (action == "actFileTransfer") return "system";
            if (action == "mmiRecountHashrate") return "records";
            if (action == "actUninstallOs") return "packages";
            if (new[]{ "actStartBatch", "actStartAll", "actStopBatch", "actReturnHiveOs", "actReclaimHiveOs", "N5", "N6", "N33" }.Contains(action)) return "mining";
            if (new[]{ "actRebootBatch", "mmiReboot", "mmiRebootOS", "mmiRebootWin" }.Contains(action)) return "power";
            if (new[]{ "actAutoWorker", "actBatchSet", "actOverlockBatch", "N30", "N15", "N53" }.Contains(action)) return "parameters";
            if (new[]{ "actClean", "act1KeySetVMem", "actDyn2Static", "actExec", "actTestSigning" }.Contains(action)) return "system";
            if (action == "actRemote" || action == "mmiScreenCtrl") return "remote";
            if (new[]{ "actUpdateClient", "actInstallDrv", "actUpdate2013", "actUpdate2015", "actPoolMgr", "refreshCatalog" }.Contains(action)) return "packages";
            if (action == "actSet") return "settings";
            if (action == "actRightMgr" || action == "actUpdateServer") return "admin";
            if (new[]{ "actExport", "N10", "N29", "N21", "N22", "N23", "N24", "mmiDelAllRepairLog" }.Contains(action)) return "export";
            if (new[]{ "N1", "N11", "mmiCancelGroup", "mmiGroupMgr", "N27", "N35", "actRepairLog", "setTarget" }.Contains(action)) return "records";
            return "";
        }
        public bool Can(string action)
        {
            // With no users at all, every action is allowed. With users but nobody logged in, or
            // with the current id deleted, the next line refuses every action.
            if (!HasUsers) return true;
            var u = Users().FirstOrDefault(x => J.S(x, "id", "") == current); if (u==null) return false;
            var rights = J.List(J.Get(u, "rights")).Select(Convert.ToString).ToArray();
            // Users without rights_schema 2 (a missing field counts as 1) are checked only against
            // older categories, and unlisted actions pass. "manualGpuCount" has no older category
            // of its own, so it is forced to "parameters".
            if (J.I(u, "rights_schema", 1) < 2) { var legacyNeed = LegacyActionFor(action); if (action == "manualGpuCount") legacyNeed = "parameters"; return legacyNeed == "" || rights.Contains("admin") || rights.Contains(legacyNeed); }
            var need = RightFor(action);
            // A schema-2 user asking for an action with no new right but with an older one (for
            // example "actRemote" gives "remote") is checked against legacy_restrictions, which
            // SaveUser fills via LegacyRight. A user holding only "power" is refused. One holding
            // "rights_manage" has "admin" there and passes.
            if (need == "" && J.Get(u, "legacy_restrictions") != null) { var legacyNeed = LegacyActionFor(action); var restrictions = J.List(J.Get(u, "legacy_restrictions")).Select(Convert.ToString); return legacyNeed == "" || restrictions.Contains("admin") || restrictions.Contains(legacyNeed); }
            // Otherwise the new right decides. Grants applies admin and the "upgrade" umbrella,
            // but not the legacy fallback.
            return Grants(rights, need);
        }
        public void Logout() { current = ""; }
        public bool Login(string id, string password, DateTime now)
        {
            Tuple<int, DateTime> blocked;
            // An active lockout throws before any password is checked, so even a correct password
            // is refused until it expires.
            if (failures.TryGetValue(id, out blocked) && now < blocked.Item2) throw new InvalidOperationException("尝试次数过多，请稍后重试");
            var user = Users().FirstOrDefault(x => J.S(x, "id", "") == id);
            bool ok = false;
            if (user != null) {
                // Older accounts keep a DPAPI-protected, lowercase-hex MD5 of the password with a
                // fixed suffix. The CurrentUser scope means only the same Windows account can
                // unprotect it.
                if (J.S(user, "native_hash_dpapi", "") != "") {
                    var expected = System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(J.S(user, "native_hash_dpapi", "")),null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    using (var md5 = System.Security.Cryptography.MD5.Create()) {
                        var derived = System.Text.Encoding.UTF8.GetBytes(BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password+"qqsskkgg"))).Replace("-","").ToLowerInvariant());
                        // XORing the lengths and OR-ing every byte difference leaves zero only
                        // when the arrays are equal. The loop never stops at the first mismatch.
                        int diff=derived.Length^expected.Length; for(int j=0;j<Math.Min(derived.Length,expected.Length);j++) diff|=derived[j]^expected[j]; ok=diff==0;
                    }
                } else {
                    // Newer accounts store a base64 salt and the Derive result as base64.
                    byte[] expected = System.Convert.FromBase64String(J.S(user, "hash", "")), salt = System.Convert.FromBase64String(J.S(user, "salt", ""));
                    byte[] actual = Derive(password, salt); int diff = actual.Length ^ expected.Length; for (int i=0;i<Math.Min(actual.Length, expected.Length);i++) diff |= actual[i] ^ expected[i]; ok = diff==0;
                }
            }
            if (ok) {
                // A successful login in the older format rewrites that account to salt and hash.
                // It then saves the full list, so later logins take the PBKDF2 branch.
                if (J.S(user,"native_hash_dpapi","")!="") {
                    // Single throws if the id appears more than once in the stored list.
                    var users=Users(); var account=users.Single(x=>J.S(x,"id","")==id); SetPassword(account,password);
                    settings.Update(d=>{d["users"]=users.ToArray();});
                }
                // current is what Can and Operator read from now on.
                current = id; failures.Remove(id); return true;
            }
            // Every failure, including one for an unknown id, adds one to the count. From the
            // fifth failure on, the id is locked for 30 seconds. For example, a fifth failure at
            // time t blocks until t+30s, and a sixth failure after that blocks for another 30 s.
            int attempts = blocked==null?1:blocked.Item1+1; failures[id] = Tuple.Create(attempts, attempts>=5 ? now.AddSeconds(30) : now); return false;
        }
        /// <summary>
        /// PBKDF2 via Rfc2898DeriveBytes with 100000 iterations gives a 32-byte key; this
        /// constructor uses HMAC-SHA1.
        /// </summary>
        static byte[] Derive(string password, byte[] salt) { using (var pbkdf = new Rfc2898DeriveBytes(password, salt, 100000)) return pbkdf.GetBytes(32); }
        /// <summary>
        /// Uses a fresh 32-byte random salt on each call. Removing native_hash_dpapi stops Login
        /// from taking the older branch for this user.
        /// </summary>
        static void SetPassword(Dictionary<string,object> user,string password){byte[] salt=new byte[32];using(var r=RandomNumberGenerator.Create())r.GetBytes(salt);user["salt"]=System.Convert.ToBase64String(salt);user["hash"]=System.Convert.ToBase64String(Derive(password,salt));user.Remove("native_hash_dpapi");}
        /// <summary>
        /// Throws unless some user holds "admin" or "rights_manage". An empty list also throws, so
        /// the last user can never be deleted.
        /// </summary>
        static void EnsureAdmin(List<Dictionary<string, object>> users)
        {
            if (!users.Any(u => J.List(J.Get(u, "rights")).Select(Convert.ToString).Any(right => right == "admin" || right == "rights_manage"))) throw new ArgumentException("至少保留一个管理员");
        }
        public void Delete(string id)
        {
            if (!Can("actRightMgr")) throw new UnauthorizedAccessException("没有权限管理权限");
            // Deleting an id that does not exist still writes the unchanged list back.
            var users = Users().Where(x => J.S(x,"id","")!=id).ToList(); EnsureAdmin(users); settings.Update(d => d["users"] = users.ToArray());
        }
        /// <summary>
        /// Adds or edits a user; an empty password keeps the old one. The rights are stored with
        /// rights_schema 2 and the older rights they cover as legacy_restrictions. The first user
        /// created is logged in, so the one who sets up access keeps it.
        /// </summary>
        public void SaveUser(string id, string name, string password, string[] rights)
        {
            if (!Can("actRightMgr")) throw new UnauthorizedAccessException("没有权限管理权限");
            // The trimmed id must be 1 to 64 characters long, with no control characters.
            id = (id ?? "").Trim(); if (id == "" || id.Length > 64 || id.Any(char.IsControl)) throw new ArgumentException("用户编号无效");
            // first is taken before the user is added. While no users exist, the Can check above
            // passes without any login.
            bool first = !HasUsers; var users = Users(); var user = users.FirstOrDefault(x => J.S(x, "id", "") == id);
            // A new user must have a password. For an existing user, an empty password leaves the
            // stored hash as it is.
            if (user == null) { if (string.IsNullOrEmpty(password)) throw new ArgumentException("请填写密码"); users.Add(user = new Dictionary<string, object> { { "id", id } }); }
            // Duplicate rights are dropped. For example, {"start","stop","overclock"} stores
            // legacy_restrictions {"mining","parameters"}.
            user["name"] = name ?? ""; user["rights"] = rights.Distinct().ToArray(); user["rights_schema"] = 2; user["legacy_restrictions"] = rights.Select(LegacyRight).Distinct().ToArray();
            if (!string.IsNullOrEmpty(password)) SetPassword(user, password);
            // EnsureAdmin runs before anything is written, so the very first user must hold
            // "admin" or "rights_manage" or nothing is saved.
            EnsureAdmin(users); settings.Update(d => d["users"] = users.ToArray());
            if (first) current = id;
        }
        /// <summary>
        /// Returns true without a dialog when no users exist. Otherwise a failed login or a lockout
        /// throws inside the OK handler, Ok shows the error, and the dialog stays open. Cancel
        /// returns false.
        /// </summary>
        public bool PromptLogin(IWin32Window owner)
        {
            if (!HasUsers) return true;
            using (var form=new ResourceDialog("frmLogin")) { form.Ok("Button1",()=>{ if (!Login(form.View.TextOf("edtUserId"),form.View.TextOf("edtPwd"),DateTime.UtcNow)) throw new ArgumentException("编号或密码不正确"); }); return form.ShowDialog(owner)==DialogResult.OK; }
        }
    }
}
