/*
 * Turns a dictionary into JSON, then UTF-16LE bytes, then a zlib stream (a 2-byte header, raw
 * deflate and a big-endian Adler-32), and XORs its first nine bytes; Decode undoes each step under
 * size limits. Catalog decodes a larger UTF-8 JSON array behind a different XOR, and Registration
 * builds a fixed 53-byte packet.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Security.Principal;
using System.Media;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Management;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Bravato.Client{public static class Wire {public const int MaxMessage=65536;
 /// <summary>
 /// Adler-32 modulo 65521; a single byte 0x01 gives a=2, c=2, so the result is 0x00020002.
 /// </summary>
 static uint Adler(byte[] b){uint a=1,c=0;foreach(byte x in b){a=(a+x)%65521;c=(c+a)%65521;}return c<<16|a;}
 /// <summary>
 /// leaveOpen keeps the stream usable after the deflater is disposed, which flushes it, so the
 /// checksum lands after the last compressed byte.
 /// </summary>
 public static byte[] Compress(byte[] raw){using(var m=new MemoryStream()){m.WriteByte(0x78);m.WriteByte(0x9c);using(var d=new DeflateStream(m,CompressionLevel.Optimal,true))d.Write(raw,0,raw.Length);uint a=Adler(raw);for(int i=3;i>=0;i--)m.WriteByte((byte)(a>>8*i));return m.ToArray();}}
 /// <summary>
 /// The header must name deflate with a window no larger than 7, pass the check of divisibility by
 /// 31 and have no preset dictionary. Output larger than max is refused, and the last four bytes
 /// are checked as the checksum.
 /// </summary>
 public static byte[] Inflate(byte[] b,int max){if(b.Length<6||(b[0]&15)!=8||b[0]>>4>7||((b[0]<<8)+b[1])%31!=0||(b[1]&32)!=0)throw new InvalidDataException("无效 zlib 头");using(var m=new MemoryStream(b,2,b.Length-6))using(var z=new DeflateStream(m,CompressionMode.Decompress))using(var output=new MemoryStream()){byte[] buf=new byte[4096];int r;while((r=z.Read(buf,0,buf.Length))>0){if(output.Length+r>max)throw new InvalidDataException("解压数据超限");output.Write(buf,0,r);}byte[] d=output.ToArray();uint sum=0;for(int i=b.Length-4;i<b.Length;i++)sum=sum<<8|b[i];if(Adler(d)!=sum)throw new InvalidDataException("zlib 校验错误");return d;}}
 /// <summary>
 /// The XOR values for bytes 0 to 8 are 0,0,2,6,12,20,30,42,56. Applying the mask twice cancels it,
 /// so Encode and Decode share it; inputs of 8 bytes or fewer are left as they are.
 /// </summary>
 static void Mask(byte[] b){if(b.Length>8)for(int i=0;i<9;i++)b[i]^=(byte)(i*(i-1));}
 public static byte[] Encode(Dictionary<string,object> value){byte[] dataRaw=Encoding.Unicode.GetBytes(J.Write(value));if(dataRaw.Length>MaxMessage)throw new InvalidDataException("报文过长");var data=Compress(dataRaw);Mask(data);return data;}
 /// <summary>
 /// Works on a copy, so the caller's buffer stays unmasked; invalid UTF-16 throws instead of being
 /// replaced.
 /// </summary>
 public static Dictionary<string,object> Decode(byte[] wire){if(wire.Length>MaxMessage)throw new InvalidDataException("报文过长");var payload=(byte[])wire.Clone();Mask(payload);payload=Inflate(payload,MaxMessage);if(payload.Length%2!=0)throw new InvalidDataException("UTF-16 字节数无效");var o=J.Read(new UnicodeEncoding(false,false,true).GetString(payload)) as Dictionary<string,object>;if(o==null)throw new InvalidDataException("报文须为 JSON 对象");return o;}
 /// <summary>
 /// Bytes 1 to 64 are XORed with their index only when the input is longer than 64 bytes; the input
 /// is capped at 16 MiB and the inflated output at 32 MiB.
 /// </summary>
 public static object[] Catalog(byte[] wire){if(wire.Length>16777216)throw new InvalidDataException("目录过大");var b=(byte[])wire.Clone();if(b.Length>64)for(int i=1;i<=64;i++)b[i]^=(byte)i;object r=J.Read(new UTF8Encoding(false,true).GetString(Inflate(b,33554432)));if(!(r is object[]))throw new InvalidDataException("目录须为 JSON 数组");return (object[])r;}
 /// <summary>
 /// Bytes 3–18 are the first 32 hex digits of the digest, bytes 35–50 the first 32 hex digits of
 /// id, and bytes 51–52 the low 16 bits of peerPort, low byte first.
 /// </summary>
 public static byte[] Registration(int account,string id,int peerPort){var b=new byte[53];b[0]=35;b[2]=145;string k=J.Digest(account.ToString(CultureInfo.InvariantCulture)+"REGISTRATION_SALT");for(int i=0;i<16;i++){b[3+i]=Convert.ToByte(k.Substring(i*2,2),16);b[35+i]=Convert.ToByte(id.Substring(i*2,2),16);}b[51]=(byte)peerPort;b[52]=(byte)(peerPort>>8);return b;}
}}
