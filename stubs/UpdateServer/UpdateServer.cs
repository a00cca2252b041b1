// Stand-in for the maker's update server: publishes a folder as a release signed with the private key
// (release.key, a CSP blob) whose public half Program.PublicKey() gives, and serves it on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
public sealed class UpdateServer : IDisposable
{
    readonly HttpListener listener=new HttpListener();
    /// <summary>What is served, by path; requests lists the paths asked for.</summary>
    public readonly Dictionary<string,byte[]> content=new Dictionary<string,byte[]>();public readonly List<string> requests=new List<string>();
    static void Main(string[] a){using(new UpdateServer(a[0],a[1],int.Parse(a[2]))){Console.WriteLine("Serving http://127.0.0.1:"+a[2]+"/");Thread.Sleep(Timeout.Infinite);}}
    static string Hash(byte[] d){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(d)).Replace("-","").ToLowerInvariant();}
    public UpdateServer(string folder,string version,int port)
    {
        var files=new List<object>();folder=Path.GetFullPath(folder).TrimEnd('/')+"/";
        foreach(var f in Directory.GetFiles(folder,"*",SearchOption.AllDirectories))
        {
            byte[] d=File.ReadAllBytes(f);var blocks=new List<string>();
            for(int i=0;i<d.Length;i+=1048576){var b=new byte[Math.Min(1048576,d.Length-i)];Array.Copy(d,i,b,0,b.Length);string h=Hash(b);blocks.Add(h);content["blocks/"+h]=b;}
            files.Add(new{path=f.Substring(folder.Length),size=d.Length,sha256=Hash(d),blocks});
        }
        var json=content["release.json"]=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new{version,files}));
        using(var s=GetType().Assembly.GetManifestResourceStream("release.key"))using(var key=new RSACryptoServiceProvider())
        {var blob=new byte[s.Length];s.Read(blob,0,blob.Length);key.ImportCspBlob(blob);content["release.sig"]=key.SignData(json,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);}
        listener.Prefixes.Add("http://127.0.0.1:"+port+"/");listener.Start();new Thread(Serve){IsBackground=true}.Start();
    }
    void Serve()
    {
        while(listener.IsListening)try
        {
            var c=listener.GetContext();string path=c.Request.Url.AbsolutePath.Substring(1);byte[] b;
            lock(requests)requests.Add(path);
            if(content.TryGetValue(path,out b)){c.Response.ContentLength64=b.Length;c.Response.OutputStream.Write(b,0,b.Length);}else c.Response.StatusCode=404;
            c.Response.Close();
        }
        catch{}
    }
    public void Dispose(){listener.Close();}
}
