/*
 * Reads table rows out of a SQLite 3 database file held wholly in memory, first decrypting it in
 * place when its first 16 bytes are not the SQLite header. The constructor checks the file's size
 * and page layout, picks the text encoding, then walks the schema tree on page 1 to note each
 * table's root page, column names and INTEGER PRIMARY KEY position. Read looks up that entry and
 * has ReadPage walk the table's b-tree, with Record turning each cell's payload into values. Any
 * structural problem throws InvalidDataException.
 */
namespace Bravato.Controller {
    using System; using System.Collections.Generic; using System.Collections;
    using System.Globalization; using System.IO; using System.Linq;
    using System.Security.Cryptography; using System.Text;
    using System.Text.RegularExpressions; using System.Web.Script.Serialization;
    internal sealed class LegacyDatabase {
        readonly byte[] bytes; readonly int pageSize, usable; readonly Encoding encoding;
        /// <summary>
        /// Per table: root page, column names in declaration order, and the index of the INTEGER
        /// PRIMARY KEY column or -1.
        /// </summary>
        readonly Dictionary<string, Tuple<int, string[], int>> tables = new Dictionary<string, Tuple<int, string[], int>>(StringComparer.OrdinalIgnoreCase);
        public LegacyDatabase(string path) {
            FileInfo source=new FileInfo(path); if(source.Length<512||source.Length>268435456)throw new InvalidDataException("旧版数据库大小无效"); bytes=File.ReadAllBytes(path); var header=Encoding.ASCII.GetBytes("SQLite format 3\0");
            // The key is the MD5 hash of a fixed passphrase followed by the file's first 16 bytes;
            // the 16-byte hash written twice gives a 32-byte AES key.
            if(!bytes.Take(16).SequenceEqual(header)) { var pass=Encoding.UTF8.GetBytes("aes-ecb-256:5484f4d0acc2c27aaad928cd3193b9a2"); byte[] key; using(var md=MD5.Create()) key=md.ComputeHash(pass.Concat(bytes.Take(16)).ToArray()); using(var aes=Aes.Create()) {
                // Decrypts everything after byte 96 in place, so with no padding the file length
                // minus 96 must be a whole number of 16-byte blocks, or the decryptor throws.
                aes.Mode=CipherMode.ECB;aes.Padding=PaddingMode.None;aes.Key=key.Concat(key).ToArray();using(var d=aes.CreateDecryptor()) {var dec=d.TransformFinalBlock(bytes,96,bytes.Length-96);Buffer.BlockCopy(dec,0,bytes,96,dec.Length);} Buffer.BlockCopy(header,0,bytes,0,16);}}
            // A stored page size of 1 means 65536. Byte 20 is the reserved space at the end of
            // each page, which usable leaves out.
            pageSize=U16(16); if(pageSize==1)pageSize=65536; if(pageSize<512||pageSize>65536||(pageSize&(pageSize-1))!=0||bytes.Length%pageSize!=0)throw new InvalidDataException("旧版数据库页格式无效"); usable=pageSize-bytes[20];
            // Header value 2 means UTF-16 little-endian and 3 means big-endian. Any other value is
            // read as UTF-8.
            switch((int)U32(56)) { case 2: encoding=Encoding.Unicode; break; case 3: encoding=Encoding.BigEndianUnicode; break; default: encoding=Encoding.UTF8; break; }
            // Schema rows are type, name, tbl_name, rootpage and sql. Only tables with a positive
            // root page are kept, and a later name that differs only in case overwrites an earlier
            // one.
            foreach(var row in ReadPage(1,new HashSet<int>(),0)) if(row.Length>=5 && Convert.ToString(row[0])=="table") { string name=Convert.ToString(row[1]), sql=Convert.ToString(row[4]); int root=Convert.ToInt32(row[3]), key; if(root>0)tables[name]=Tuple.Create(root,Columns(sql,out key),key); }
        }
        /// <summary>
        /// Splits the text between the first '(' and its matching ')' on commas at depth zero,
        /// ignoring brackets inside quotes. "t(id INTEGER PRIMARY KEY, [a b] TEXT, CHECK(x&gt;0))"
        /// gives columns id and "a b", with key set to 0.
        /// </summary>
        static string[] Columns(string sql,out int key) {
            key=-1; var open=sql.IndexOf('('); int depth=0; char quote=(char)0; var parts=new List<string>(); int start=open+1;
            for(int i=start;i<sql.Length;i++) { char c=sql[i]; if(quote!=0) { if(c==quote)quote=(char)0; continue; } if(c=='[')quote=']'; else if(c=='\''||c=='"'||c=='`')quote=c; else {
                if(c=='(')depth++; if(c==')') { if(depth==0) { parts.Add(sql.Substring(start,i-start)); break; } depth--; } if(c==','&&depth==0) { parts.Add(sql.Substring(start,i-start)); start=i+1; } } }
            // Table constraint clauses name no column. The name is the first bracketed, quoted or
            // backticked group, or else the first run of non-space characters.
            var cols=new List<string>(); foreach(var raw in parts) { string s=raw.Trim(); if(Regex.IsMatch(s,"^(CONSTRAINT|PRIMARY|UNIQUE|CHECK|FOREIGN)\\b",RegexOptions.IgnoreCase))continue; var m=Regex.Match(s,"^(?:\\[([^]]+)\\]|\"([^\"]+)\"|`([^`]+)`|([^\\s]+))"); if(!m.Success)throw new InvalidDataException("旧版数据库字段格式无效"); if(Regex.IsMatch(s.Substring(m.Length),"^\\s+INTEGER\\s+PRIMARY\\s+KEY\\b",RegexOptions.IgnoreCase))key=cols.Count; cols.Add(m.Groups.Cast<Group>().Skip(1).First(g=>g.Success).Value); }
            return cols.ToArray(); }
        /// <summary>
        /// An unknown table gives an empty list. A record shorter than the column list leaves the
        /// later names out of its row. A column declared INTEGER PRIMARY KEY, which the file stores as
        /// null, reads as the row's id.
        /// </summary>
        public List<Dictionary<string,object>> Read(string table) { Tuple<int,string[],int> info; if(!tables.TryGetValue(table,out info))return new List<Dictionary<string,object>>(); var rows=new List<Dictionary<string,object>>(); foreach(var v in ReadPage(info.Item1,new HashSet<int>(),0,info.Item3)) { var row=new Dictionary<string,object>(); for(int i=0;i<Math.Min(v.Length,info.Item2.Length);i++) row[info.Item2[i]]=v[i]; rows.Add(row); } return rows; }
        /// <summary>
        /// The sum is taken as long so that a large offset cannot wrap past the check.
        /// </summary>
        void Bounds(int offset,int length) { if(offset<0||length<0||(long)offset+length>bytes.Length)throw new InvalidDataException("旧版数据库不完整，已保留原文件"); }
        int U16(int o) { Bounds(o,2); return (bytes[o]<<8)+bytes[o+1]; } uint U32(int o) { Bounds(o,4); return ((uint)bytes[o]<<24)|((uint)bytes[o+1]<<16)|((uint)bytes[o+2]<<8)|bytes[o+3]; }
        /// <summary>
        /// Big-endian 7-bit groups, high bit meaning more follow. A ninth byte adds all 8 bits. The
        /// bytes 0x81 0x00 give 128.
        /// </summary>
        static ulong Var(byte[] b,ref int pos) { ulong r=0; for(int i=0;i<9;i++) { if(pos>=b.Length)throw new InvalidDataException("旧版数据库记录不完整"); byte x=b[pos++]; if(i==8)return (r<<8)|x; r=(r<<7)|(uint)(x&0x7F); if(x<0x80)return r;} throw new InvalidDataException("旧版数据库数字无效"); }
        object[] Record(byte[] payload) {
            int pos=0; int headerEnd=checked((int)Var(payload,ref pos)); if(headerEnd<pos||headerEnd>payload.Length)throw new InvalidDataException("旧版数据库记录头无效"); var serial=new List<ulong>(); while(pos<headerEnd)serial.Add(Var(payload,ref pos)); if(pos!=headerEnd)throw new InvalidDataException("旧版数据库记录头无效"); var vals=new List<object>(); int body=headerEnd;
            // Serial types 1 to 6 are sign-extended integers of 1, 2, 3, 4, 6 and 8 bytes; 7 is a
            // big-endian double; 8 and 9 are 0 and 1. From 12 up, even is a blob and odd is text
            // of (s-12)/2 bytes, so 23 is 5 bytes of text.
            foreach(var s in serial) { int size=s<=4?(int)s:s==5?6:s<=7?8:s<=11?0:checked((int)((s-12)/2)); if(body+size>payload.Length)throw new InvalidDataException("旧版数据库字段越界"); object v=null; if(s>=1&&s<=6) { long n=(payload[body]&0x80)==0?0:-1; for(int i=0;i<size;i++)n=(n<<8)|payload[body+i]; v=n;} else if(s==7) { var d=payload.Skip(body).Take(8).Reverse().ToArray(); v=BitConverter.ToDouble(d,0);} else if(s==8||s==9) v=(int)s-8; else if(s>=12) v=((s&1)==1)?encoding.GetString(payload,body,size):(object)payload.Skip(body).Take(size).ToArray(); else if(s==10||s==11)throw new InvalidDataException("旧版数据库字段类型无效"); vals.Add(v); body+=size; }
            return vals.ToArray(); }
        /// <summary>
        /// Runs lazily, so errors appear while enumerating. Type 5 pages recurse through each child
        /// and then the right-most pointer at h+8, while type 13 pages hold rows. The shared
        /// visited set and the depth cap stop loops. With usable 4096, x is 4061 and m is 489; a
        /// payload of 5000 keeps 908 bytes locally, and the rest follows on overflow pages of 4092
        /// bytes each, behind a 4-byte link.
        /// </summary>
        IEnumerable<object[]> ReadPage(int page,HashSet<int> visited,int depth,int key=-1) { if(page<1||page>bytes.Length/pageSize||depth>64||!visited.Add(page))throw new InvalidDataException("旧版数据库页链无效"); int offset=(page-1)*pageSize; int h=offset+(page==1?100:0); Bounds(h,12); int type=bytes[h],count=U16(h+3),ptrOffset=type==5?12:8,limit=offset+usable; if((type!=5&&type!=13)||h+ptrOffset+count*2>limit)throw new InvalidDataException("旧版数据库表格式无效"); for(int i=0;i<count;i++) { int cell=offset+U16(h+ptrOffset+i*2); if(cell<offset||cell>=offset+usable)throw new InvalidDataException("旧版数据库记录位置无效"); if(type==5) { foreach(var child in ReadPage(checked((int)U32(cell)),visited,depth+1,key))yield return child; continue; } int p=cell; long payLen=checked((long)Var(bytes,ref p)); long rowid=(long)Var(bytes,ref p); if(payLen<1||payLen>33554432)throw new InvalidDataException("旧版数据库记录过大"); int localLen=(int)payLen; int x=usable-35,m=(usable-12)*32/255-23; if(payLen>x) { localLen=m+(int)((payLen-m)%(usable-4)); if(localLen>x)localLen=m; } if(p+localLen+(payLen>localLen?4:0)>limit)throw new InvalidDataException("旧版数据库记录越界"); var payload=new byte[(int)payLen]; Buffer.BlockCopy(bytes,p,payload,0,localLen); int off=localLen,next=payLen>localLen?checked((int)U32(p+localLen)):0; var seen=new HashSet<int>(); while(off<payLen) { if(next<1||next>bytes.Length/pageSize||!seen.Add(next))throw new InvalidDataException("旧版数据库溢出页无效"); int po=(next-1)*pageSize; int take=Math.Min(usable-4,(int)payLen-off); Buffer.BlockCopy(bytes,po+4,payload,off,take); off+=take; next=checked((int)U32(po)); } var record=Record(payload); if(key>=0&&key<record.Length&&record[key]==null)record[key]=rowid; yield return record; } if(type==5) { foreach(var child in ReadPage(checked((int)U32(h+8)),visited,depth+1,key))yield return child; } }
    }
}
