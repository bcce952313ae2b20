using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Bravato.Controller {
public sealed class Settings {
readonly object gate=new object();Dictionary<string,object> data;
public readonly string Root,FileName;
/// <summary>
/// Loads bravato_server.cfg from the data root; only missing keys take the defaults, so saved values win.
/// </summary>
public Settings(string root){Root=Path.GetFullPath(root);Directory.CreateDirectory(Root);FileName=Path.Combine(Root,"bravato_server.cfg");
data=File.Exists(FileName)?J.Map(J.Read(File.ReadAllText(FileName,Encoding.UTF8))):new Dictionary<string,object>();
Default("listen_address","0.0.0.0");Default("listen_port",9169);Default("client_port",9168);Default("log_port",9164);Default("http_port",9167);Default("screen_port",9165);
Default("offline_seconds",300);Default("max_devices",10000);Default("refresh_interval",5);Default("warn_temp",80);Default("warn_cpu",80);Default("auto_detect_server",true);
Default("cloud_url","https://miningcloud.example");Default("portal_url","https://portal.example");Default("relay_port",3620);}
void Default(string key,object value){if(!data.ContainsKey(key))data[key]=value;}
public Dictionary<string,object> Snapshot(){lock(gate)return J.Clone(data);}
/// <summary>
/// Works on a clone and writes the file before swapping it in, so a failed check or write leaves
/// memory and disk unchanged.
/// </summary>
public void Update(Action<Dictionary<string,object>> action){lock(gate){var c=J.Clone(data);action(c);Validate(c);J.Atomic(FileName,J.Write(c));data=c;}}
public static void Validate(Dictionary<string,object> d){
IPAddress address;if(!IPAddress.TryParse(J.S(d,"listen_address",""),out address)||address.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("监听地址须为 IPv4 地址");
// A missing or non-numeric port reads as 0 and is rejected.
foreach(string k in new[]{"listen_port","client_port","log_port","http_port","screen_port","relay_port"})if(J.I(d,k,0)<1||J.I(d,k,0)>65535)throw new ArgumentException(k+" 端口无效");
foreach(var url in new[]{"cloud_url","portal_url"}){Uri uri;if(!Uri.TryCreate(J.S(d,url,""),UriKind.Absolute,out uri)||(uri.Scheme!="https"&&(url=="portal_url"||uri.Scheme!="http"))||uri.UserInfo!="")throw new ArgumentException(url=="cloud_url"?"云端地址必须为 HTTP/HTTPS 地址":"网页群控地址必须使用 HTTPS");}}
public static string ProtectPassword(string password){return Secrets.Protect(password);}
/// <summary>
/// The account the portal returned at login, else a numeric user name; 0 means none.
/// </summary>
public int RelayAccount{get{var d=Snapshot();int n=J.I(d,"relay_account",0);return n>0?n:Math.Max(0,J.I(d,"user_name",0));}}
/// <summary>
/// Lower-case 32-hex MD5 of the saved password, or "" when none is saved.
/// </summary>
public string RelayHash(){string password=Secrets.Read(J.S(Snapshot(),"password_dpapi",""));return password==""?"":J.Digest(password);}
}
}
