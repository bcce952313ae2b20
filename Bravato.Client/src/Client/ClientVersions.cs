/*
 * Reads the client version feed and turns releases into update commands: Parse normalizes the
 * feed, LatestRelease picks the highest valid release from a fresh fetch, and UpdateCommand builds
 * the dictionary ClientUpdate.Download accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows.Forms;

namespace Bravato.Client {
 public static class ClientVersions {
  public static Dictionary<string,object> LatestRelease(Settings settings,CancellationToken token){
   var versions=Parse(J.Read(Encoding.UTF8.GetString(ClientDownloads.FreshFeed(settings,"clientver.php?os=0&channel=replica",4194304,token))));
   // Ordered by parsed ver here, whereas Parse orders by verint.
   var latest=versions.Where(ClientUpdate.IsRelease).OrderByDescending(x=>ClientUpdate.VersionOf(J.S(x,"ver",""))).FirstOrDefault();if(latest==null)throw new InvalidDataException("未取得有效的客户端版本信息");return latest;
  }
  public static Dictionary<string,object> UpdateCommand(Dictionary<string,object> release){
   if(!ClientUpdate.IsRelease(release))throw new InvalidDataException("客户端版本信息无效");
   // No sha256 is included, so Download looks the hash up in the feeds.
   return new Dictionary<string,object>{{"cmd","start_update"},{"ref","bravato-client"},{"ext","zip"},{"hash",J.S(release,"hash","")},{"version",J.S(release,"ver","")}};
  }
  /// <summary>
  /// Requires a JSON array; keeps rows whose os is 0 or missing, newest verint first, each cloned.
  /// </summary>
  public static List<Dictionary<string,object>> Parse(object value){if(!(value is object[]))throw new InvalidDataException("版本列表须为 JSON 数组");return J.List(value).Select(J.Map).Where(d=>J.I(d,"os",0)==0).OrderByDescending(d=>J.I(d,"verint",0)).Select(J.Clone).ToList();}
  /// <summary>
  /// An array log is joined by newlines; otherwise falls back from log to description to desc to
  /// empty.
  /// </summary>
  public static string Notes(Dictionary<string,object> entry){object v=J.Get(entry,"log");if(v is object[])return string.Join(Environment.NewLine,J.List(v).Select(Convert.ToString));return J.S(entry,"log",J.S(entry,"description",J.S(entry,"desc","")));}
 }
}
