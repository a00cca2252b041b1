/*
 * Keeps a game folder in line with a signed release. Prepare fetches release.json and release.sig
 * and checks the RSA signature over the raw JSON. It then lists each file that is missing or whose
 * size or SHA-256 differs, forming a Plan. Apply, called with that Plan, first refuses if the game
 * is running. It then rebuilds each listed file from blocks named by their SHA-256, reusing blocks
 * cached in .launcher-blocks or fetching them, verifies the whole file and swaps it in. Data.Safe
 * keeps every release path and block name inside its root folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
namespace AvalonLauncher
{
    /// <summary>
    /// Prepare's messages leave received and total at zero; only block writes in Apply fill them.
    /// </summary>
    public sealed class Progress {public string message;public long received,total;}
    public sealed class ReleaseFile {public string path,sha256;public long size;public string[] blocks;}
    public sealed class Release {public string version;public ReleaseFile[] files;}
    /// <summary>
    /// total sums the sizes of the files that need fetching and is the denominator of Apply's
    /// progress.
    /// </summary>
    public sealed class Plan {public Release release;public List<ReleaseFile> files=new List<ReleaseFile>();public long total;}
    public static class Data
    {
        /// <summary>The full path of relative inside root; throws when it leads outside root.</summary>
        public static string Safe(string root,string relative)
        {
            // Adding the separator stops a prefix match on a sibling folder: root /tmp/game must
            // not accept /tmp/gamex/a. For ../x the full path is /tmp/x, which lacks the
            // /tmp/game/ prefix and is rejected.
            string r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,p=Path.GetFullPath(Path.Combine(r,relative));
            // A rooted relative path is refused even when it points inside root, because
            // Path.Combine would otherwise use it unchanged.
            if(Path.IsPathRooted(relative)||!p.StartsWith(r,StringComparison.Ordinal))throw new InvalidDataException("Ungültiger Pfad im Release: "+relative);
            return p;
        }
        /// <summary>
        /// Gives 64 lowercase hex digits without dashes, the form the release lists for files and
        /// blocks.
        /// </summary>
        public static string Hash(byte[] data){return Hash(new MemoryStream(data));}
        public static string Hash(string file){using(var s=File.OpenRead(file))return Hash(s);}
        static string Hash(Stream s){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    }
    public sealed class HttpsRepository : IRepository
    {
        readonly string address;
        public HttpsRepository(string address){this.address=address;}
        /// <summary>
        /// Reads the whole body into memory and fails as soon as a read would take it past maximum
        /// bytes. An HTTP error such as 404 surfaces from GetResponse as a WebException and becomes
        /// an IOException. If cancellation caused it, an OperationCanceledException is thrown
        /// instead. address is prefixed as is, so it must end with a slash.
        /// </summary>
        public byte[] Get(string path,int maximum,CancellationToken cancel)
        {
            var request=WebRequest.CreateHttp(address+path);
            // Cancelling aborts the request, which ends a blocked read.
            try{using(cancel.Register(request.Abort))using(var response=request.GetResponse())using(var s=response.GetResponseStream())
            {
                var m=new MemoryStream();var b=new byte[81920];int n;
                while((n=s.Read(b,0,b.Length))>0){if(m.Length+n>maximum)throw new InvalidDataException(path+" ist größer als erlaubt.");m.Write(b,0,n);}
                return m.ToArray();
            }}
            catch(WebException e){cancel.ThrowIfCancellationRequested();throw new IOException("Der Updateserver ist nicht erreichbar ("+path+"): "+e.Message,e);}
        }
    }
    public sealed class Updater : IDisposable
    {
        /// <summary>
        /// One MiB, which is also the most bytes Apply accepts for one block download.
        /// </summary>
        const int Block=1048576;
        readonly string folder,cache;readonly RSA key;readonly IRepository repository;readonly Action<Progress> report;readonly Func<bool> gameRunning;
        public Updater(string folder,RSA key,IRepository repository,Action<Progress> report,Func<bool> gameRunning)
        {this.folder=folder;cache=Path.Combine(folder,".launcher-blocks");this.key=key;this.repository=repository;this.report=report;this.gameRunning=gameRunning;}
        public Plan Prepare(CancellationToken cancel)
        {
            report(new Progress{message="Release wird geprüft …"});
            // The JSON may be up to 16 MiB (1<<24) and the signature up to 4096 bytes.
            byte[] json=repository.Get("release.json",1<<24,cancel),signature=repository.Get("release.sig",4096,cancel);
            // Verification covers the exact bytes received before any parsing, so even one added
            // byte rejects the release.
            if(!key.VerifyData(json,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Die Signatur des Releases ist ungültig.");
            var plan=new Plan{release=new JavaScriptSerializer{MaxJsonLength=1<<24}.Deserialize<Release>(Encoding.UTF8.GetString(json))};
            foreach(var f in plan.release.files)
            {
                cancel.ThrowIfCancellationRequested();report(new Progress{message="Prüfe "+f.path});
                string p=Data.Safe(folder,f.path);
                // The size check short-circuits, so a file is hashed only when it exists with the
                // expected length.
                if(!File.Exists(p)||new FileInfo(p).Length!=f.size||Data.Hash(p)!=f.sha256){plan.files.Add(f);plan.total+=f.size;}
            }
            return plan;
        }
        public void Apply(Plan plan,CancellationToken cancel)
        {
            // An up-to-date plan returns before the running-game check, so it succeeds while the
            // game runs.
            if(plan.files.Count==0)return;
            if(gameRunning())throw new InvalidOperationException("Das Spiel läuft noch. Beende es vor dem Update.");
            // received runs across all files so progress climbs towards plan.total.
            Directory.CreateDirectory(cache);long received=0;
            foreach(var f in plan.files)
            {
                // Each file is assembled beside its target and moved into place only once it matches.
                string p=Data.Safe(folder,f.path),temp=p+".part";Directory.CreateDirectory(Path.GetDirectoryName(p));
                // The finally removes the .part file after any failure or cancellation. After a
                // successful move the .part file is already gone, and File.Delete ignores a
                // missing file.
                try
                {
                    using(var o=File.Create(temp))foreach(var b in f.blocks)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // A cached block is rehashed, so a damaged cache entry is fetched again
                        // rather than used.
                        string c=Data.Safe(cache,b);byte[] d=File.Exists(c)?File.ReadAllBytes(c):null;
                        // A downloaded block is cached only after its hash matches its name.
                        if(d==null||Data.Hash(d)!=b){d=repository.Get("blocks/"+b,Block,cancel);if(Data.Hash(d)!=b)throw new InvalidDataException("Ein Block von "+f.path+" ist beschädigt.");File.WriteAllBytes(c,d);}
                        o.Write(d,0,d.Length);received+=d.Length;report(new Progress{message="Lade "+f.path,received=received,total=plan.total});
                    }
                    // The whole-file hash also catches a block list that does not add up to the
                    // listed file.
                    if(Data.Hash(temp)!=f.sha256)throw new InvalidDataException(f.path+" ist nach dem Laden beschädigt.");
                    // File.Move fails when the target exists, hence the delete first.
                    File.Delete(p);File.Move(temp,p);
                }
                finally{File.Delete(temp);}
            }
            // The cache is removed only after every file succeeds. After an exception it stays,
            // and a later Apply reuses its blocks.
            Directory.Delete(cache,true);
        }
        /// <summary>
        /// The updater owns the key it was given and disposes it.
        /// </summary>
        public void Dispose(){key.Dispose();}
    }
}
