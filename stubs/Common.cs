// Shared by the stand-in programs of stubs/Rigs and stubs/Services (compiled into both): JSON maps,
// the programs' wire and catalog codecs, and a small HTTP(S) server. What it stands in for is said
// by the files that use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Bravato.Stubs {
/// <summary>JSON maps as JavaScriptSerializer reads them.</summary>
static class Json {
 static readonly JavaScriptSerializer parser=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
 public static object Parse(string text){return parser.DeserializeObject(text);}
 public static Dictionary<string,object> Read(string text){return Parse(text) as Dictionary<string,object>??new Dictionary<string,object>();}
 public static string Write(object value){return parser.Serialize(value);}
 public static object Get(this Dictionary<string,object> d,string key){object v;return d!=null&&d.TryGetValue(key,out v)?v:null;}
 public static string S(this Dictionary<string,object> d,string key,string value=""){var v=d.Get(key);return v==null?value:Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture);}
 public static int I(this Dictionary<string,object> d,string key,int value=0){int n;return int.TryParse(d.S(key),out n)?n:value;}
 public static bool B(this Dictionary<string,object> d,string key){var v=d.Get(key);return v is bool?(bool)v:d.I(key)!=0;}
 public static Dictionary<string,object> M(this Dictionary<string,object> d,string key){return d.Get(key) as Dictionary<string,object>??new Dictionary<string,object>();}
 public static IEnumerable<Dictionary<string,object>> L(this Dictionary<string,object> d,string key){return (d.Get(key) as object[]??new object[0]).OfType<Dictionary<string,object>>();}
 public static Dictionary<string,object> Obj(params object[] pairs){var m=new Dictionary<string,object>();for(int i=0;i<pairs.Length;i+=2)m[(string)pairs[i]]=pairs[i+1];return m;}
}
/// <summary>The rig protocol's datagrams: UTF-16 JSON in zlib, bytes 0–8 XORed with i*(i-1).</summary>
static class Wire {
 public static byte[] Encode(Dictionary<string,object> value){var w=Zlib(Encoding.Unicode.GetBytes(Json.Write(value)));for(int i=0;i<9;i++)w[i]^=(byte)(i*(i-1));return w;}
 public static byte[] Zlib(byte[] raw){var m=new MemoryStream();m.WriteByte(0x78);m.WriteByte(0x9c);using(var z=new DeflateStream(m,CompressionMode.Compress,true))z.Write(raw,0,raw.Length);
  uint a=1,b=0;foreach(byte x in raw){a=(a+x)%65521;b=(b+a)%65521;}for(int i=3;i>=0;i--)m.WriteByte((byte)(((b<<16)|a)>>(8*i)));return m.ToArray();}
 /// <summary>The catalog container (Wire.Catalog): UTF-8 JSON in zlib, bytes 1–64 XORed with their index when longer.</summary>
 public static byte[] Catalog(object rows){var o=Zlib(Encoding.UTF8.GetBytes(Json.Write(rows)));if(o.Length>64)for(int i=1;i<=64;i++)o[i]^=(byte)i;return o;}
 public static Dictionary<string,object> Decode(byte[] w){if(w.Length>0&&w[0]=='{')return Json.Read(Encoding.UTF8.GetString(w));w=(byte[])w.Clone();for(int i=0;i<9&&i<w.Length;i++)w[i]^=(byte)(i*(i-1));
  return Json.Read(Encoding.Unicode.GetString(Inflate(w,2,w.Length-6)));}
 public static byte[] Inflate(byte[] b,int offset,int count){using(var z=new DeflateStream(new MemoryStream(b,offset,count),CompressionMode.Decompress))using(var o=new MemoryStream()){z.CopyTo(o);return o.ToArray();}}
}
/// <summary>One HTTP request per connection, answered and closed; TLS when a certificate is given.</summary>
sealed class Http {
 public string Method,Path,Body;public Dictionary<string,string> Headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 public string Query(string key){var q=Path.Contains("?")?Path.Substring(Path.IndexOf('?')+1):"";foreach(var p in q.Split('&')){var kv=p.Split(new[]{'='},2);if(kv[0]==key)return Uri.UnescapeDataString(kv.Length>1?kv[1].Replace('+',' '):"");}return null;}
 /// <summary>Answers with JSON, or with HTML when the answer starts with "&lt;".</summary>
 public static TcpListener Serve(int port,X509Certificate2 certificate,Func<Http,Tuple<int,string>> answer){
  return Serve(port,certificate,r=>{var a=answer(r);return Tuple.Create(a.Item1,(a.Item2.StartsWith("<")?"text/html":"application/json")+"; charset=utf-8",Encoding.UTF8.GetBytes(a.Item2));});}
 /// <summary>Answers with the status, content type and bytes the answer gives; a failure answers 500.</summary>
 public static TcpListener Serve(int port,X509Certificate2 certificate,Func<Http,Tuple<int,string,byte[]>> answer){
  var listener=new TcpListener(IPAddress.Loopback,port);listener.Start();
  Task.Run(()=>{while(true){var client=listener.AcceptTcpClient();Task.Run(()=>{using(client)try{Stream s=client.GetStream();
   if(certificate!=null){var ssl=new SslStream(s);ssl.AuthenticateAsServer(certificate,false,System.Security.Authentication.SslProtocols.Tls12,false);s=ssl;}
   var r=Read(s);if(r==null)return;Tuple<int,string,byte[]> reply;try{reply=answer(r);}catch(Exception x){reply=Tuple.Create(500,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(Json.Write(Json.Obj("error",x.Message))));}
   var head=Encoding.ASCII.GetBytes("HTTP/1.1 "+reply.Item1+" "+(reply.Item1==200?"OK":"Error")+"\r\nContent-Type: "+reply.Item2+"\r\nContent-Length: "+reply.Item3.Length+"\r\nConnection: close\r\n\r\n");
   s.Write(head,0,head.Length);s.Write(reply.Item3,0,reply.Item3.Length);s.Flush();}catch(Exception x){lock(Console.Out)Console.WriteLine("http: "+x.Message);}});}});
  return listener;}
 static Http Read(Stream s){var head=new List<byte>();int c;while((c=s.ReadByte())>=0){head.Add((byte)c);if(head.Count>=4&&head[head.Count-1]=='\n'&&head[head.Count-2]=='\r'&&head[head.Count-3]=='\n')break;}
  var lines=Encoding.ASCII.GetString(head.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);if(lines.Length==0)return null;
  var r=new Http{Method=lines[0].Split(' ')[0],Path=lines[0].Split(' ')[1]};foreach(var l in lines.Skip(1)){int i=l.IndexOf(':');if(i>0)r.Headers[l.Substring(0,i).Trim()]=l.Substring(i+1).Trim();}
  // The body is read by Content-Length only, so a chunked request body, which HTTP/1.1 allows, is
  // left unread and comes out empty.
  string n;var body=new byte[r.Headers.TryGetValue("Content-Length",out n)?int.Parse(n):0];for(int got=0,k;got<body.Length&&(k=s.Read(body,got,body.Length-got))>0;)got+=k;
  if(r.Headers.TryGetValue("Content-Encoding",out n)&&n=="gzip")using(var z=new GZipStream(new MemoryStream(body),CompressionMode.Decompress))using(var o=new MemoryStream()){z.CopyTo(o);body=o.ToArray();}
  r.Body=Encoding.UTF8.GetString(body);return r;}
}
}
