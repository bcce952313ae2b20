// Stand-in for the remote-screen side of a Windows rig, which the Client does not have (it refuses
// screen_ctrl). It reports itself to the Controller as a rig over UDP, and on screen_ctrl connects
// back to the given address and port and streams frames drawn from a generated picture
// ([kind][u32 length][zlib of a BMP whose first 8 bytes are XORed with i*i]), taking the 5-byte input
// packets the Controller sends back and logging each one. The session ends when either side closes.
// Options: --pcid, --worker, --controller host:port (9169), --udp (own UDP port), --width, --height.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Bravato.Stubs {
sealed class ScreenPeer {
 readonly Dictionary<string,string> o;readonly string pcid;readonly UdpClient udp;readonly IPEndPoint controller;Point pointer=new Point(-1,-1);int inputs;
 public ScreenPeer(Dictionary<string,string> options){o=options;pcid=o.Opt("pcid","screen-rig");var c=o.Opt("controller","127.0.0.1:9169").Split(':');
  controller=new IPEndPoint(IPAddress.Parse(c[0]),int.Parse(c[1]));udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,o.Opt("udp",0)));}
 public void Run(){
  new Thread(()=>{while(true){var b=Wire.Encode(Json.Obj("cmd","broadcast","pcid",pcid,"worker",o.Opt("worker",pcid),"ver",4,"_",6,"app_ver","5.0.34","os",false,"running",0,"gpu_count",1));
   udp.Send(b,b.Length,controller);Thread.Sleep(2000);}}){IsBackground=true}.Start();
  while(true){IPEndPoint from=null;var d=Wire.Decode(udp.Receive(ref from));if(d.S("cmd")!="screen_ctrl"||d.S("pcid")!=pcid)continue;
   Program.Log(pcid+": screen_ctrl "+d.S("ip")+":"+d.S("port"));var target=new IPEndPoint(IPAddress.Parse(d.S("ip")),d.I("port"));new Thread(()=>Session(target)){IsBackground=true}.Start();}}
 void Session(IPEndPoint target){
  using(var tcp=new TcpClient()){try{tcp.Connect(target);var s=tcp.GetStream();var ended=false;
   new Thread(()=>{try{while(true){var p=new byte[5];for(int got=0,n;got<5;got+=n)if((n=s.Read(p,got,5-got))==0)throw new EndOfStreamException();
     int x=p[1]|p[2]<<8,y=p[3]|p[4]<<8;if(p[0]!=11||++inputs%20==1)Program.Log(pcid+": input "+p[0]+" "+x+" "+y);if(p[0]==12||p[0]==14)pointer=new Point(x,y);}}catch(Exception){ended=true;}}){IsBackground=true}.Start();
   for(int frame=0;!ended;frame++){var payload=Frame(frame);s.WriteByte(1);s.Write(BitConverter.GetBytes(payload.Length),0,4);s.Write(payload,0,payload.Length);Thread.Sleep(500);}
  }catch(Exception x){Program.Log(pcid+": "+x.Message);}}
  Program.Log(pcid+": screen session ended");}
 /// <summary>A full frame: a gradient with the rig's name, a clock, a moving bar and the last click.</summary>
 byte[] Frame(int n){int w=o.Opt("width",640),h=o.Opt("height",400);using(var b=new Bitmap(w,h,PixelFormat.Format24bppRgb))using(var g=Graphics.FromImage(b))using(var m=new MemoryStream()){
  using(var brush=new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0,0,w,h),Color.FromArgb(20,60,120),Color.FromArgb(10,130,90),45f))g.FillRectangle(brush,0,0,w,h);
  using(var f=new Font(FontFamily.GenericSansSerif,20f))g.DrawString(pcid+"  "+DateTime.Now.ToString("HH:mm:ss")+"\ninput "+inputs,f,Brushes.White,20,20);
  g.FillRectangle(Brushes.Orange,(n*16)%w,h-30,60,20);if(pointer.X>=0)g.FillEllipse(Brushes.Red,pointer.X-6,pointer.Y-6,12,12);
  b.Save(m,ImageFormat.Bmp);var raw=m.ToArray();for(int i=0;i<8;i++)raw[i]^=(byte)(i*i);return Wire.Zlib(raw);}}
}
}
