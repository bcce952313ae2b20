/*
 * A modal dialog lists catalog builds for one package kind (driver, client or server), shows their
 * change log and stages the chosen build. Shown starts LoadList, which fills entries and the combo
 * box in the same order. Each selection change runs ShowEntry, which sets Selected, the log text
 * and whether OK is enabled. OK runs Prepare, which downloads through a TransferDialog and leaves
 * Staged plus either Command or UpdateStage for the caller. One CancellationTokenSource is
 * cancelled on closing or disposal; it stops the catalog load and silences late errors, and in
 * log-only mode OK just closes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
    public sealed class PackageDialog : ResourceDialog {
        readonly Settings settings;
        readonly Packages packages;
        readonly string type;
        readonly bool linux;
        readonly string[] installed;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly ComboBox versions;
        readonly Button ok;
        readonly TextBox log;
        readonly string originalTitle;
        readonly bool logOnly;
        /// <summary>
        /// Kept index-aligned with versions.Items, so ShowEntry can take the entry at
        /// SelectedIndex; each load replaces the whole list.
        /// </summary>
        List<Dictionary<string,object>> entries = new List<Dictionary<string,object>>();
        /// <summary>
        /// Set while Prepare runs, so a second OK click during the download does nothing.
        /// </summary>
        bool busy;
        /// <summary>
        /// Results filled by Prepare: Command for non-server kinds, UpdateStage for server, and
        /// Staged with whatever Packages.Stage returned.
        /// </summary>
        public Dictionary<string,object> Command;
        public string Staged, UpdateStage;
        public Dictionary<string,object> Selected;

        public PackageDialog(Settings settings, string kind, bool isLinux = false, bool showLogOnly = false, string[] installedVersions = null) : base("frmUpdate") {
            this.settings = settings; installed = installedVersions; linux = isLinux; logOnly = showLogOnly;
            packages = new Packages(settings); type = kind;
            Text = showLogOnly ? "查看升级日志" : kind == "driver" ? "安装驱动" : kind == "client" ? "升级矿工" : "升级群控";
            originalTitle = Text;
            versions = View.Get<ComboBox>("cbVer");
            ok = View.Get<Button>("btnOK");
            log = View.Get<TextBox>("mmoLog"); log.ReadOnly = true; log.Clear();
            // DialogResult.None keeps a click from closing the form, so Prepare decides when to
            // set OK and close; the button stays disabled until ShowEntry finds an actionable
            // entry.
            ok.DialogResult = DialogResult.None; ok.Enabled = false; ok.Text = "确定";
            if (logOnly) { View.Get<Button>("Button2").Visible = false; ok.Enabled = true; }
            versions.SelectedIndexChanged += (s,e) => ShowEntry();
            ok.Click += (s,e) => { if (logOnly) Close(); else Prepare(); };
            Shown += async (s,e)=>await LoadList();
            FormClosing += (s,e)=>cancel.Cancel();
        }
        async Task LoadList() {
            log.Text="正在获取版本列表…";
            try {
                // The catalog call runs off the UI thread; by the time the await resumes the form
                // may be closed, and the check below keeps dead controls from being touched.
                entries = await Task.Run(()=>packages.List(type, linux, cancel.Token));
                if (IsDisposed || cancel.IsCancellationRequested)
                    return;
                if (this.type == "server" && !this.logOnly)
                    this.entries = this.entries.Where(IsControllerPackage).ToList();
                versions.Items.Clear();
                // Each item reads name, two spaces, then update, with ver used when name is
                // missing; for example ver 5.1.0 with update "x" shows "5.1.0  x".
                versions.Items.AddRange(entries.Select(p=>(object)(J.S(p,"name",J.S(p,"ver",""))+"  "+J.S(p,"update",""))).ToArray());
                // Setting index 0 raises SelectedIndexChanged, which runs ShowEntry for the first
                // entry.
                if(entries.Count>0)versions.SelectedIndex=0;
                if(entries.Count==0)log.Text= this.type=="server" && !this.logOnly ? "暂无适用于当前群控的在线更新。" : "云端没有可用版本";
            } catch(Exception ex){if(!IsDisposed && !cancel.IsCancellationRequested) log.Text="加载失败："+UserText.Error(ex);}
        }
        public static bool IsControllerPackage(Dictionary<string,object> entry) {
            // Explicit product/kind/format checks prevent the catalog from offering
            // miner or driver archives as controller updates.
            return J.S(entry,"product","")=="bravato-controller" &&
                J.S(entry,"exe","").Equals("bravato-controller.exe",StringComparison.OrdinalIgnoreCase) &&
                J.S(entry,"ext","").Equals("zip",StringComparison.OrdinalIgnoreCase) &&
                J.S(entry,"sha256","").Length==64 &&
                J.S(entry,"sha256","").All(Uri.IsHexDigit) &&
                Packages.Hash(J.S(entry,"hash","")) &&
                Packages.ControllerVersion(J.S(entry,"ver",""))>=new Version(5,0,0,0);
        }
        void ShowEntry() {
            if(versions.SelectedIndex<0)return;
            Selected=entries[versions.SelectedIndex];
            log.Text=string.Join(Environment.NewLine,J.List(J.Get(Selected,"log")).Select(Convert.ToString));
            if(log.Text=="")log.Text=J.S(Selected,"desc","");
            // A server build at or below 5.0.50 counts as current; for client, current means every
            // installed version is already at or above the selected one. With installed 1.7.16 and
            // 1.7.20 and 1.7.18 selected, the result is not current because 1.7.16 is older.
            // Drivers are never current.
            bool current=type=="server" && Packages.ControllerVersion(J.S(Selected,"ver",""))<=Packages.ControllerVersion("5.0.50");
            if(type=="client"&&installed!=null&&installed.Length>0)current=installed.All(v=>Packages.ControllerVersion(v)>=Packages.ControllerVersion(J.S(Selected,"ver","")));
            if(current&&!logOnly)log.Text=(type=="client"?"所选客户端已是此版本或更新版本，无需升级。":"当前群控已是此版本或更新版本，无需升级。")+Environment.NewLine+Environment.NewLine+log.Text;
            // Logs are available for every catalog item. Existing server/client flows
            // keep their old eligibility rules; drivers may select an older build, so
            // plain catalog order and the hash must decide their actionability.
            ok.Enabled=logOnly || (!current && !J.B(Selected,"1logonly",false) && Packages.Hash(J.S(Selected,"hash","")));
        }
        void Prepare() {
            if(busy||Selected==null)return;
            busy=true; ok.Enabled=false; versions.Enabled=false;
            try{
                // Eligibility is checked again because ShowEntry only gates the button; the thrown
                // message reaches the catch below and is shown in a message box.
                if(type=="server" && (!IsControllerPackage(Selected) || Packages.ControllerVersion(J.S(Selected,"ver",""))<=Packages.ControllerVersion("5.0.50")))
                    throw new InvalidOperationException("此版本不适用于当前群控。");
                // The background staging callback works on its own copy rather than on the catalog
                // dictionary.
                var entry=J.Clone(Selected);
                using(var dialog=new TransferDialog("下载安装包",J.S(entry,"name",J.S(entry,"ver","")),
                        (token,progress)=>Staged=packages.Stage(type,entry,token,progress))) {
                    // A cancelled or failed transfer returns here, and finally still re-enables
                    // the controls.
                    if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                }
                if(IsDisposed)return;
                if(type!="server")Command=packages.Command(type,entry);
                else UpdateStage=SelfUpdate.Prepare(Staged,settings.Root,J.S(entry,"ver",""));
                DialogResult=DialogResult.OK;
                Close();
            }catch(Exception ex){if(!IsDisposed && !cancel.IsCancellationRequested) LightMessageBox.Show(this,UserText.Error(ex),originalTitle,MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}
            finally{busy=false;if(!IsDisposed){ok.Text="确定";if(Selected!=null)ShowEntry();versions.Enabled=true;}}
        }
        /// <summary>
        /// Disposal cancels too, so the load stops even when no FormClosing event was raised.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)cancel.Cancel();base.Dispose(disposing);}
    }
}
