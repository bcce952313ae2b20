using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bravato.Controller {
 // Each Add/Operation call appends a JSONL row and bumps Revision so pollers can observe changes.
 public sealed class LogBook {
  readonly object gate = new object();
  readonly string file;
  readonly List<Dictionary<string,object>> rows = new List<Dictionary<string,object>>();
  readonly HashSet<string> knownOperations = new HashSet<string>();
  public event Action<string,string,string,int> Entry;
  public long Revision;
  static bool HiddenBackgroundNetworkLog(Dictionary<string,object> row){
   // Ignore retryable background read failures before trimming the log. Real worker/client
   // events remain untouched and visible.
   return J.S(row,"id","")=="" && J.S(row,"worker","")=="\u7fa4\u63a7" &&
    !J.B(row,"repair",false) && J.S(row,"operation_id","")=="" &&
    ((J.I(row,"kind",0)==2 && J.S(row,"msg","")=="\u7f51\u9875\u7fa4\u63a7\u6682\u65f6\u79bb\u7ebf\uff0c\u6b63\u5728\u81ea\u52a8\u91cd\u8fde\uff0c\u8bf7\u68c0\u67e5\u7f51\u7edc")
     || (J.I(row,"kind",0)==3 && J.S(row,"msg","").EndsWith("，1 分钟后自动重试",StringComparison.Ordinal) &&
      new[]{"OS \u5ba2\u6237\u7aef","Windows \u5ba2\u6237\u7aef","\u7fa4\u63a7","OS \u6316\u77ff\u5185\u6838","Windows \u6316\u77ff\u5185\u6838"}
      .Any(title=>J.S(row,"msg","").StartsWith("\u68c0\u67e5"+title+"\u66f4\u65b0\u5931\u8d25\uff1a",StringComparison.Ordinal))));
  }
  public LogBook(string root){
   file=Path.Combine(root,"logs.jsonl");
   if(File.Exists(file)){
    foreach(string l in File.ReadLines(file,Encoding.UTF8)){
     try {
      var row=J.Map(J.Read(l));
      // Compatible noisy background rows may already exist; never retain them after upgrade.
      if(HiddenBackgroundNetworkLog(row)) continue;
      // A command-action POST and its private result upload share one operation id. Replay states
      // in order so the file does not make one accepted operation appear stale after restart.
      string operationId=J.S(row,"operation_id","");
      // Later lines for an operation id replace the earlier row in its original position, so the
      // last recorded state wins. Lines that fail to parse are skipped. Past 5000 rows the oldest
      // 1000 are dropped, so the load never holds more than 5000.
      int same=operationId=="" ? -1 : rows.FindIndex(r=>J.S(r,"operation_id","")==operationId);
      if(same>=0) rows[same]=row; else rows.Add(row);
     } catch {}
     // Keep only the most recent entries so the in-memory aggregate stays bounded.
     if(rows.Count>5000) rows.RemoveRange(0,1000);
    }
   }
   // A queued/submitted page action cannot survive process restart. Give future completions a
   // distinguishable unconfirmed row rather than a forever-pending marker that the dedupe set
   // would prevent them from replacing after the network comes back.
   foreach(var row in rows.Where(r=>J.S(r,"operation_state","")=="pending")){
    row["operation_state"]="unconfirmed"; row["kind"]=3;
    row["msg"]="结果确认失败：群控已重新启动，请核对设备当前状态。原记录："+J.S(row,"msg","");
   }
  }
  public void Operation(string operation,string id,string actor,string message,string state,string raw=""){
   Dictionary<string,object> row;
   lock(gate){
    row=rows.FirstOrDefault(r=>J.S(r,"operation_id","")==operation);
    if(row==null){
     // A new row is created at most once per operation id in this process. If its row was trimmed
     // or cleared, later updates are dropped instead of recreating it.
     if(!knownOperations.Add(operation)) return;
     row=new Dictionary<string,object>{{"operation_id",operation},{"id",id},{"worker",actor},
      {"time",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},{"repair",true},{"diagnostic",false}};
     rows.Add(row);
    }
    row["msg"]=message; row["operation_state"]=state;
    // Failed and unconfirmed states use kind 3 like the restart marking above. Every update is
    // reset to unread so it surfaces again.
    row["kind"]=state=="failed" || state=="unconfirmed" ? 3 : 2; row["read"]=false;
    row["updated_at"]=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    if(raw!="") row["raw_error"]=raw;
    if(rows.Count>5000) rows.RemoveAt(0);
    // Above 10 MiB (10,485,760 bytes), the whole file is rewritten from the in-memory rows instead
    // of appended to, which shrinks it back to at most 5000 rows. Between rewrites, every update
    // to an operation appends another line with the same operation_id.
    if(File.Exists(file) && new FileInfo(file).Length>10L*1024*1024)
     J.Atomic(file,string.Join(Environment.NewLine,rows.Select(J.Write))+Environment.NewLine);
    else File.AppendAllText(file,J.Write(row)+Environment.NewLine,new UTF8Encoding(false));
    Revision++;
   }
  }
  public void Add(string id,string name,string text,int kind,bool repair=false,bool diagnostic=false,string noticeKey=""){
   Dictionary<string,object> row;
   lock(gate){
    // Once a row carries this notice key, repeats are ignored until it is trimmed or cleared.
    if(noticeKey!="" && rows.Any(r=>J.S(r,"notice_key","")==noticeKey)) return;
    row=new Dictionary<string,object>{{"time",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},
     {"id",id},{"worker",name},{"msg",text},{"kind",kind},{"repair",repair},{"read",false},{"diagnostic",diagnostic}};
    if(noticeKey!="") row["notice_key"]=noticeKey;
    rows.Add(row);
    if(rows.Count>5000) rows.RemoveAt(0);
    if(File.Exists(file) && new FileInfo(file).Length>10L*1024*1024)
     J.Atomic(file,string.Join(Environment.NewLine,rows.Select(J.Write))+Environment.NewLine);
    else File.AppendAllText(file,J.Write(row)+Environment.NewLine,new UTF8Encoding(false));
    Revision++;
   }
   // The event is raised outside the lock, so subscribers never block other writers.
   var handler=Entry; if(handler!=null) handler(id,name,text,kind);
  }
  public List<Dictionary<string,object>> Snapshot(){lock(gate) return rows.Select(J.Clone).ToList();}
  public void Clear(Func<Dictionary<string,object>,bool> predicate){
   lock(gate){rows.RemoveAll(d=>predicate(d));J.Atomic(file,string.Join(Environment.NewLine,rows.Select(J.Write))+Environment.NewLine);Revision++;}
  }
  public void ReadAll(){
   lock(gate){foreach(var row in rows) row["read"]=true;J.Atomic(file,string.Join(Environment.NewLine,rows.Select(J.Write))+Environment.NewLine);Revision++;}
  }
 }

 public static class Export {
  /// <summary>
  /// A leading = + - @ tab or CR gets an apostrophe so spreadsheets do not evaluate the cell, for
  /// example =SUM(A1) becomes '=SUM(A1). Quotes are doubled and every cell is quoted.
  /// </summary>
  public static string CsvCell(string text){if (text.Length>0 && "=+-@\t\r".IndexOf(text[0])>=0) text="'"+text;return "\""+text.Replace("\"","\"\"")+"\"";}
  public static void Csv(string file,IEnumerable<string[]> rows){
   // The UTF-8 BOM lets spreadsheet programs detect the encoding.
   File.WriteAllText(file,string.Join("\r\n",rows.Select(row=>string.Join(",",row.Select(CsvCell))))+"\r\n",new UTF8Encoding(true));
  }
 }

 public static class TelemetryDisplay {
  public static string Pool(Dictionary<string,object> d){
   string active=J.S(d,"active_pool",""), primary=J.S(d,"pool1_server","");
   string primaryName=J.S(d,"pool1_name",J.S(d,"pool_name",primary));
   // A normal stopped worker should display its configured primary pool.  We must not use a
   // retained pool/coin number, a stale runtime pool, or the Web telemetry fallback as the
   // current state while mining is stopped.
   if(J.Get(d,"running")!=null && !J.B(d,"running",false)) return primaryName;
   if(active!=""){
    if(J.B(d,"on_backup_pool",false)) return "备用 · "+active;
    // active_pool is only a host:port endpoint.  Compare the endpoint itself, ignoring any
    // scheme, while still preserving an unmatched third pool exactly.
    if(!string.Equals(PoolEndpoint(active),PoolEndpoint(primary),StringComparison.OrdinalIgnoreCase)) return active;
    return primaryName;
   }
   // A mining worker explicitly controls the miner process.  Until its runtime log has
   // identified the actual pool, do not substitute a saved/stale Web-panel configuration or a
   // legacy pool-number name.
   if(J.B(d,"pool_managed_by_core",false)) return "当前矿池待确认";
   return primaryName;
  }
  static string PoolEndpoint(string value){
   int scheme=value.IndexOf("://",StringComparison.Ordinal);
   return scheme>=0 ? value.Substring(scheme+3) : value;
  }
  public static string Gpus(Dictionary<string,object> d){
   var names=new List<string>();var totals=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
   // For example, "NVIDIA GeForce RTX 3080 x2 / RTX 3080" gives "3080 × 3". Names group
   // case-insensitively, keeping the first spelling.
   foreach(string raw in System.Text.RegularExpressions.Regex.Split(J.S(d,"gpu_names",""),@"\s*[/;|\r\n]+\s*")){
    string n=raw.Trim();
    if(n=="") continue;
    int count=1;var match=System.Text.RegularExpressions.Regex.Match(n,@"\s*[x×]\s*(\d+)\s*$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    // A count suffix outside 1..1024 stays part of the name.
    int parsed;if(match.Success && int.TryParse(match.Groups[1].Value,out parsed) && parsed > 0 && parsed <= 1024){count=parsed;n=n.Substring(0,match.Index).Trim();}
    n=System.Text.RegularExpressions.Regex.Replace(n,@"^(?:(?:NVIDIA|GeForce|AMD|Radeon)\s+)+","",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    n=System.Text.RegularExpressions.Regex.Replace(n,@"^(?:RTX|GTX)\s+","",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    if(n=="") continue;
    if(!totals.ContainsKey(n)){names.Add(n);totals[n]=0;}totals[n]+=count;
   }
   return string.Join(" / ",names.Select(n=>n+(totals[n]>1?" × "+totals[n]:"")));
  }
  public static string SystemName(Dictionary<string,object> d){
   // The runtime client reports its original NT version.  Windows 10 and Windows 11
   // (build 22000+) deliberately share NT 10, so the reported build number decides.
   string raw=J.S(d,"os_name","");
   var match=System.Text.RegularExpressions.Regex.Match(raw,@"^(?:Microsoft\s+)?Windows NT (\d+)\.(\d+)\.(\d+)",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
   if(!match.Success) return raw;
   int major,minor,osBuild;
   if(!int.TryParse(match.Groups[1].Value,out major) || !int.TryParse(match.Groups[2].Value,out minor) ||
    !int.TryParse(match.Groups[3].Value,out osBuild)) return raw;
   // For example, NT 10.0.22621 gives Windows 11 and 10.0.19045 gives Windows 10.
   if(major==10) return osBuild>=22000 ? "Windows 11" : "Windows 10";
   if(major==6 && minor==3) return "Windows 8.1";
   if(major==6 && minor==2) return "Windows 8";
   if(major==6 && minor==1) return "Windows 7";
   if(major==6 && minor==0) return "Windows Vista";
   return raw;
  }
  static bool Number(Dictionary<string,object> d,string key,out double n){return OsTelemetry.Number(J.Get(d,key),out n);}
  /// <summary>
  /// A row without stats_valid counts as valid.
  /// </summary>
  public static bool Valid(Dictionary<string,object> d){return !d.ContainsKey("stats_valid") || J.B(d,"stats_valid",false);}
  public static string Rate(Dictionary<string,object> d,string key){double n;return Number(d,key,out n) && n>=0 ? n.ToString("0.00",System.Globalization.CultureInfo.CurrentCulture) : "";}
  // Web uses 24h hashrate when present. For a native OS worker that value is reported from
  // the miner average_speed sample, so use that same sample as the OS Daily baseline.
  public static string Daily(Dictionary<string,object> d){return Rate(d,J.Get(d,"24hHash")!=null?"24hHash":"avg_speed");}
  public static string Difference(Dictionary<string,object> d,bool daily){
   if(!Valid(d)) return "";
   // The Web telemetry calls the Daily percentage difference24Hash, but it is in percent
   // rather than a 0-1 fraction.  Display the value exactly once instead of applying
   // another multiply-by-100 or baking localized units into it.
   if(daily && J.Get(d,"24hHashDiff")!=null){
    // Both ASCII and full-width percent signs are stripped. An unparsable value falls through to
    // the computed difference.
    string percent=J.S(d,"24hHashDiff","").Trim().TrimEnd('%','％');
    double reportedPercent;
    if(OsTelemetry.Number(percent,out reportedPercent))
     return reportedPercent.ToString("0.00",System.Globalization.CultureInfo.CurrentCulture)+"%";
   }
   // An unreported benchmark is "not yet known"; it is not equivalent to a zero target.
   double speed,expected;
   // In daily mode the current speed is the baseline: speed 100 with a daily value of 95 gives
   // -5.00%. Otherwise the target is the baseline: target 100 with speed 110 gives 10.00%.
   if(!Number(d,"speed",out speed) || speed<0 || !Number(d,daily?(J.Get(d,"24hHash")!=null?"24hHash":"avg_speed"):"target_speed",out expected) || expected<0) return "";
   double baseline=daily?speed:expected,actual=daily?expected:speed;
   if(baseline<=0) return "";
   double value=(actual-baseline)/baseline*100; return double.IsNaN(value) || double.IsInfinity(value) ? "" : value.ToString("0.00",System.Globalization.CultureInfo.CurrentCulture)+"%";
  }
  public static string Driver(Dictionary<string,object> d){
   object value=string.IsNullOrWhiteSpace(J.S(d,"driver","")) ? J.Get(d,"drv_ver") : J.Get(d,"driver");
   if(value==null) return "";
   // Windows clients with NVIDIA cards may report whole-number driver versions in hundredths (58080 -> 580.80).
   if(J.B(d,"os",false)) return Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture).Trim();
   double n;
   if(OsTelemetry.Number(value,out n)){
    if(n<=0) return "";
    if(!J.B(d,"os",false)) { if(J.B(d,"nvidia",false)||J.I(d,"gpu_n_count",0)>0) { if(n>=10000 && Math.Truncate(n)==n) n/=100; } }
    return n.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture);
   }
   return Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture).Trim();
  }
  public static string Cuda(Dictionary<string,object> d){
   // The runtime telemetry has used both cuda and cuda_ver.
   double version;
   // cuda takes precedence over cuda_ver. Values below 1 are hidden.
   return OsTelemetry.Number(J.Get(d,"cuda") ?? J.Get(d,"cuda_ver"),out version) && version>=1 ? version.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture) : "";
  }
  /// <summary>
  /// run_time is in minutes. For example, 1440 gives 24时00分 and 1500 gives 1天01时00分.
  /// </summary>
  public static string Duration(Dictionary<string,object> d){double n;if(!Number(d,"run_time",out n) || n<=0 || n>2147483647) return ""; long m=(long)n;return m<=1440?(m/60)+"时"+(m%60).ToString("00")+"分":(m/1440)+"天"+((m%1440)/60).ToString("00")+"时"+(m%60).ToString("00")+"分";}
  public static string Count(Dictionary<string,object> d,string key){double n;return Number(d,key,out n) && n>0 && n==Math.Truncate(n) ? n.ToString("0",System.Globalization.CultureInfo.InvariantCulture) : "";}
  public static string Latency(Dictionary<string,object> d){double n;return Valid(d) && Number(d,"pool_ping",out n) && n>=0 ? n.ToString("0",System.Globalization.CultureInfo.InvariantCulture) : "";}
  /// <summary>
  /// A missing key yields an empty cell, distinct from false.
  /// </summary>
  public static string Boolean(Dictionary<string,object> d,string key){return J.Get(d,key)==null ? "" : (J.B(d,key,false)?"是":"否");}
  public static string RateTooltip(Dictionary<string,object> d,string key){string n=Rate(d,key);return n=="" ? "尚无有效算力上报" : n+" "+J.S(d,"unit","");}
 }

 // Terminal emulator that interprets ANSI escape sequences from miner output.
 // Supports cursor movements, line erase, and SGR colors on a WinForms RichTextBox.
 public sealed class TerminalText
 {
  private readonly System.Text.Decoder                      decoder = Encoding.UTF8.GetDecoder();
  private readonly RichTextBox                              view;
  private readonly StringBuilder                            pending = new StringBuilder();
  private readonly StringBuilder                            escape = new StringBuilder();
  private Color                                             color = Color.Black;
  private int                                               mode, cursor;
  private bool                                              oscEsc;

  [DllImport("user32.dll")]
  private static extern IntPtr                              SendMessage(IntPtr hwnd, int message, IntPtr wparam, ref Point point);

  public TerminalText(RichTextBox box){view=box;}

  public void                                               Reset()
  {
   decoder.Reset();
   pending.Clear();
   escape.Clear();
   mode = cursor = 0;
   color = Color.Black;
   view.Clear();
  }

  public void                                               Bytes(byte[] bytes,bool follow=true)
  {
   var chars=new Char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
   // Passing flush=false keeps a partial UTF-8 sequence in the decoder, so a multibyte character
   // split across two chunks still decodes once its last byte arrives. Reset discards that partial
   // state.
   int count=decoder.GetChars(bytes,0,bytes.Length,chars,0,false);
   Feed(new String(chars,0,count),follow);
  }

  public void                                               Feed(string text,bool follow=true)
  {
   int selectedStart=view.SelectionStart, selectedLength=view.SelectionLength;
   Point point=new Point();
   // 0x4DD and 0x4DE are the rich edit get and set scroll position messages. When not following,
   // the scroll position is saved here and restored after the edits, so the view the user is
   // reading does not jump.
   if(!follow && view.IsHandleCreated) SendMessage(view.Handle,0x4DD,IntPtr.Zero,ref point);
   foreach(var raw in text)
   {
    char           ch=raw;
    if(mode==3)
    {
     // OSC titles end at BEL or at ESC followed by a backslash, and are never shown.
     if(ch=='\a' || (oscEsc && ch=='\\')) {mode=0;oscEsc=false;}
     else oscEsc=ch=='\x1B';
     continue;
    }
    // ESC followed by anything but '[' or ']' is dropped together with that character.
    if(mode==1) {mode=ch==']' ? 3 : ch=='[' ? 2 : 0;escape.Clear();continue;}
    if(mode==2)
    {
     // A CSI ends at a byte in '@'..'~'. A parameter run longer than 64 characters is abandoned,
     // and what follows prints as text.
     if(ch>='@' && ch<='~') {Control(ch,escape.ToString());mode=0;}
     else {escape.Append(ch);if(escape.Length>64) mode=0;}
     continue;
    }
    // Pending text is flushed before any cursor change so it lands at the old position with the
    // old colour.
    if(ch=='\x1B') {Flush();mode=1;continue;}
    // A carriage return only moves the cursor, so a redrawn progress line overwrites itself in
    // place.
    if(ch=='\r') {Flush();cursor=LineStart();continue;}
    // The cursor goes to line end before the newline, so text right of the cursor is kept.
    if(ch=='\n') {Flush();cursor=LineEnd();Write("\n");continue;}
    if(ch=='\b') {Flush();cursor=Math.Max(LineStart(),cursor-1);continue;}
    if(ch=='\t') {pending.Append("    ");continue;}
    if(ch>=32 && ch!=127) pending.Append(ch);
   }
   Flush();
   if(view.TextLength>240000)
   {
    // Past 240,000 characters, about the first 80,000 are removed up to the next line break. The
    // cursor and saved selection start shift by the same amount.
    int cut=view.Text.IndexOf('\n',80000); if(cut<0) cut=80000; else cut++;
    view.Select(0,cut); view.SelectedText="";
    cursor=Math.Max(0,cursor-cut);
    selectedStart=Math.Max(0,selectedStart-cut);
   }
   if(follow) {view.SelectionStart=cursor;view.SelectionLength=0;view.ScrollToCaret();return;}
   view.Select(Math.Min(selectedStart,view.TextLength),Math.Min(selectedLength,Math.Max(0,view.TextLength-selectedStart)));
   if(view.IsHandleCreated) SendMessage(view.Handle,0x4DE,IntPtr.Zero,ref point);
  }

  int                                                       LineStart()
  {
   if(cursor<=0) return 0;
   // Using cursor-1 lets a cursor sitting just after a '\n' resolve to its own line start.
   return view.Text.LastIndexOf('\n',Math.Min(cursor-1,view.TextLength-1))+1;
  }

  int                                                       LineEnd()
  {
   int n=view.Text.IndexOf('\n',Math.Min(cursor,view.TextLength));
   return n<0 ? view.TextLength : n;
  }

  void                                                      Write(string text)
  {
   // Text overwrites the rest of the current line character by character and extends past its end.
   // For example, writing "100%" at the start of "50%" replaces 3 characters and appends 1. A
   // newline never overwrites.
   int replace=text=="\n" ? 0 : Math.Min(text.Length,Math.Max(0,LineEnd()-cursor));
   view.Select(cursor,replace);
   view.SelectionColor=color;
   view.SelectedText=text;
   cursor+=text.Length;
  }

  void                                                      Flush()
  {
   if(pending.Length==0) return;
   Write(pending.ToString());
   pending.Clear();
  }

  void                                                      Control(char final,string raw)
  {
   // Empty or non-numeric parameters count as 0, so "ESC[m" resets the colour.
   var parts=raw.Split(';');var numbers=parts.Select(s=>{int n;return Int32.TryParse(s,out n)?n:0;}).ToArray();
   int first=numbers.Length==0 ? 0 : numbers[0];
   if(final=='m')
   {
    for(int i=0;i<numbers.Length;i++)
     if(numbers[i]==0 || numbers[i]==39) color=Color.Black;
     else if((numbers[i]>=30 && numbers[i]<=37) || (numbers[i]>=90 && numbers[i]<=97))
     {
      // Only the last digit is used, so 31 and 91 give the same colour. Background codes are
      // ignored.
      Color[] colors={Color.Black,Color.Firebrick,Color.ForestGreen,Color.DarkGoldenrod,
       Color.RoyalBlue,Color.DarkMagenta,Color.Teal,Color.Gray};color=colors[numbers[i]%10];
     }
     else if(numbers[i]==38 && i+4<numbers.Length && numbers[i+1]==2)
     {
      // Only 38;2;r;g;b is handled, with each component clamped to 0..255. i skips the four
      // consumed values.
      color=Color.FromArgb(Math.Max(0,Math.Min(255,numbers[i+2])),
       Math.Max(0,Math.Min(255,numbers[i+3])),Math.Max(0,Math.Min(255,numbers[i+4])));i+=4;
     }
   }
   else if(final=='K')
   {
    // Parameter 2 erases the whole line. Any other value erases from the cursor to line end.
    int start=first==2 ? LineStart() : cursor;view.Select(start,Math.Max(0,LineEnd()-start));view.SelectedText="";cursor=Math.Min(cursor,view.TextLength);
   }
   else if(final=='J' && first==2){view.Clear();cursor=0;}
   else if(final=='G') cursor=Math.Min(LineEnd(),LineStart()+Math.Max(0,first-1));
   else if(final=='D') cursor=Math.Max(LineStart(),cursor-Math.Max(1,first));
   else if(final=='C') cursor=Math.Min(LineEnd(),cursor+Math.Max(1,first));
  }
 }
}
