/*
 * Turns desktop repair log rows into short portal records holding id, device, actor, message,
 * state and time in Unix seconds. Diagnostic rows are dropped, as are rows outside the time window
 * and rows with a blank message or an over-long device id. Only the last 100 kept records are
 * returned, in input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bravato.Controller {
    public static class PortalMaintenance {
        /// <summary>
        /// Copy only a short summary of device repair rows. Device addresses,
        /// raw logs, credentials, and full timeline rows stay private on the desktop.
        /// </summary>
        public static object[] Snapshot(IEnumerable<Dictionary<string,object>> rows,DateTime since,DateTime now){
            var result=new List<object>();
            var generated=new Dictionary<string,int>();
            foreach(var row in rows){
                if(!J.B(row,"repair",false)||J.B(row,"diagnostic",false))continue;
                DateTime at;
                // Times are parsed as local "yyyy-MM-dd HH:mm:ss"; rows before since, older than
                // 90 days or more than five minutes past now are skipped.
                if(!DateTime.TryParseExact(J.S(row,"time",""),"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out at)||at<since||at.ToUniversalTime()<now.ToUniversalTime().AddDays(-90)||at.ToUniversalTime()>now.ToUniversalTime().AddMinutes(5))continue;
                var message=UserText.Log(J.S(row,"msg",""));
                if(string.IsNullOrWhiteSpace(message))continue;
                if(message.Length>1000)message=message.Substring(0,1000)+"…";
                var actor=J.S(row,"worker","群控");if(actor.Length>40)actor=actor.Substring(0,40);
                var device=J.S(row,"id","");if(device.Length>128)continue;
                var state=J.S(row,"operation_state","");
                if(state=="pending")state="running";if(state=="succeeded")state="success";
                // pending and succeeded are renamed first; any other unknown state becomes failed
                // for rows whose kind is 3 and info for all others.
                if(!new[]{"running","success","failed","unconfirmed"}.Contains(state))state=J.I(row,"kind",0)==3?"failed":"info";
                var operation=J.S(row,"operation_id","");
                if(operation==""){
                    var key=J.Digest(J.S(row,"time","")+"\n"+device+"\n"+actor+"\n"+J.S(row,"msg",""));
                    // A row without an operation id gets a digest of time, device, actor and
                    // message plus a per-digest counter, so two identical rows become key-0 and
                    // key-1.
                    int n;generated.TryGetValue(key,out n);generated[key]=n+1;operation=key+"-"+n;
                }
                // Never truncate after the fixed "-n" suffix; repeated long IDs
                // must remain distinct or the portal rejects the whole batch.
                if(operation.Length>128)operation=J.Digest(operation);
                result.Add(new Dictionary<string,object>{{"id",operation},
                    {"device",device},{"actor",actor},{"message",message},
                    {"state",state},{"at",(long)(at.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds}});
            }
            // The tail is kept: with 250 records, limited has 100 slots filled from indexes 150 to
            // 249.
            var limited=new object[Math.Min(100,result.Count)];
            for(var i=0;i<limited.Length;i++)limited[i]=result[result.Count-limited.Length+i];
            return limited;
        }
    }
}
