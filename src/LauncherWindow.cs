/*
 * Builds a Windows Forms launcher window that picks a game folder, brings it up to date through
 * Updater, and then starts the game. The folder defaults to the launcher's own directory or a
 * LocalAppData path, and a saved preferences file overrides it. UpdateGame runs Updater.Prepare
 * and then Apply on a thread-pool task. Report sends progress back to the UI thread. The busy and
 * ready flags decide whether the buttons update or launch. If the user closes the window during an
 * update, the update is cancelled and the close waits until UpdateGame's finally block runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
namespace AvalonLauncher
{
    public sealed class LauncherWindow : Form
    {
        readonly Label status = new Label(), details = new Label(), folderLabel = new Label();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button play = new Button(), check = new Button(), folder = new Button(), cancel = new Button();
        /// <summary>
        /// Holds the chosen game folder. Its directory also receives launcher.log.
        /// </summary>
        readonly string preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DarkAgeOfAvalon", "launcher-folder.txt");
        string install;
        /// <summary>
        /// busy blocks overlapping updates. ready is set only after a successful update, so Play
        /// launches instead of updating. closing records a close request that is deferred until the
        /// update ends.
        /// </summary>
        bool busy, ready, closing;
        /// <summary>
        /// Non-null only while UpdateGame runs, so the cancel handler and FormClosing check it
        /// first.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// Kept so it can be disposed before the next update or when the window closes.
        /// </summary>
        Updater updater;
        public LauncherWindow(bool autoUpdate = true)
        {
            Text = "Dark Age of Avalon · Launcher"; ClientSize = new Size(860,580); MinimumSize = new Size(760,620); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(17,23,18); ForeColor = Color.FromArgb(235,230,215); Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
            var picture = new PictureBox{Dock=DockStyle.Top,Height=220,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Black};
            // The image is copied into a new Bitmap because Image.FromStream needs its stream to
            // stay open. The copy lets both the stream and the decoded image be disposed.
            using (var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Avalon.Artwork")) using (var img=Image.FromStream(s)) picture.Image = new Bitmap(img);
            Controls.Add(picture);
            var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(30,18,30,18),ColumnCount=1,RowCount=7};
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,35)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
            // Six fixed-height rows, then a 100 percent row that gives the remaining height to the
            // note.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute,29)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var brand=new Label{Text="DEINE REISE NACH AVALON",Dock=DockStyle.Fill,Font=new Font("Georgia",17),ForeColor=Color.FromArgb(216,184,125)};
            status.Text="Bereit zur Updateprüfung"; status.Dock=DockStyle.Fill; status.AutoEllipsis=true;
            // A maximum of 1000 gives tenth-of-a-percent steps, and Report scales progress to that
            // range.
            progress.Dock=DockStyle.Fill; progress.Margin=new Padding(0,3,0,8); progress.Maximum=1000;
            details.Dock=DockStyle.Fill; details.ForeColor=Color.Silver; details.Font=new Font("Segoe UI",9);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
            Style(play,"Prüfen",165,true);Style(check,"Erneut prüfen",135,false);Style(folder,"Spielordner",125,false);Style(cancel,"Abbrechen",115,false);
            buttons.Controls.AddRange(new Control[]{play,check,folder,cancel});
            folderLabel.Dock=DockStyle.Fill; folderLabel.Font=new Font("Segoe UI",8); folderLabel.ForeColor=Color.DarkGray; folderLabel.AutoEllipsis=true;
            var note=new Label{Text="Anmeldung mit deinem Spielkonto erfolgt im Spiel.   ·   Testversion",Dock=DockStyle.Fill,ForeColor=Color.DarkGray,Font=new Font("Segoe UI",9)};
            panel.Controls.Add(brand,0,0);panel.Controls.Add(status,0,1);panel.Controls.Add(progress,0,2);panel.Controls.Add(details,0,3);panel.Controls.Add(buttons,0,4);panel.Controls.Add(folderLabel,0,5);panel.Controls.Add(note,0,6);
            // Docking follows z-order, so bringing the Fill panel to the front makes it dock after
            // the top picture and fill only the space left over.
            Controls.Add(panel); panel.BringToFront();
            // Uses the launcher's own directory if the game executable sits beside it, and
            // otherwise a LocalAppData folder.
            install=File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DarkAgeOfAvalon.exe"))?AppDomain.CurrentDomain.BaseDirectory:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DarkAgeOfAvalon","Game");
            // A saved folder replaces the default. Read errors are ignored and the default is
            // kept.
            try{if(File.Exists(preferences))install=File.ReadAllText(preferences).Trim();}catch{}
            folderLabel.Text=install; cancel.Enabled=false;
            // When the window is shown with autoUpdate on, an update starts only if the game
            // binary already exists. Otherwise the window offers installation.
            Shown+=async(_,__)=>{if(!autoUpdate)return; if(File.Exists(Path.Combine(install,"DarkAgeOfAvalon/Binaries/Win64/DarkAgeOfAvalon.exe")))await UpdateGame();else{play.Text="Installieren";status.Text="Willkommen in Avalon.";details.Text="Vorhandenes Spiel? Wähle zuerst dessen Spielordner. Sonst klicke Installieren.";}};
            check.Click+=async(_,__)=>await UpdateGame();
            // ready is false until an update succeeds, so the first click always updates.
            play.Click+=async(_,__)=>{if(ready)Launch();else await UpdateGame();};
            cancel.Click+=(_,__)=>{if(cancellation!=null)cancellation.Cancel();};
            folder.Click+=async(_,__)=>{
                using(var f=new FolderBrowserDialog{Description="Spielordner wählen. Vorhandenes Paket: Ordner mit DarkAgeOfAvalon.exe auswählen.",SelectedPath=install})
                    if(f.ShowDialog(this)==DialogResult.OK){install=f.SelectedPath;Directory.CreateDirectory(Path.GetDirectoryName(preferences));File.WriteAllText(preferences,install);folderLabel.Text=install;}
                    else return;
                // Runs only after OK, once the new folder has been saved and shown.
                await UpdateGame();
            };
            // While busy, the close is refused and the update is cancelled. UpdateGame's finally
            // block calls Close again, and this handler then disposes the updater.
            FormClosing+=(sender,e)=>{if(busy){closing=true;e.Cancel=true;if(cancellation!=null)cancellation.Cancel();}else if(updater!=null)updater.Dispose();};
        }
        void Style(Button b,string text,int width,bool primary){b.Text=text;b.Width=width;b.Height=34;b.FlatStyle=FlatStyle.Flat;b.Margin=new Padding(0,0,9,0);b.BackColor=primary?Color.FromArgb(216,184,125):Color.FromArgb(36,44,34);b.ForeColor=primary?Color.FromArgb(17,23,18):ForeColor;b.FlatAppearance.BorderColor=Color.FromArgb(130,113,80);}
        /// <summary>
        /// Matches by process name. The check is handed to Updater and also used before launching.
        /// </summary>
        static bool GameRunning(){return Process.GetProcessesByName("DarkAgeOfAvalon").Length>0;}
        void Report(Progress p)
        {
            // Report is called from the worker task, so it posts to the UI thread and stops once
            // the form is gone.
            if(IsDisposed)return;
            // For example, 250e6 of 1e9 bytes gives 250/1000. Math.Min caps the value at 1000 if
            // received exceeds total. A total of 0 shows the verification text.
            BeginInvoke(new Action(()=>{status.Text=p.message;progress.Style=ProgressBarStyle.Continuous;progress.Value=p.total>0?(int)Math.Min(1000,1000.0*p.received/p.total):0;details.Text=p.total>0?string.Format("{0:0.0} / {1:0.0} MB herunterladen",p.received/1e6,p.total/1e6):"Dateien und Signaturen werden geprüft.";}));
        }
        async Task UpdateGame()
        {
            // busy is set before any await so a second click returns immediately.
            if(busy)return;busy=true;ready=false;play.Enabled=check.Enabled=folder.Enabled=false;cancel.Enabled=true;cancellation=new CancellationTokenSource();
            try
            {
                if(updater!=null){updater.Dispose();updater=null;}
                // Local copies let the worker task avoid the fields, because cancellation is
                // nulled in finally.
                string selected=install;CancellationToken token=cancellation.Token;
                string version=await Task.Run(()=>{
                    // The update source comes from the AVALON_UPDATES environment variable if it
                    // is set, and otherwise from the built-in address.
                    updater=new Updater(selected,Program.PublicKey(),new HttpsRepository(Environment.GetEnvironmentVariable("AVALON_UPDATES")??"https://avalon-updates.example/updates/"),Report,GameRunning);
                    // Prepare builds a plan and Apply carries it out under the same token. The
                    // plan's release version is returned for display.
                    var plan=updater.Prepare(token);updater.Apply(plan,token);return plan.release.version;
                });
                // Runs on the UI thread again after the await, so controls are set directly.
                ready=true;status.Text="Bereit für Avalon.";details.Text="Version "+version+" · Alle Spieldateien geprüft";
                progress.Value=progress.Maximum;play.Text="Spielen";
            }
            catch(Exception e)
            {
                // A requested cancellation, including one caused by closing the window, gets a
                // resume hint. Other failures show the exception message.
                ready=false;play.Text="Erneut versuchen";status.Text=cancellation.IsCancellationRequested?"Update unterbrochen – bereits geladene Blöcke bleiben erhalten.":"Update konnte nicht abgeschlossen werden.";
                details.Text=cancellation.IsCancellationRequested?"Mit „Erneut prüfen“ kannst du fortsetzen.":e.Message;
                // Appends a timestamped exception to launcher.log. Logging errors are swallowed so
                // they cannot replace the reported failure.
                try{Directory.CreateDirectory(Path.GetDirectoryName(preferences));File.AppendAllText(Path.Combine(Path.GetDirectoryName(preferences),"launcher.log"),DateTime.UtcNow.ToString("s")+" "+e+Environment.NewLine);}catch{}
            }
            finally
            {
                busy=false;play.Enabled=check.Enabled=folder.Enabled=true;cancel.Enabled=false;cancellation.Dispose();cancellation=null;
                // busy is now false, so a deferred Close passes through FormClosing.
                if(closing)Close();
            }
        }
        void Launch()
        {
            try
            {
                // Refuses to start a second copy of the game.
                if(GameRunning()){MessageBox.Show(this,"Das Spiel läuft bereits.");return;}
                string exe=Data.Safe(install,"DarkAgeOfAvalon/Binaries/Win64/DarkAgeOfAvalon.exe");
                // Passes a fixed server address and display flags, and starts the executable
                // directly in the install folder.
                var start=new ProcessStartInfo(exe,"203.0.113.6:7780 -fullscreen -UIProfile=RemotePlayer"){WorkingDirectory=install,UseShellExecute=false};
                // The process handle is released at once, and the game is not tracked afterwards.
                Process.Start(start)?.Dispose();status.Text="Avalon wurde gestartet.";
            }
            catch(Exception e){MessageBox.Show(this,e.Message,"Spielstart nicht möglich",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }
    }
}
