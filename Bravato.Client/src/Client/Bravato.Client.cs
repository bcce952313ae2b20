/*
 * Maps a PCI address to a GPU index and applies overclock steps all or nothing. Match picks the
 * single API bus equal to the address's bus. Execute applies and verifies each step in order, and
 * undoes the attempted ones in reverse when one fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NvAPIWrapper.Native.Exceptions;
namespace Bravato.Client {
public static class NvidiaAddress {
 /// <summary>
 /// The address must end ".0" and have exactly one inventory entry sharing its first seven
 /// characters. For example, "0000:0a:00.0" has hex bus 0a, which is 10, so the index is returned
 /// only if exactly one entry in apiBuses equals 10; otherwise the result is -1.
 /// </summary>
 public static int Match(string pci,string[] inventory,int?[] apiBuses){pci=Bravato.Overclock.OcData.Pci(pci);string prefix=pci.Substring(0,7);if(!(pci.StartsWith("0000:")&&pci.EndsWith(".0")&&inventory.Count(p=>Bravato.Overclock.OcData.Pci(p).StartsWith(prefix))==1))return -1;int bus=int.Parse(pci.Substring(5,2),NumberStyles.HexNumber,CultureInfo.InvariantCulture);int[] m=Enumerable.Range(0,apiBuses.Length).Where(i=>apiBuses[i]==bus&&apiBuses[i].HasValue).ToArray();return m.Length==1?m[0]:-1;}
}
public sealed class OcStep { public string Name; public Action Apply,Restore; public Func<bool> Verify; }
/// <summary>
/// A step is pushed before Apply so that a step failing partway is also restored. If a Restore
/// throws, its error is collected and the remaining steps are still restored, and the final failure
/// flags that some restores failed.
/// </summary>
public static class OcTransaction { public static void Execute(IEnumerable<OcStep> steps){var passed=new Stack<OcStep>();try{foreach(var s in steps){passed.Push(s);s.Apply();if(!s.Verify())throw new IOException(s.Name+" 读回值与请求不符");}}catch(Exception ex){var restoreErrors=new List<string>();while(passed.Count>0){var step=passed.Pop();try{step.Restore();}catch(Exception restoreEx){restoreErrors.Add(step.Name+": "+restoreEx.Message);}}throw new OcTransactionFailure("超频未完成："+ex.Message+(restoreErrors.Count==0?"；已恢复变更前设置":"；部分恢复失败："+string.Join("；",restoreErrors)),ex,restoreErrors.Count>0);}}}
}
