using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Bravato.Controller {
/// <summary>
/// Reassembles remote-screen frames sent through the relay. Datagram layout: marker E4 E3 F4 F3,
/// kind at 4, serial (uint) at 6, 1-based index at 10, count at 11, account at 16, client IPv4 and
/// port at 22 and 26 (again at 28 and 32), payload length (ushort) at 34 and the payload from 36.
/// </summary>
public sealed class ScreenFragments {
 readonly Dictionary<int,byte[]> parts=new Dictionary<int,byte[]>();
 int kind,count;uint serial,done;bool pending,finished;DateTime started;
 public static bool Header(byte[] b){return b!=null&&b.Length>=36&&b[0]==0xE4&&b[1]==0xE3&&b[2]==0xF4&&b[3]==0xF3;}
 /// <summary>
 /// Returns the kind and joined payload once every piece of a frame is in, else null. Serials at
 /// or below the last completed one are ignored, and a partial frame never displaces a full frame
 /// that is still arriving.
 /// </summary>
 public Tuple<int,byte[]> Add(byte[] d,DateTime now){
  if(!Header(d)||36+BitConverter.ToUInt16(d,34)!=d.Length)throw new InvalidDataException("远控分片长度无效");
  int k=d[4],index=d[10],n=d[11];uint s=BitConverter.ToUInt32(d,6);
  if(index<1||index>n)throw new InvalidDataException("远控分片序号无效");
  if(finished&&s<=done)return null;
  if(pending&&s!=serial&&kind==1&&k!=1)return null;
  if(!pending||s!=serial){parts.Clear();serial=s;kind=k;count=n;pending=true;started=now;}
  else if(k!=kind||n!=count)throw new InvalidDataException("远控分片不一致");
  parts[index]=d.Skip(36).ToArray();if(parts.Count<count)return null;
  pending=false;finished=true;done=serial;var whole=Enumerable.Range(1,count).SelectMany(i=>parts[i]).ToArray();parts.Clear();return Tuple.Create(kind,whole);}
 /// <summary>
 /// The first missing index of a frame that has waited 300 ms or more, else 0.
 /// </summary>
 public int Missing(DateTime now){return !pending||(now-started).TotalMilliseconds<300?0:Enumerable.Range(1,count).First(i=>!parts.ContainsKey(i));}
 /// <summary>
 /// A 36-byte control packet: command at 4, x and y (16-bit) at 6 and 8, n (at least 1) at 10
 /// and count 1 at 11; Network.SendScreen fills in the account and client address.
 /// </summary>
 public static byte[] Input(int c,int x,int y,int n){var b=new byte[36];b[0]=0xE4;b[1]=0xE3;b[2]=0xF4;b[3]=0xF3;b[4]=(byte)c;b[6]=(byte)x;b[7]=(byte)(x>>8);b[8]=(byte)y;b[9]=(byte)(y>>8);b[10]=(byte)Math.Max(1,n);b[11]=1;return b;}
}
/// <summary>
/// Remote screen of a relay-routed rig: frames arrive as Network.ScreenPacket fragments, input and
/// retransmit requests (command 103) go out through Network.SendScreen.
/// </summary>
public sealed class RelayScreen : IDisposable {
 readonly Network network;readonly Worker worker;readonly ScreenFragments fragments=new ScreenFragments();readonly ScreenFrames frames=new ScreenFrames();
 readonly object gate=new object();readonly Timer timer;DateTime last=DateTime.UtcNow;bool closed;
 public Action<Bitmap> Frame=b=>b.Dispose();public Action<string> Status=_=>{};
 public RelayScreen(Network n,Worker w){network=n;worker=w;network.ScreenPacket+=Packet;timer=new Timer(Check,null,500,500);}
 void Packet(byte[] bytes){
  Tuple<int,byte[]> frame;Bitmap image=null;
  lock(gate){if(closed)return;try{frame=fragments.Add(bytes,DateTime.UtcNow);}catch(InvalidDataException){return;}if(frame==null)return;last=DateTime.UtcNow;
   if(frame.Item1==3){Report(Encoding.UTF8.GetString(frame.Item2));return;}try{image=frames.Apply((byte)frame.Item1,frame.Item2);}catch(Exception){return;}}
  Frame(image);}
 void Check(object state){int missing;lock(gate){if(closed)return;if((DateTime.UtcNow-last).TotalSeconds>=35){Report("连接超时，未收到矿机画面");return;}missing=fragments.Missing(DateTime.UtcNow);}
  if(missing>0)try{network.SendScreen(worker,ScreenFragments.Input(103,0,0,missing));}catch(Exception){}}
 void Report(string message){closed=true;timer.Dispose();Status(message);}
 /// <summary>
 /// The relay endpoint resolves in the background after Network.Start, so a send waits up to
 /// three seconds for it.
 /// </summary>
 public void Input(int c,int x,int y){var packet=ScreenFragments.Input(c,x,y,0);for(var wait=DateTime.UtcNow.AddSeconds(3);;Thread.Sleep(50))try{network.SendScreen(worker,packet);return;}catch(InvalidOperationException)when(DateTime.UtcNow<wait){}}
 public void Dispose(){network.ScreenPacket-=Packet;lock(gate){closed=true;timer.Dispose();frames.Dispose();}}
}
/// <summary>
/// The web portal's remote screen of a local Windows rig: a RemoteSession whose newest frame is
/// kept as a JPEG data URL for Snapshot.
/// </summary>
public sealed class PortalScreen : IDisposable {
 readonly RemoteSession session;readonly object gate=new object();string image="",message="正在等待矿机画面";int width,height;
 public readonly string Device,ID=Guid.NewGuid().ToString("N");public bool Closed;
 public PortalScreen(Network n,Worker w,Settings s,Func<Dictionary<string,object>,bool> send){Device=w.Id;session=new RemoteSession(s,w,n,send);
  session.Frame=b=>{using(b)using(var jpeg=new MemoryStream()){b.Save(jpeg,ImageFormat.Jpeg);lock(gate){image="data:image/jpeg;base64,"+Convert.ToBase64String(jpeg.ToArray());width=b.Width;height=b.Height;message="";}}};
  session.Failed=m=>{lock(gate){message=m;Closed=true;}};session.Start();}
 public void Input(int c,int x,int y){session.Input(c,x,y);}
 public Dictionary<string,object> Snapshot(){lock(gate)return new Dictionary<string,object>{{"session",ID},{"image",image},{"width",width},{"height",height},{"message",message}};}
 public void Dispose(){Closed=true;session.Dispose();}
}
/// <summary>
/// Routes OS requests for cloud rigs through the portal connection of the network attached for
/// the same settings root, as ControllerSession does for LAN rigs.
/// </summary>
public static class PortalTransport {
 static readonly ConcurrentDictionary<string,Network> networks=new ConcurrentDictionary<string,Network>(StringComparer.OrdinalIgnoreCase);
 internal static void Attach(Settings settings,Network network){networks[settings.Root]=network;}
 internal static void Detach(Settings settings,Network network){Network current;if(networks.TryGetValue(settings.Root,out current)&&ReferenceEquals(current,network))networks.TryRemove(settings.Root,out current);}
 public static Dictionary<string,object> Call(Settings settings,Worker worker,string path,Dictionary<string,object> body,CancellationToken token){Network network;if(!networks.TryGetValue(settings.Root,out network))throw new IOException("网页群控连接尚未就绪，请稍后重试");return network.PortalRpc(worker,path,body,token);}
}
}
