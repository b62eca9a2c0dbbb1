/*
 * Downloads a signed release manifest over HTTPS, checks it, finds which client files differ from
 * it, and rebuilds those files chunk by chunk before swapping them into place under a recovery
 * journal. ReadManifest fetches and RSA-verifies the envelope and runs Validate on the result.
 * Check then hashes local files to choose what to change. Install stages each changed file from
 * reused local chunks, the chunk cache or fresh downloads, backs up the live files, writes the
 * journal and commits. Recover runs at the start of Install and after a failed commit, and
 * restores files from the journal's backups; every path passes through Safe so it stays under
 * Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Classless {
 /// <summary>
 /// One piece of a file, named by the lowercase hex SHA-256 of its bytes; that hash is also its
 /// cache file name and download path.
 /// </summary>
 public class Chunk {
  public string hash;
  public int size;
 }

 /// <summary>
 /// The chunks, joined in order, must total size bytes and hash to hash.
 /// </summary>
 public class Entry {
  public string path;
  public string hash;
  public long size;
  public Chunk[] chunks;
 }

 public class Manifest {
  public int format;
  public string version;
  public string notes;
  public Entry[] files;
 }

 public class Envelope {
  public string payload;
  public string signature;
 }

 /// <summary>
 /// Journal record for one committed path; existed false means the commit created the file, so
 /// recovery deletes it rather than restoring it.
 /// </summary>
 public class Backup {
  public string path;
  public bool existed;
  public string hash;

 }

 public class Journal {
  public Backup[] files;
 }

 public class PatchCore {
  /// <summary>
  /// Every chunk but the last must be exactly 4 MiB (4194304 bytes), and a single chunk fetch is
  /// capped at its declared size.
  /// </summary>
  public const int ChunkSize = 4 * 1024 * 1024;
  public readonly string Root;
  public readonly string Feed;
  readonly string publicKey;
  /// <summary>
  /// Checked between files and chunks, and also aborts an HTTP request that is in flight.
  /// </summary>
  public CancellationToken Cancel = CancellationToken.None;
  /// <summary>
  /// When set, replaces the network entirely; only the length cap in Fetch still applies.
  /// </summary>
  public Func<string,byte[]> FetchOverride;
  public Action<int> CommitHook;
  public Action<string, int> Progress = delegate {};
  public Action BeforeCommit = delegate {};
  /// <summary>
  /// Reset by Install; counts only fetched chunk bytes, not chunks reused from the old file or the
  /// cache.
  /// </summary>
  public long Downloaded;
  public PatchCore(string root, string feed, string key) {
   // Trimming the trailing separator keeps the prefix test in Safe exact, e.g. "C:\Game\" becomes
   // "C:\Game".
   Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
   Feed = feed.TrimEnd('/') + "/";
   publicKey = key;
  }
  public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4000000, RecursionLimit = 32 }; }
  /// <summary>
  /// Yields 64 lowercase hex characters, the form IsHash accepts and the manifest hashes are
  /// compared against.
  /// </summary>
  public static string Hash(byte[] b){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
  public static string HashFile(string p){using(var f=File.OpenRead(p))using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
  public static bool IsHash(string s){return s != null && Regex.IsMatch(s, "\\A[a-f0-9]{64}\\z");}
  /// <summary>
  /// Accepts "v1." plus one to six digits and returns the number, so "v1.10" gives 10 and ranks
  /// above "v1.9".
  /// </summary>
  public static int Release(string v){if (v == null || !Regex.IsMatch(v, "\\Av1\\.[0-9]{1,6}\\z")) throw new InvalidDataException("Invalid release version."); return int.Parse(v.Substring(3));}
  /// <summary>
  /// Rejects relative paths with empty, dot or trailing-dot segments, backslashes, colons, invalid
  /// characters or reserved device names, then resolves the path and requires it to lie strictly
  /// inside Root. Returns the absolute path; internal .classless paths go through here too.
  /// </summary>
  public string Safe(string relative) {
   if (string.IsNullOrEmpty(relative) || relative.Length > 210 || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") || relative.Split('/').Any(x=>x==""||x=="."||x==".."||x.EndsWith(".")||x.EndsWith(" ")||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(x,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase))) throw new InvalidDataException("Unsafe update path.");
   string full=Path.GetFullPath(Path.Combine(Root,relative.Replace('/',Path.DirectorySeparatorChar)));
   if(!full.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update path escaped client folder.");
   // Walks from the full path up through Root to the drive root, and throws on any existing
   // ancestor that is a reparse point.
   for(string p=full;p!=null;p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked folders are not supported: "+p);
   return full;
  }
  /// <summary>
  /// A file of the base client itself: the executables and libraries at the top of the folder, and
  /// everything under Data. User folders such as WTF, Interface and .classless are not.
  /// </summary>
  public static bool BaseManaged(string p) {
   if (p.StartsWith("Data/", StringComparison.Ordinal)) return true;
   // Only top-level files count here: "foo.dll" is managed, "bin/foo.dll" is not.
   return p.IndexOf('/') < 0 && new[]{".exe",".dll"}.Contains(Path.GetExtension(p).ToLowerInvariant());
  }
  public static bool Managed(string p) {
   if (BaseManaged(p)) return true;
   if (p == "Wow.exe" || p == "realmlist.wtf" || p == "Data/enUS/realmlist.wtf" || p=="Data/patch-Y.MPQ" || p=="Data/patch-Z.MPQ" || p=="Data/enUS/patch-enUS-Z.MPQ") return true;
   // Under the two listed add-on folders, only these file types may be patched.
   return (p.StartsWith("Interface/AddOns/ClasslessWildcard/",StringComparison.Ordinal)||p.StartsWith("Interface/AddOns/ClasslessAdmin/",StringComparison.Ordinal))&&new[]{".lua",".toc",".xml",".blp",".tga"}.Contains(Path.GetExtension(p).ToLowerInvariant());
  }
  public void Validate(Manifest m) {
   // A manifest must be format 1 with between 1 and 3000 entries.
   if (m == null || m.format != 1 || m.files == null || m.files.Length == 0 || m.files.Length > 3000) throw new InvalidDataException("Unsupported patch manifest.");
   Release(m.version);
   HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach (Entry e in m.files) {
    // The set ignores case, so "Data/a.MPQ" and "Data/A.mpq" count as the same file.
    if (e == null || !Managed(e.path) || !seen.Add(e.path)) throw new InvalidDataException("Unapproved or duplicate patch file.");
    Safe(e.path); 
    // A 9437184-byte file needs chunks of 4194304, 4194304 and 1048576; sizes that sum to anything
    // else are rejected. An empty file with no chunks passes.
    if(!IsHash(e.hash)||e.size<0||e.size>4294967296L||e.chunks==null||e.chunks.Length>1024||e.chunks.Sum(c=>(long)c.size)!=e.size) throw new InvalidDataException("Invalid file metadata.");
    for(int i=0;i<e.chunks.Length;i++)if(!IsHash(e.chunks[i].hash)||e.chunks[i].size<1||e.chunks[i].size>ChunkSize||(i<e.chunks.Length-1&&e.chunks[i].size!=ChunkSize))throw new InvalidDataException("Invalid chunk metadata.");
   }
  }
  public byte[] Fetch(string relative, int max) {
   Cancel.ThrowIfCancellationRequested();
   if(FetchOverride!=null){var synthetic=FetchOverride(relative);if(synthetic.Length>max)throw new IOException("Response too large.");return synthetic;}
   // Redirects are disabled below, so any non-200 response, including a 3xx, fails instead of
   // leaving HTTPS.
   Uri u=new Uri(Feed+relative); if(u.Scheme!="https")throw new InvalidDataException("Updates require HTTPS.");
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   HttpWebRequest req=(HttpWebRequest)WebRequest.Create(u); req.AllowAutoRedirect=false; req.Timeout=30000; req.ReadWriteTimeout=30000; req.UserAgent="ClasslessLauncher/1.11";
   using(Cancel.Register(()=>req.Abort()))using(HttpWebResponse res=(HttpWebResponse)req.GetResponse()){
    if(res.StatusCode!=HttpStatusCode.OK||res.ContentLength>max)throw new IOException("Invalid update response.");
    // The cap is enforced while reading as well, because ContentLength is -1 when the server does
    // not send it.
    using(Stream s=res.GetResponseStream())using(MemoryStream m=new MemoryStream()){byte[] b=new byte[65536];int r;
     while((r=s.Read(b,0,b.Length))>0){Cancel.ThrowIfCancellationRequested();if(m.Length+r>max)throw new IOException("Update response too large.");m.Write(b,0,r);}return m.ToArray();
    }
   }
  }
  public Manifest ReadManifest() {
   // The tick count makes each request URL unique, so intermediate caches do not serve an old
   // manifest.
   Envelope outer=Json().Deserialize<Envelope>(Encoding.UTF8.GetString(Fetch("latest.json?check=" + DateTime.UtcNow.Ticks,3500000)));
   if(outer==null||outer.payload==null||outer.signature==null)throw new InvalidDataException("Missing release signature.");
   byte[] payload=Convert.FromBase64String(outer.payload);
   // The signature covers the raw decoded payload bytes and is checked before any of the payload
   // is deserialized.
   using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(outer.signature)))throw new InvalidDataException("Release signature verification failed.");}
   Manifest m=Json().Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
   Validate(m);
   string installed=Safe(".classless/installed-version.txt");
   // An equal version is allowed, so reinstalling the current release is not blocked.
   if(File.Exists(installed)&&Release(m.version)<Release(File.ReadAllText(installed).Trim()))throw new InvalidDataException("An older release was received. Downgrade blocked.");
   return m;
  }
  public List<Entry> Check(Manifest m) {
   Validate(m);
   List<Entry> missing=new List<Entry>();int n=0;
   // The percentage uses n before the increment, so it runs from 0 and stays below 100 during
   // checking.
   foreach (Entry e in m.files) { Cancel.ThrowIfCancellationRequested(); Progress("Checking " + e.path, 100*(n++)/m.files.Length);
    // The length test comes first, so files of the wrong size are never hashed.
    string local=Safe(e.path); if(!File.Exists(local)||new FileInfo(local).Length!=e.size||HashFile(local)!=e.hash)missing.Add(e);
   }
   return missing;
  }
  public static void Durable(string path, byte[] bytes) {
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   // Flush(true) pushes the bytes through to the disk, not just the OS buffer.
   using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)){fs.Write(bytes,0,bytes.Length);fs.Flush(true);}
  }
  public static void Atomic(string path, byte[] bytes) {
   string tmp = path + ".tmp";
   Durable(tmp,bytes);
   // A leftover .tmp from an earlier run is simply overwritten by FileMode.Create in Durable.
   if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
  }
  public void Recover() {
   string j=Safe(".classless/transaction.json");if(!File.Exists(j))return;
   Journal tx=Json().Deserialize<Journal>(File.ReadAllText(j));if(tx==null||tx.files==null)throw new IOException("Invalid recovery journal.");
   // Every backup is verified before anything is touched, so a damaged backup stops recovery with
   // no file changed and the journal kept.
   foreach(Backup b in tx.files){if(!Managed(b.path)&&b.path!=".classless/installed-version.txt")throw new IOException("Invalid recovery path.");Safe(b.path);string backup=Safe(".classless/backup/"+b.path);if(b.existed&&(!File.Exists(backup)||HashFile(backup)!=b.hash))throw new IOException("Recovery backup is missing or damaged: "+b.path);}
   foreach(Backup b in tx.files){string p=Safe(b.path);if(b.existed){Directory.CreateDirectory(Path.GetDirectoryName(p));File.Copy(Safe(".classless/backup/"+b.path),p,true);}else if(File.Exists(p))File.Delete(p);}
   // The journal is deleted last, so recovery that is interrupted runs again on the next call.
   File.Delete(j);Progress("Recovered the previous installation.",0);
  }
  public void Install(Manifest m, List<Entry> changed) {
   // Recover runs first, so an earlier interrupted commit is rolled back before new files are
   // staged.
   Validate(m);Recover();Downloaded=0;long done=0,total=changed.Sum(f=>f.size);int applied=0; var paths=new List<string>();
   foreach (Entry f in changed) {
    Cancel.ThrowIfCancellationRequested();string target=Safe(f.path);string stage=Safe(".classless/stage/"+f.path);Directory.CreateDirectory(Path.GetDirectoryName(stage));
    using(FileStream output=new FileStream(stage,FileMode.Create,FileAccess.Write,FileShare.None)){
     using(FileStream old=File.Exists(target)?File.OpenRead(target):null){long off=0;
      foreach(Chunk c in f.chunks){Cancel.ThrowIfCancellationRequested();byte[] existing=null;
       // An old chunk is reused only at the same offset, and only if its bytes hash to the chunk
       // hash.
       if(old!=null && old.Length>=off+c.size){existing=new byte[c.size];old.Position=off;int got=0,r;while(got<c.size&&(r=old.Read(existing,got,c.size-got))>0)got+=r;if(got!=c.size || Hash(existing)!=c.hash)existing=null;}
       string cache=Safe(".classless/cache/"+c.hash);byte[] bytes=existing;
       if(bytes==null&&File.Exists(cache)){byte[] cached=File.ReadAllBytes(cache);if(cached.Length==c.size&&Hash(cached)==c.hash)bytes=cached;}
       // Downloaded chunks are written to the cache before use, so a retry after a later failure
       // skips them.
       if(bytes==null){bytes=Fetch("chunks/"+c.hash,c.size);if(bytes.Length!=c.size||Hash(bytes)!=c.hash)throw new InvalidDataException("Download verification failed. Retry Update.");Durable(cache,bytes);Downloaded+=bytes.Length;}
       // The total == 0 guard avoids division by zero when every changed file is empty.
       output.Write(bytes,0,bytes.Length);off+=c.size;done+=c.size;Progress("Preparing "+f.path+"  •  "+(done/1048576)+" / "+(total/1048576)+" MB",total==0?100:(int)(100*done/total));
      }
      output.Flush(true);
     }
    }
    // The whole-file hash is checked after the chunk hashes, so the joined result must match as
    // well.
    if(HashFile(stage)!=f.hash)throw new InvalidDataException("File verification failed: "+f.path);paths.Add(f.path);
   }
   // All staging is done before this point; after BeforeCommit no further cancellation check
   // happens.
   Cancel.ThrowIfCancellationRequested();BeforeCommit();
   // The version file is added last, so it is replaced only after every other file.
   string installed=".classless/installed-version.txt";Durable(Safe(".classless/stage/"+installed),Encoding.UTF8.GetBytes(m.version));paths.Add(installed);
   List<Backup> backups=new List<Backup>();
   // Backups and their hashes are taken before the journal exists, which matches what Recover
   // later verifies.
   foreach(string path in paths){string live=Safe(path);string backup=Safe(".classless/backup/"+path);bool existed=File.Exists(live);if(existed){Directory.CreateDirectory(Path.GetDirectoryName(backup));File.Copy(live,backup,true);}backups.Add(new Backup{path=path,existed=existed,hash=existed?HashFile(backup):null});}
   // Written atomically before the first live file changes; while it exists, a commit is
   // unfinished.
   Atomic(Safe(".classless/transaction.json"),Encoding.UTF8.GetBytes(Json().Serialize(new Journal{files=backups.ToArray()})));
   try{
    // CommitHook receives the running count of paths already replaced.
    foreach(string path in paths){string target=Safe(path);string stage=Safe(".classless/stage/"+path);Directory.CreateDirectory(Path.GetDirectoryName(target));if(File.Exists(target))File.Replace(stage,target,null);else File.Move(stage,target);if(CommitHook!=null)CommitHook(++applied);}
    File.Delete(Safe(".classless/transaction.json"));
   }catch{Recover();throw;}
   Progress("Ready to play — "+m.version,100);
  }
 }
}
