using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AvalonLauncher;
using Xunit;
public class LauncherTests
{
    const string Game="DarkAgeOfAvalon/Binaries/Win64/DarkAgeOfAvalon.exe";
    static string Folder(){var d=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());Directory.CreateDirectory(d);return d;}
    // A release of the game stand-in and a data file of three and a half blocks.
    static UpdateServer Server(int port,out string release)
    {
        release=Folder();Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(release,Game)));File.Copy("DarkAgeOfAvalon.exe",Path.Combine(release,Game));
        // 3670016 bytes is 3.5 × 1048576: three full blocks and one of 524288 bytes.
        File.WriteAllBytes(Path.Combine(release,"data.pak"),Enumerable.Range(0,3670016).Select(i=>(byte)(i*7/5)).ToArray());
        return new UpdateServer(release,"1.2",port);
    }
    static Updater Updater(int port,string game,Action<Progress> report=null,bool running=false)
    {return new Updater(game,Program.PublicKey(),new HttpsRepository("http://127.0.0.1:"+port+"/"),report??(p=>{}),()=>running);}
    /// <summary>
    /// Locks the list as the server thread does while it appends.
    /// </summary>
    static int Blocks(UpdateServer s){lock(s.requests)return s.requests.Count(r=>r.StartsWith("blocks/"));}
    [Fact] public void InstallsThenChecksAndRepairsOnlyWhatChanged()
    {
        string release,game=Folder();
        using(var server=Server(47311,out release))using(var u=Updater(47311,game))
        {
            var plan=u.Prepare(default);u.Apply(plan,default);
            // Five block requests: four for data.pak and one for the executable.
            Assert.Equal("1.2",plan.release.version);Assert.Equal(File.ReadAllBytes(Path.Combine(release,"data.pak")),File.ReadAllBytes(Path.Combine(game,"data.pak")));Assert.Equal(5,Blocks(server));
            Assert.Empty(u.Prepare(default).files);
            // Flipping one bit keeps the size, so only the hash comparison in Prepare can notice
            // it.
            var data=File.ReadAllBytes(Path.Combine(game,Game));data[0]^=1;File.WriteAllBytes(Path.Combine(game,Game),data);
            plan=u.Prepare(default);u.Apply(plan,default);
            // Only the executable is planned, costing one more block request, and the cache is
            // gone after success.
            Assert.Equal(new[]{Game},plan.files.Select(f=>f.path));Assert.Equal(6,Blocks(server));Assert.False(Directory.Exists(Path.Combine(game,".launcher-blocks")));
        }
    }
    [Fact] public void CancelledUpdateKeepsItsBlocksAndResumes()
    {
        string release,game=Folder();var cancel=new CancellationTokenSource();
        using(var server=Server(47312,out release))
        {
            // Cancels once more than one block's worth of bytes has been written. The next
            // cancellation check throws, leaving the fetched blocks cached.
            using(var u=Updater(47312,game,p=>{if(p.received>1048576)cancel.Cancel();}))Assert.Throws<OperationCanceledException>(()=>u.Apply(u.Prepare(default),cancel.Token));
            int before=Blocks(server);
            // A new updater reuses the cached blocks, so the total stays at five requests.
            using(var u=Updater(47312,game))u.Apply(u.Prepare(default),default);
            Assert.Equal(5,Blocks(server));Assert.True(before>0&&before<5);Assert.Equal(File.ReadAllBytes(Path.Combine(release,"data.pak")),File.ReadAllBytes(Path.Combine(game,"data.pak")));
        }
    }
    [Fact] public void RefusesForgedReleaseDamagedBlockAndRunningGame()
    {
        string release,game=Folder();
        using(var server=Server(47313,out release))
        {
            // One trailing space changes the signed bytes, so Prepare must reject the signature.
            var json=server.content["release.json"];server.content["release.json"]=json.Concat(new[]{(byte)' '}).ToArray();
            using(var u=Updater(47313,game))Assert.Contains("Signatur",Assert.Throws<InvalidDataException>(()=>u.Prepare(default)).Message);
            server.content["release.json"]=json;
            // Every block becomes a single byte whose hash no longer matches its name.
            foreach(var k in server.content.Keys.Where(k=>k.StartsWith("blocks/")).ToList())server.content[k]=new byte[]{1};
            using(var u=Updater(47313,game))Assert.Throws<InvalidDataException>(()=>u.Apply(u.Prepare(default),default));
            // With the game reported as running, Apply throws before downloading anything.
            using(var u=Updater(47313,game,null,true))Assert.Throws<InvalidOperationException>(()=>u.Apply(u.Prepare(default),default));
            // After all three refusals, no file exists in the game folder outside the block cache,
            // so no .part file was left behind.
            Assert.DoesNotContain(Directory.GetFiles(game,"*",SearchOption.AllDirectories),f=>!f.Contains(".launcher-blocks"));
        }
    }
    [Fact] public void RefusesPathsOutsideTheFolderAndOversizedOrMissingAnswers()
    {
        // ../x escapes the root, and /etc/passwd is rooted.
        Assert.Throws<InvalidDataException>(()=>Data.Safe("/tmp/game","../x"));Assert.Throws<InvalidDataException>(()=>Data.Safe("/tmp/game","/etc/passwd"));
        string release;
        using(Server(47314,out release))
        {
            var repository=new HttpsRepository("http://127.0.0.1:47314/");
            // release.json exceeds 10 bytes, and an unknown path gives 404, which becomes an
            // IOException.
            Assert.Throws<InvalidDataException>(()=>repository.Get("release.json",10,default));Assert.Throws<IOException>(()=>repository.Get("missing",10,default));
        }
    }
    // One window for both: under Mono, await continues only on the first UI thread of a process.
    [Fact] public void PlayInstallsAndStartsTheGameAndClosingWaitsForTheUpdate()
    {
        string release,game=Folder(),data=Folder(),own=Path.Combine(data,"DarkAgeOfAvalon"),arguments=Path.Combine(game,"arguments.txt");
        Directory.CreateDirectory(own);File.WriteAllText(Path.Combine(own,"launcher-folder.txt"),game);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",data);Environment.SetEnvironmentVariable("AVALON_UPDATES","http://127.0.0.1:47315/");
        using(Server(47315,out release))
        {
            var ui=new Thread(()=>{
                var w=new LauncherWindow();var timer=new System.Windows.Forms.Timer{Interval=200,Enabled=true};
                // The buttons are private fields, read by name through reflection.
                Func<string,Button> b=n=>(Button)typeof(LauncherWindow).GetField(n,System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(w);
                timer.Tick+=(_,__)=>{if(!File.Exists(arguments)&&(b("play").Text=="Installieren"||b("play").Text=="Spielen"))b("play").PerformClick();else if(File.Exists(arguments)&&b("check").Enabled){b("check").PerformClick();w.Close();}};
                Application.Run(w);});
            // Windows Forms needs an STA thread, and the join bounds the test to 60 seconds.
            ui.SetApartmentState(ApartmentState.STA);ui.Start();Assert.True(ui.Join(60000));
        }
        Assert.Equal("203.0.113.6:7780 -fullscreen -UIProfile=RemotePlayer",File.ReadAllText(arguments));Assert.Contains("OperationCanceled",File.ReadAllText(Path.Combine(own,"launcher.log")));
    }
}
