/*
 * Sends rate-limited mail alerts on a background task. Notify filters by settings and the mute
 * time, then deduplicates by option and id under a lock. Each completed send or failure is written
 * to the log book.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bravato.Controller
{
  public sealed class MailNotifications
  {
    private readonly Settings settings;
    private readonly LogBook logs;
    /// <summary>
    /// active holds keys whose sends are still running; last holds each key's most recent attempt
    /// time.
    /// </summary>
    private readonly HashSet<string> active = new HashSet<string>();
    private readonly Dictionary<string, DateTime> last = new Dictionary<string, DateTime>();
    private readonly object gate=new object();
    public DateTime MutedUntil;
    public MailNotifications(Settings s,LogBook l){settings=s;logs=l;}
    public void Notify(int option,string id,string name,string message)
    {
      var cfg=settings.Snapshot();
      if(!J.B(cfg,"enable_mail",false) || DateTime.UtcNow<MutedUntil || !J.List(J.Get(cfg,"notify_options")).Select(Convert.ToInt32).Contains(option))return;
      string key=option+":"+id;
      lock(gate)
      {
        DateTime t;
        // Example: key "3:abc" attempted at 12:00 is skipped until 12:10, and every key is skipped
        // while 16 sends are pending.
        if(active.Count>=16 || active.Contains(key) || (last.TryGetValue(key,out t) && (DateTime.UtcNow-t).TotalMinutes<10))return;
        // The cooldown starts at the attempt, so a failed send also blocks retries for ten
        // minutes.
        active.Add(key);last[key]=DateTime.UtcNow;
      }
      // Sending runs off the caller's thread; the finally block frees the key even when sending
      // throws.
      Task.Run(()=>
      {
        try{MailSender.Send(cfg,"轻松矿工 - "+message,name+Environment.NewLine+message+Environment.NewLine+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));logs.Add(id,"邮件通知","邮件已发送："+message,2,false,false,"");}
        catch(Exception ex){logs.Add(id,"邮件通知","邮件发送失败："+UserText.Error(ex),3,false,false,"");}
        finally{lock(gate)active.Remove(key);}
      });
    }
  }
}
