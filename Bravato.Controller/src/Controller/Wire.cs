/*
 * Frames controller messages. Encode turns a dictionary into UTF-16LE text, zlib-compresses it and
 * XORs its first nine bytes, and Decode reverses each step with size, header, checksum, encoding
 * and JSON-object checks. Catalog unmasks and inflates a larger UTF-8 JSON array, and Registration
 * fills a fixed 53-byte packet.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Bravato.Controller
{
    public static class Wire
    {
        public const int MaxMessage = 65536;
        /// <summary>
        /// Adler-32 over the uncompressed bytes, modulo 65521, with the running sum of sums in the
        /// high 16 bits. Compress appends it high byte first, and Inflate reads it back the same
        /// way.
        /// </summary>
        static uint Adler(byte[] b) { uint a=1,c=0; foreach (byte d in b){a=(a+d)%65521;c=(c+a)%65521;} return (c<<16)|a; }
        public static byte[] Compress(byte[] raw)
        { using (var m=new MemoryStream()){ m.WriteByte(0x78);m.WriteByte(0x9c);
            using (var d=new DeflateStream(m,CompressionLevel.Optimal,true)) d.Write(raw,0,raw.Length);
            uint c=Adler(raw);for(int i=3;i>=0;i--)m.WriteByte((byte)(c>>(8*i)));return m.ToArray();}}
        public static byte[] Inflate(byte[] b,int max)
        { if(b.Length<6||(b[0]&15)!=8||(b[0]>>4)>7||((b[0]<<8)+b[1])%31!=0||(b[1]&0x20)!=0)throw new InvalidDataException("无效 zlib 头");
          using (var m=new MemoryStream(b,2,b.Length-6)){ using (var d=new DeflateStream(m,CompressionMode.Decompress))
            using(var o=new MemoryStream()){byte[] x=new byte[4096];int n;while((n=d.Read(x,0,x.Length))>0){if(o.Length+n>max)throw new InvalidDataException("解压数据超限");o.Write(x,0,n);}
               var raw=o.ToArray();uint c=0;for(int i=b.Length-4;i<b.Length;i++)c=(c<<8)|b[i];
               if(Adler(raw)!=c)throw new InvalidDataException("zlib 校验错误");return raw;}}}

        /// <summary>
        /// XOR with i*(i-1) is its own inverse, so this one function both masks and unmasks. Bytes
        /// 0 and 1 get 0, byte 2 gets 2 and byte 3 gets 6, and buffers of 8 bytes or fewer are left
        /// unchanged.
        /// </summary>
        static void Mask(byte[] b){ if(b.Length>8)for(int i=0;i<9;i++)b[i]^=(byte)(i*(i-1)); }
        public static byte[] Encode(System.Collections.Generic.Dictionary<string,object> value)
        { var raw=System.Text.Encoding.Unicode.GetBytes(J.Write(value)); if(raw.Length>MaxMessage)throw new InvalidDataException("报文过长"); raw=Compress(raw); Mask(raw); return raw; }
        public static System.Collections.Generic.Dictionary<string,object> Decode(byte[] wire)
        { if(wire.Length>MaxMessage)throw new InvalidDataException("报文过长"); var b=(byte[])wire.Clone(); Mask(b); b=Inflate(b,MaxMessage);
          if(b.Length%2!=0)throw new InvalidDataException("UTF-16 字节数无效");
          var o=J.Read(new System.Text.UnicodeEncoding(false,false,true).GetString(b)) as System.Collections.Generic.Dictionary<string,object>;
          if(o==null)throw new InvalidDataException("报文须为 JSON 对象"); return o; }
        public static object[] Catalog(byte[] wire)
        { if(wire.Length>16*1024*1024)throw new InvalidDataException("目录过大"); var b=(byte[])wire.Clone();
          if(b.Length>64)for(int i=1;i<=64;i++)b[i]^=(byte)i; var o=J.Read(new System.Text.UTF8Encoding(false,true).GetString(Inflate(b,32*1024*1024))) as object[];
          if(o==null)throw new InvalidDataException("目录须为 JSON 数组"); return o; }
        public static byte[] Registration(int account,string id,int peerPort)
        { var b=new byte[53];b[0]=0x23;b[2]=0x91;string k=J.Digest(account.ToString(System.Globalization.CultureInfo.InvariantCulture)+"REGISTRATION_SALT");
          // Bytes 3–18 come from the first 32 hex digits of the digest and bytes 35–50 from the
          // first 32 of id, so id needs at least 32 hex characters. Bytes 19–34 stay zero, and the
          // port's low 16 bits are stored low byte first.
          for(int i=0;i<16;i++){b[3+i]=Convert.ToByte(k.Substring(i*2,2),16);b[35+i]=Convert.ToByte(id.Substring(i*2,2),16);} b[51]=(byte)peerPort;b[52]=(byte)(peerPort>>8);return b;}
    }
}
