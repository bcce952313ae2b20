/*
 * Runs a small HTTP/1.1 server on a configurable address and port that answers one request per
 * connection and then closes it. Start begins listening and runs a background accept loop that
 * hands each client to Serve on its own task. Serve lets LanPackages.Serve handle GET and HEAD
 * first, then answers /status with JSON and two database paths with file bytes, and sends 404 for
 * anything else. Dispose cancels and stops the listener, then waits up to three seconds for the
 * loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Client {
  public sealed class LocalHttp : IDisposable {
    readonly Settings settings; readonly Engine engine;
    TcpListener listener; CancellationTokenSource cancel; Task accept;
    /// <summary>
    /// Caps concurrent Serve calls at eight; Wait(0) never blocks, so a ninth client is closed
    /// rather than queued, and each task's finally returns its slot.
    /// </summary>
    readonly SemaphoreSlim slots = new SemaphoreSlim(8);
    public LocalHttp(Settings s,Engine e){settings=s;engine=e;}
    public void Start(){
      var x=settings.Snapshot(); listener=new TcpListener(System.Net.IPAddress.Parse(J.S(x,"listen_address","0.0.0.0")),J.I(x,"http_port",9166)); listener.Start(16);
      Network.PreventInheritance(listener.Server); cancel=new CancellationTokenSource(); var token=cancel.Token;
      accept=Task.Run(async ()=>{while(!token.IsCancellationRequested){try{var c=await listener.AcceptTcpClientAsync();Network.PreventInheritance(c.Client);if(!slots.Wait(0)){c.Close();continue;}Task.Run(()=>{try{Serve(c);}catch(System.IO.IOException){}catch(SocketException){}catch(ObjectDisposedException){}catch(OperationCanceledException){}finally{slots.Release();}});}catch(ObjectDisposedException){break;}catch(SocketException){if(token.IsCancellationRequested)break;}}});
    }
    void Serve(TcpClient c){using(c){c.ReceiveTimeout=2500;c.SendTimeout=2500;using(var st=c.GetStream()){var m=new System.IO.MemoryStream();int ch;
      // Reads one byte at a time until CRLF CRLF ends the head or 8192 bytes are held; request
      // body bytes are never read.
      while(m.Length<8192&&(ch=st.ReadByte())>=0){m.WriteByte((byte)ch);var b=m.GetBuffer();int n=(int)m.Length;if(n>=4&&b[n-4]==13&&b[n-3]==10&&b[n-2]==13&&b[n-1]==10)break;}
      var first=Encoding.ASCII.GetString(m.ToArray()).Split('\n')[0].Trim(); var p=first.Split(' '); int code=404; byte[] body=new byte[0]; string type="application/octet-stream";
      // A true result means LanPackages.Serve already wrote the reply, so no default head is sent.
      if(p.Length==3&&(p[0]=="GET"||p[0]=="HEAD")&&Bravato.Downloads.LanPackages.Serve(settings.Root,p[1].Split('?')[0],p[0]=="HEAD",c,cancel.Token))return;
      // Each database file is looked for in settings.Root, then the app's data folder, then its
      // defaults folder as .bin; if none exists the reply stays 404.
      if(p.Length==3&&p[0]=="GET"){var path=p[1].Split('?')[0]; if(path=="/status"){body=Encoding.UTF8.GetBytes(J.Write(Network.Status(settings,engine)));code=200;type="application/json; charset=utf-8";}
        else if(path=="/bravato.cores.db"||path=="/bravato.pools.db"){var f=System.IO.Path.Combine(settings.Root,path.Substring(1)); if(!System.IO.File.Exists(f))f=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data",path.Substring(1)); if(!System.IO.File.Exists(f))f=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"defaults",path.Substring(1).Replace(".db",".bin"));if(System.IO.File.Exists(f)){body=System.IO.File.ReadAllBytes(f);code=200;}}}
      var head=Encoding.ASCII.GetBytes("HTTP/1.1 "+code+(code==200?" OK":" Not Found")+"\r\nContent-Type: "+type+"\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n\r\n");st.Write(head,0,head.Length);st.Write(body,0,body.Length);}}}
    /// <summary>
    /// The null check makes a repeat Dispose, or one before Start, do nothing.
    /// </summary>
    public void Dispose(){if(cancel==null)return;cancel.Cancel();listener.Stop();try{accept.Wait(3000);}catch(AggregateException){}cancel.Dispose();cancel=null;}
  }
}
