// Stand-in for the remote-screen side of a Windows rig, which the Client does not have (it refuses
// screen_ctrl). It reports itself to the Controller as a rig over UDP, and on screen_ctrl connects
// back to the given address and port and streams frames drawn from a generated picture
// ([kind][u32 length][zlib of a BMP whose first 8 bytes are XORed with i*i]), taking the 5-byte input
// packets the Controller sends back and logging each one. The session ends when either side closes.
// With --relay host:port and --account N it is a rig behind the relay instead: it registers there,
// reports through it, and on screen_ctrl sends each frame as numbered fragments (E4 E3 F4 F3 …),
// resends a fragment the Controller asks for again (103) and logs the input; the session ends after
// a minute without a packet from the Controller.
// Options: --pcid, --worker, --controller host:port (9169), --udp (own UDP port), --width, --height.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Bravato.Stubs {
sealed class ScreenPeer {
 readonly Dictionary<string,string> o;readonly string pcid;readonly UdpClient udp;readonly IPEndPoint controller,relay;Point pointer=new Point(-1,-1);int inputs,account;DateTime heard;byte[][] sent=new byte[0][];
 public ScreenPeer(Dictionary<string,string> options){o=options;pcid=o.Opt("pcid","screen-rig");var c=o.Opt("controller","127.0.0.1:9169").Split(':');
  controller=new IPEndPoint(IPAddress.Parse(c[0]),int.Parse(c[1]));account=o.Opt("account",0);
  if(o.ContainsKey("relay")){c=o["relay"].Split(':');relay=new IPEndPoint(IPAddress.Parse(c[0]),int.Parse(c[1]));}udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,o.Opt("udp",0)));}
 public void Run(){
  new Thread(()=>{while(true){var status=Json.Obj("cmd","broadcast","pcid",pcid,"worker",o.Opt("worker",pcid),"ver",4,"_",6,"app_ver","5.0.34","os",false,"running",0,"gpu_count",1);
   if(relay!=null){udp.Send(Register(),53,relay);status["cnatip"]="127.0.0.1";status["cnatport"]=Port;}var b=Wire.Encode(status);udp.Send(b,b.Length,relay??controller);Thread.Sleep(2000);}}){IsBackground=true}.Start();
  while(true){IPEndPoint from=null;var b=udp.Receive(ref from);if(b.Length==15)continue;
   if(b.Length==36&&b[0]==0xE4){heard=DateTime.UtcNow;Program.Log(pcid+": input "+b[4]+" "+(b[6]|b[7]<<8)+" "+(b[8]|b[9]<<8));lock(sent)if(b[4]==103&&b[10]>=1&&b[10]<=sent.Length)udp.Send(sent[b[10]-1],sent[b[10]-1].Length,relay);continue;}
   var d=Wire.Decode(b);if(d.S("cmd")!="screen_ctrl"||d.S("pcid")!=pcid)continue;Program.Log(pcid+": screen_ctrl "+d.S("ip")+":"+d.S("port"));
   if(relay!=null){heard=DateTime.UtcNow;new Thread(Relayed){IsBackground=true}.Start();continue;}
   var target=new IPEndPoint(IPAddress.Parse(d.S("ip")),d.I("port"));new Thread(()=>Session(target)){IsBackground=true}.Start();}}
 int Port{get{return ((IPEndPoint)udp.Client.LocalEndPoint).Port;}}
 /// <summary>The 53-byte registration of a rig: 0x23, the account's digest at 3, its own id at 35 and port at 51.</summary>
 byte[] Register(){var b=new byte[53];b[0]=0x23;b[2]=0x91;var md5=MD5.Create();md5.ComputeHash(Encoding.UTF8.GetBytes(account+"REGISTRATION_SALT")).CopyTo(b,3);
  md5.ComputeHash(Encoding.UTF8.GetBytes(pcid)).CopyTo(b,35);b[51]=(byte)Port;b[52]=(byte)(Port>>8);return b;}
 void Relayed(){
  for(uint serial=1;(DateTime.UtcNow-heard).TotalSeconds<60;serial++){var payload=Frame((int)serial);int n=(payload.Length+1399)/1400;var parts=new byte[n][];
   for(int i=0;i<n;i++){var len=Math.Min(1400,payload.Length-i*1400);var p=new byte[36+len];new byte[]{0xE4,0xE3,0xF4,0xF3,1}.CopyTo(p,0);BitConverter.GetBytes(serial).CopyTo(p,6);p[10]=(byte)(i+1);p[11]=(byte)n;
    BitConverter.GetBytes(account).CopyTo(p,16);for(int k=22;k<=28;k+=6){new byte[]{127,0,0,1}.CopyTo(p,k);BitConverter.GetBytes((ushort)Port).CopyTo(p,k+4);}BitConverter.GetBytes((ushort)len).CopyTo(p,34);Array.Copy(payload,i*1400,p,36,len);parts[i]=p;}
   lock(sent)sent=parts;foreach(var p in parts){udp.Send(p,p.Length,relay);Thread.Sleep(1);}Thread.Sleep(1000);}
  Program.Log(pcid+": screen session ended");}
 void Session(IPEndPoint target){
  using(var tcp=new TcpClient()){try{tcp.Connect(target);var s=tcp.GetStream();var ended=false;
   new Thread(()=>{try{while(true){var p=new byte[5];for(int got=0,n;got<5;got+=n)if((n=s.Read(p,got,5-got))==0)throw new EndOfStreamException();
     int x=p[1]|p[2]<<8,y=p[3]|p[4]<<8;if(p[0]!=11||++inputs%20==1)Program.Log(pcid+": input "+p[0]+" "+x+" "+y);if(p[0]==12||p[0]==14)pointer=new Point(x,y);}}catch(Exception){ended=true;}}){IsBackground=true}.Start();
   for(int frame=0;!ended;frame++){var payload=Frame(frame);s.WriteByte(1);s.Write(BitConverter.GetBytes(payload.Length),0,4);s.Write(payload,0,payload.Length);Thread.Sleep(500);}
  }catch(Exception x){Program.Log(pcid+": "+x.Message);}}
  Program.Log(pcid+": screen session ended");}
 /// <summary>A full frame: a gradient with the rig's name, a clock, a moving bar and the last click.</summary>
 byte[] Frame(int n){int w=o.Opt("width",relay==null?640:320),h=o.Opt("height",relay==null?400:200);using(var b=new Bitmap(w,h,PixelFormat.Format24bppRgb))using(var g=Graphics.FromImage(b))using(var m=new MemoryStream()){
  using(var brush=new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0,0,w,h),Color.FromArgb(20,60,120),Color.FromArgb(10,130,90),45f))g.FillRectangle(brush,0,0,w,h);
  using(var f=new Font(FontFamily.GenericSansSerif,20f))g.DrawString(pcid+"  "+DateTime.Now.ToString("HH:mm:ss")+"\ninput "+inputs,f,Brushes.White,20,20);
  g.FillRectangle(Brushes.Orange,(n*16)%w,h-30,60,20);if(pointer.X>=0)g.FillEllipse(Brushes.Red,pointer.X-6,pointer.Y-6,12,12);
  b.Save(m,ImageFormat.Bmp);var raw=m.ToArray();for(int i=0;i<8;i++)raw[i]^=(byte)(i*i);return Wire.Zlib(raw);}}
}
}
