/*
 * Runs a single-instance desktop launcher that checks a game client folder against a signed
 * release feed, downloads changed files, installs a fresh client and manages a switchable graphics
 * environment. Main takes a named mutex and builds the window from embedded XAML; Run wires the
 * buttons to async actions. Each long action sets the busy flag, creates a new
 * CancellationTokenSource and runs the work with Task.Run while ShowProgress marshals status back
 * to the UI thread. Check must run before Update, because Check builds the patch core, manifest
 * and change list that Update consumes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Classless
{
    /// <summary>
    /// Holds all window state in instance fields, so one Launcher drives one window for the life of
    /// the process.
    /// </summary>
    public class Launcher
    {
        const string Feed = "https://patches.fenvatro.example/";
        Window window;
        TextBlock status, folder, release, notes;
        Button check, update, play, browse;
        ProgressBar progress;
        Graphics graphics;
        DispatcherTimer gameWatch;
        /// <summary>
        /// Holds whether the game process was seen on the previous timer tick, so the tick handler
        /// can detect the moment it exits.
        /// </summary>
        bool watchedGame;
        /// <summary>
        /// Per-user file holding the chosen client folder as plain text; its directory also holds
        /// launcher.log.
        /// </summary>
        string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClasslessLauncher", "folder.txt");
        PatchCore core;
        Manifest manifest;
        List<Entry> changes;
        /// <summary>
        /// True while a check, update, install or repair runs; handlers return early or turn the
        /// Update button into Cancel while it is set.
        /// </summary>
        bool busy;
        /// <summary>
        /// Replaced at the start of every long action, so Cancel only affects the action currently
        /// running.
        /// </summary>
        CancellationTokenSource cancel;
        /// <summary>
        /// Client folder with no trailing backslash; every path check and the game launch are built
        /// from it.
        /// </summary>
        string root;

        /// <summary>
        /// Reads an embedded assembly resource as text; callers use it for the window XAML and the
        /// public key.
        /// </summary>
        static string Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }
        [STAThread] public static int Main(string[] args)
        {
            // The preview render mode uses a different mutex name, so a screenshot run can start
            // while a normal launcher is open.
            using (Mutex m = new Mutex(false, "Local\\FenvatroClasslessLauncher" + (args.Contains("--render") ? "Preview" : "")))
            {
                try
                {
                    // A short servicing handoff must never fail because the previous
                    // elevated launcher has not released the instance lock yet.
                    if (!m.WaitOne(args.Contains("--elevated") ? 10000 : 0))
                    {
                        // Only a wait that times out lands here: an elevated start waits up to
                        // 10000 ms and a normal start does not wait at all.
                        System.Windows.MessageBox.Show("The Classless launcher is already open."); return 1;
                    }
                }
                catch (AbandonedMutexException) { }
                try {
                    // Any exception from building or running the window is shown in a message box,
                    // and the process exits with 1.
                    Application app=new Application();
                    new Launcher().Run(app,args); return 0;
                }
                catch(Exception ex) { System.Windows.MessageBox.Show(ex.Message,"Classless Launcher"); return 1; }
                finally { m.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Looks up a named element in the parsed XAML and casts it, so a name that is missing or
        /// has another type fails only when it is used.
        /// </summary>
        T Get<T>(string n) { return (T)window.FindName(n); }
        void Run(Application app,string[] args)
        {
            window=(Window)XamlReader.Parse(Resource("Launcher.xaml"));
            using(Stream iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Classless.ico"))
            {
                var icon=new BitmapImage();icon.BeginInit();icon.CacheOption=BitmapCacheOption.OnLoad;
                icon.StreamSource=iconStream;icon.EndInit();window.Icon=icon;
            }
            status=Get<TextBlock>("Status"); folder=Get<TextBlock>("Folder"); release=Get<TextBlock>("Release"); notes=Get<TextBlock>("Notes");
            check=Get<Button>("Check"); update=Get<Button>("Update"); play=Get<Button>("Play"); browse=Get<Button>("Browse");
            progress=Get<ProgressBar>("Progress");
            // By default the launcher's own folder is the client; the saved folder is used only
            // when Wow.exe is not beside the launcher.
            root=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if(!File.Exists(Path.Combine(root,"Wow.exe")) && File.Exists(config)) root=File.ReadAllText(config).Trim();
            browse.Click+=async (s,e) => {
                using(System.Windows.Forms.FolderBrowserDialog d=new System.Windows.Forms.FolderBrowserDialog())
                {
                    d.Description="Select an existing WoW folder, or use Install fresh client for a new installation";d.SelectedPath=root;
                    if(d.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;
                    root=d.SelectedPath;
                }
                // Saves the choice before checking, so the next start reopens the same folder.
                Directory.CreateDirectory(Path.GetDirectoryName(config));File.WriteAllText(config,root);
                await Check();
            };
            Get<Button>("Fresh").Click+=async (s, e) => await InstallFresh();
            check.Click+=async (s,e) => await Check();
            // While busy the button reads Cancel (set in Busy), so the same click either cancels
            // the running action or starts an update.
            update.Click+=async (s,e) => { if (busy) cancel.Cancel(); else await Update(); };
            // Saves the current folder first, because the elevated copy reads it from the config
            // file at startup; this window then closes so the new process can take the mutex
            // within its 10 s wait.
            Get<Button>("Elevate").Click+=(s,e) => { try { Directory.CreateDirectory(Path.GetDirectoryName(config)); File.WriteAllText(config,root); Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--elevated"){UseShellExecute=true,Verb="runas"}); window.Close(); } catch(Exception ex){Error(ex);} };
            // Refuses to start the game while a transaction file is left under the client folder,
            // so an interrupted update cannot be played.
            play.Click+=(s,e) => { try { NoGame(); if(File.Exists(core.Safe(".classless/transaction.json"))) throw new IOException("Repair the interrupted update before playing."); graphics.PreparePlay(); Process.Start(new ProcessStartInfo(Path.Combine(root,"Wow.exe")){WorkingDirectory=root,UseShellExecute=true}); } catch(Exception ex){Error(ex);} };
            Get<Button>("HDRepair").Click+=async (s,e) => await RepairHD();
            Get<Button>("HDOn").Click+=(s,e) => SwitchGraphics("HD");
            Get<Button>("HDOff").Click+=(s,e) => SwitchGraphics("CLASSIC");
            // Complete deferred graphics changes only once the game is closed.
            gameWatch=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
            // Applies a deferred choice only on a running-to-stopped change: for example, game
            // seen on one tick and gone on the next, with nothing busy.
            gameWatch.Tick+=(s,e) => {
                bool gameRunning=Process.GetProcessesByName("Wow").Length>0;
                if(watchedGame && !gameRunning && !busy && graphics!=null)
                {
                    try
                    {
                        if(graphics.ApplyChoice()) status.Text="Graphics choice applied. Ready for your next login.";
                        RefreshGraphics();
                    }
                    catch(Exception ex){Error(ex);}
                }
                watchedGame=gameRunning;
            };
            gameWatch.Start();
            // Closing during an action is refused and the action is cancelled instead, so file
            // work is not cut off halfway.
            window.Closing+=(s,e) => { if(busy) { e.Cancel=true; cancel.Cancel(); status.Text="Stopping safely. Close the launcher after it finishes."; } };
            window.Loaded+=async (s,e) => {
                // With exactly two arguments, --render and an output path, the laid-out window is
                // saved as a 96 dpi PNG and the app exits without checking.
                if(args.Length==2 && args[0]=="--render"){window.UpdateLayout();var bmp=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bmp.Render(window);var enc=new PngBitmapEncoder();enc.Frames.Add(BitmapFrame.Create(bmp));using(var f=File.Create(args[1]))enc.Save(f);app.Shutdown();return;}
                await Check();
            };
            app.Run(window);
        }
        async Task InstallFresh()
        {
            if(busy)return;
            using(System.Windows.Forms.FolderBrowserDialog d=new System.Windows.Forms.FolderBrowserDialog())
            {
                d.Description="Choose a folder for the 17.3 GB client. Allow 26 GB free space. Interrupted installations can resume here.";d.ShowNewFolderButton=true;
                if(d.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;
                root=d.SelectedPath;
            }
            // The ready flag keeps the follow-up check and update from running after a cancel or
            // an error.
            Busy(true);cancel=new CancellationTokenSource();bool ready=false;
            try
            {
                NoGame();folder.Text=root;Directory.CreateDirectory(Path.GetDirectoryName(config));File.WriteAllText(config,root);
                // NoGame is handed in as a callback, so the install can recheck that the game is
                // closed while it works.
                await Task.Run(()=>FullClient.Install(root,Resource("public-key.xml"),cancel.Token,ShowProgress,NoGame));ready=true;
            }
            catch(OperationCanceledException){status.Text="Installation paused. Choose Install fresh client and the same folder to resume.";}
            catch(Exception ex){Error(ex);}
            finally{Busy(false);}
            // Busy is cleared before this line, so the Check and Update it calls are not blocked
            // by their own busy guard.
            if(ready){await Check();if(changes!=null && changes.Count>0)await Update();}
        }
        async Task RepairHD()
        {
            if(busy||graphics==null)return;
            Busy(true);cancel=new CancellationTokenSource();
            try{await Task.Run(()=>graphics.Repair(ShowProgress,cancel.Token));RefreshGraphics();status.Text="HD environment verified and enabled. Texture detail set to high.";}
            catch(Exception ex){Error(ex);}
            finally{Busy(false);play.IsEnabled=changes!=null && changes.Count==0;update.IsEnabled=changes!=null && changes.Count>0;}
        }
        void RefreshGraphics()
        {
            if(graphics==null)return;
            Get<TextBlock>("GraphicsMode").Text="Environment: "+graphics.Mode();
        }
        void SwitchGraphics(string mode)
        {
            if(busy||graphics==null)return;
            // Recovers and applies any pending choice before setting the new mode, so the new mode
            // starts from a settled state.
            try{graphics.Recover();graphics.ApplyChoice();graphics.Set(mode);RefreshGraphics();status.Text="Graphics set to "+mode+". Ready for your next login.";}
            catch(Exception ex){Error(ex);}
        }
        void NoGame() { if (Process.GetProcessesByName("Wow").Length > 0) throw new IOException("Close World of Warcraft before updating or opening another copy."); }
        /// <summary>
        /// Called from worker threads, so it uses Dispatcher.Invoke to update the controls on the
        /// UI thread.
        /// </summary>
        void ShowProgress(string text, int value) { window.Dispatcher.Invoke(()=>{status.Text=text;status.ToolTip=text;progress.Value=value;}); }
        void Busy(bool v)
        {
            busy=v;
            // Play is disabled in both states; each caller enables it again in its finally block,
            // based on its own result.
            Get<Button>("Fresh").IsEnabled=!v;check.IsEnabled=!v;browse.IsEnabled=!v;Get<Button>("HDOn").IsEnabled=!v;Get<Button>("HDOff").IsEnabled=!v;Get<Button>("HDRepair").IsEnabled=!v;play.IsEnabled=false;
            update.Content= v ? "Cancel" : "Update";update.IsEnabled=v;
        }
        void Error(Exception ex)
        {
            status.Text=ex.Message;status.ToolTip=ex.Message;
            // An access-denied error gets a fixed message and shows the Elevate button, which
            // restarts the launcher as administrator.
            if(ex is UnauthorizedAccessException)
            { status.Text="This folder needs administrator access. Use the button under Choose folder."; Get<Button>("Elevate").Visibility=Visibility.Visible; }
            // Each error is appended with a UTC round-trip timestamp; a failure to write the log
            // is ignored so it cannot hide the original error.
            try{Directory.CreateDirectory(Path.GetDirectoryName(config));File.AppendAllText(Path.Combine(Path.GetDirectoryName(config),"launcher.log"),DateTime.UtcNow.ToString("o")+" "+ex+Environment.NewLine);} catch{}
        }
        async Task Check()
        {
            // Clears the manifest and the change list first, so a failed check leaves both Update
            // and Play disabled.
            if (busy) return; Busy(true);cancel=new CancellationTokenSource();manifest=null;changes=null;folder.Text=root;
            try
            {
                if(!Directory.Exists(root)) throw new IOException("Choose an existing client folder or click Install fresh client.");
                if(!File.Exists(Path.Combine(root,"Wow.exe"))) throw new IOException("No client found. Click Install fresh client to download WoW 3.3.5a.");
                if(!Directory.Exists(Path.Combine(root,"Data"))) throw new IOException("Choose the complete portable folder containing Wow.exe and Data.");
                NoGame();
                // Core and graphics are rebuilt on every check from the current root, so a folder
                // change takes effect at once.
                core=new PatchCore(root, Feed, Resource("public-key.xml")); core.Cancel=cancel.Token; core.Progress=ShowProgress; core.BeforeCommit=NoGame;
                graphics=new Graphics(core.Safe,NoGame);
                await Task.Run(()=>{
                    // Graphics recovery and the core's own recovery run before the manifest is
                    // read, so the change list is computed on a recovered folder.
                    graphics.Recover();graphics.ApplyChoice();graphics.ValidatePack(ShowProgress);graphics.WriteState();
                    core.Recover();
                    ShowProgress("Checking the latest release…", 0);manifest=core.ReadManifest();changes=core.Check(manifest);
                    // With nothing to change, Install is still called with the empty list.
                    if(changes.Count==0) core.Install(manifest,changes);
                });
                RefreshGraphics();release.Text=manifest.version; notes.Text=manifest.notes;
                // Example: a list of 3 entries shows "3 files need updating…" and sets progress to
                // 0; an empty list shows up to date and sets 100.
                status.Text=changes.Count==0 ? "Your client is up to date. Ready to play." : changes.Count+" files need updating. Download size is reduced by reusing matching data.";
                progress.Value=changes.Count==0 ? 100 : 0;
            }
            catch (OperationCanceledException) { status.Text="Check canceled."; }
            catch (Exception ex) { Error(ex); }
            finally { Busy(false); update.IsEnabled=changes!=null && changes.Count>0;play.IsEnabled=changes!=null && changes.Count==0; }
        }
        async Task Update()
        {
            if (core==null || manifest==null || changes==null) return;
            // The core still holds the token from Check, so it gets the new token here; otherwise
            // Cancel would not reach this download.
            Busy(true);cancel=new CancellationTokenSource();core.Cancel=cancel.Token;bool ready=false;
            try
            {
                // Clearing the list after success keeps a later click on Update from installing
                // the same files again.
                NoGame(); await Task.Run(()=>core.Install(manifest,changes)); changes.Clear();
                // Converts bytes to MB: 52428800 bytes divided by 1048576 gives "50.0 MB".
                status.Text="Ready to play — "+manifest.version+" • Downloaded "+(core.Downloaded/1048576.0).ToString("0.0")+" MB";ready=true;
            }
            catch (OperationCanceledException) { status.Text="Download canceled. Click Update to resume."; }
            catch (Exception ex) { Error(ex); }
            finally { Busy(false);play.IsEnabled=ready;update.IsEnabled=!ready; }
        }
    }
}
