// Stand-in for the user's mail server (smtp_host:smtp_port, smtp.qq.com:465 by default): SMTP over
// TLS 1.2 from the first byte (smtp_security "ssl"), with AUTH LOGIN for one account (--user,
// --secret), keeping each message it accepts as a file in a folder (--mail). Its certificate (--cert,
// a PFX file without password) is made for the run by stubs/tls.sh.
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Bravato.Services {
sealed class Mail {
 readonly X509Certificate2 certificate; readonly string user, secret, folder;
 public Mail(string cert, string user, string secret, string folder) { certificate = new X509Certificate2(cert, ""); this.user = user; this.secret = secret; this.folder = folder; Directory.CreateDirectory(folder); }
 public void Run(int port) {
  Program.Accept(Program.Listen("mail", port), c => {
   using (var ssl = new SslStream(c.GetStream())) {
    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
    var r = new StreamReader(ssl, Encoding.ASCII); var w = new StreamWriter(ssl, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
    bool signedIn = false; string from = "", to = "";
    w.WriteLine("220 localhost mail stand-in");
    for (string line; (line = r.ReadLine()) != null; ) {
     var verb = line.Split(' ')[0].ToUpperInvariant();
     if (verb == "EHLO") w.WriteLine("250-localhost\r\n250 AUTH LOGIN");
     else if (verb == "AUTH" && line.ToUpperInvariant() == "AUTH LOGIN") {
      w.WriteLine("334 VXNlcm5hbWU6"); var name = Encoding.UTF8.GetString(Convert.FromBase64String(r.ReadLine()));
      w.WriteLine("334 UGFzc3dvcmQ6"); var password = Encoding.UTF8.GetString(Convert.FromBase64String(r.ReadLine()));
      signedIn = name == user && password == secret; Console.WriteLine("mail: " + name + (signedIn ? " signed in" : " refused"));
      w.WriteLine(signedIn ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication failed");
     } else if (verb == "QUIT") { w.WriteLine("221 bye"); return; }
     else if (!signedIn) w.WriteLine("530 5.7.0 Authentication required");
     else if (verb == "MAIL") { from = line.Substring(10); w.WriteLine("250 ok"); }
     else if (verb == "RCPT") { to = line.Substring(8); w.WriteLine("250 ok"); }
     else if (verb == "DATA") {
      w.WriteLine("354 end with <CRLF>.<CRLF>"); var message = new StringBuilder();
      for (string l; (l = r.ReadLine()) != null && l != "."; ) message.Append(l.StartsWith(".") ? l.Substring(1) : l).Append("\r\n");
      var file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml");
      File.WriteAllText(file, "X-Envelope-From: " + from + "\r\nX-Envelope-To: " + to + "\r\n" + message);
      Console.WriteLine("mail: kept " + file); w.WriteLine("250 ok queued");
     } else w.WriteLine("502 5.5.2 command not recognised");
    }
   }
  });
 }
}
}
