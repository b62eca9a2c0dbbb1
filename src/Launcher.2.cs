using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
namespace Classless {
 public class Launcher {
  const string Feed="https://patches.fenvatro.com/";
  string config=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClasslessLauncher","folder.txt");
  Window window;
  TextBlock status,folder,release,notes;
  Button check,update,play,browse;
  ProgressBar progress;
  PatchCore core;
  Manifest manifest;
  System.Collections.Generic.List<Entry> changes;
  bool busy;CancellationTokenSource cancel;
  string root;
  static string Resource(string name){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using(var r=new StreamReader(s))return r.ReadToEnd();}
  /// <summary>
  /// A single-instance mutex guards against two launchers patching the same folder. A "--elevated"
  /// restart waits up to 10 seconds, because the instance that spawned it may still hold the mutex
  /// while closing; any other start gives up at once. An abandoned mutex is still owned by this
  /// thread, so startup continues.
  /// </summary>
  [STAThread] public static int Main(string[] args){using(var instance=new Mutex(false,@"Local\FenvatroClasslessLauncher")){ try{if(!instance.WaitOne(args.Contains("--elevated")?10000:0)){MessageBox.Show("The Classless launcher is already open.");return 1;}}catch(AbandonedMutexException){} try{var app=new Application();new Launcher().Run(app,args);return 0;}catch(Exception ex){MessageBox.Show(ex.Message,"Classless Launcher");return 1;}finally{instance.ReleaseMutex();}}}
  T Get<T>(string n){return(T)window.FindName(n);}
  void Run(Application app,string[] args){window=(Window)XamlReader.Parse(Resource("Launcher.xaml"));var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Classless.ico");try{var icon=new BitmapImage();icon.BeginInit();icon.CacheOption=BitmapCacheOption.OnLoad;icon.StreamSource=stream;icon.EndInit();window.Icon=icon;}finally{if(stream!=null)stream.Dispose();}
   status=Get<TextBlock>("Status");folder=Get<TextBlock>("Folder");release=Get<TextBlock>("Release");notes=Get<TextBlock>("Notes");check=Get<Button>("Check");update=Get<Button>("Update");play=Get<Button>("Play");browse=Get<Button>("Browse");progress=Get<ProgressBar>("Progress");root=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
   // The launcher's own folder is preferred when it holds Wow.exe; the saved choice is used only
   // otherwise.
   if(!File.Exists(Path.Combine(root,"Wow.exe"))&&File.Exists(config))root=File.ReadAllText(config).Trim();
   browse.Click+=async delegate{using(var d=new System.Windows.Forms.FolderBrowserDialog()){d.Description="Select the portable WoW folder containing Wow.exe";d.SelectedPath=root;if(d.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;root=d.SelectedPath;}Directory.CreateDirectory(Path.GetDirectoryName(config));File.WriteAllText(config,root);await Check();};
   // While busy the Update button acts as Cancel, using the token source created by the running
   // Check or Update.
   check.Click+=async delegate{await Check();};update.Click+=async delegate{if(busy)cancel.Cancel();else await Update();};
   // The folder is saved before restarting so the elevated copy, which may start elsewhere,
   // reopens the same client.
   Get<Button>("Elevate").Click+=delegate{try{Directory.CreateDirectory(Path.GetDirectoryName(config));File.WriteAllText(config,root);Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--elevated"){UseShellExecute=true,Verb="runas"});window.Close();}catch(Exception ex){Error(ex);}};
   // A leftover transaction file means files may be half replaced, so the game is not started
   // until Check has recovered it.
   play.Click+=delegate{try{NoGame();if(File.Exists(core.Safe(".classless/transaction.json")))throw new IOException("Repair the interrupted update before playing.");Process.Start(new ProcessStartInfo(Path.Combine(root,"Wow.exe")){WorkingDirectory=root,UseShellExecute=true});}catch(Exception ex){Error(ex);}};
   // Closing during work is refused and turned into a cancel, so an install is not cut off
   // mid-write; the user has to close again afterwards.
   window.Closing+=delegate(object s,System.ComponentModel.CancelEventArgs e){if(busy){e.Cancel=true;cancel.Cancel();status.Text="Stopping safely. Close the launcher after it finishes.";}};
   window.Loaded+=async delegate{if(args.Length==2&&args[0]=="--render"){window.UpdateLayout();var b=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);b.Render(window);var p=new PngBitmapEncoder();p.Frames.Add(BitmapFrame.Create(b));using(var f=File.Create(args[1]))p.Save(f);app.Shutdown();return;}await Check();};app.Run(window);}
  void NoGame(){if(Process.GetProcessesByName("Wow").Length>0)throw new IOException("Close World of Warcraft before updating or opening another copy.");}
  /// <summary>
  /// Called from worker threads, so updates go through the dispatcher.
  /// </summary>
  void ShowProgress(string text,int value){window.Dispatcher.Invoke(delegate{status.Text=text;status.ToolTip=text;progress.Value=value;});}
  /// <summary>
  /// Play is always disabled here; the callers' finally blocks decide when it comes back.
  /// </summary>
  void Busy(bool v){busy=v;check.IsEnabled=!v;browse.IsEnabled=!v;play.IsEnabled=false;update.Content=v?"Cancel":"Update";update.IsEnabled=v;}
  /// <summary>
  /// Logging failures are swallowed so reporting one error never raises another.
  /// </summary>
  void Error(Exception ex){status.Text=ex.Message;status.ToolTip=ex.Message;if(ex is UnauthorizedAccessException){status.Text="This folder needs administrator access. Use the button under Choose folder.";Get<Button>("Elevate").Visibility=Visibility.Visible;}try{Directory.CreateDirectory(Path.GetDirectoryName(config));File.AppendAllText(Path.Combine(Path.GetDirectoryName(config),"launcher.log"),DateTime.UtcNow.ToString("o")+" "+ex+Environment.NewLine);}catch{}}
  /// <summary>
  /// Opening Wow.exe for reading fails early on a missing or locked client before any network work.
  /// Recover runs before the manifest read so an interrupted transaction is settled first. When
  /// nothing changed, Install still runs with the empty list.
  /// </summary>
  async Task Check(){if(busy)return;Busy(true);cancel=new CancellationTokenSource();manifest=null;changes=null;folder.Text=root;try{if(!Directory.Exists(root))throw new IOException("Choose your existing WoW 3.3.5a portable client folder first.");using(var wow=File.OpenRead(Path.Combine(root,"Wow.exe"))){}if(!Directory.Exists(Path.Combine(root,"Data")))throw new IOException("Choose the complete portable folder containing Wow.exe and Data.");NoGame();core=new PatchCore(root,Feed,Resource("public-key.xml")){Cancel=cancel.Token,Progress=ShowProgress,BeforeCommit=NoGame};await Task.Run(delegate{core.Recover();ShowProgress("Checking the latest release…",0);manifest=core.ReadManifest();changes=core.Check(manifest);if(changes.Count==0)core.Install(manifest,changes);});release.Text=manifest.version;notes.Text=manifest.notes;status.Text=changes.Count==0?"Your client is up to date. Ready to play.":changes.Count+" files need updating. Download size is reduced by reusing matching data.";progress.Value=changes.Count==0?100:0;}catch(OperationCanceledException){status.Text="Check canceled.";}catch(Exception ex){Error(ex);}finally{Busy(false);update.IsEnabled=changes!=null&&changes.Count>0;play.IsEnabled=changes!=null&&changes.Count==0;}}
  /// <summary>
  /// Each run gets a fresh token because a cancelled source stays cancelled. Play is enabled only
  /// after a full install; after a cancel, Update stays enabled so a second click resumes.
  /// </summary>
  async Task Update(){if(core==null||manifest==null||changes==null)return;Busy(true);cancel=new CancellationTokenSource();core.Cancel=cancel.Token;bool done=false;try{NoGame();await Task.Run(delegate{core.Install(manifest,changes);});changes.Clear();status.Text="Ready to play — "+manifest.version+" • Downloaded "+(core.Downloaded/1048576.0).ToString("0.0")+" MB";done=true;}catch(OperationCanceledException){status.Text="Download canceled. Click Update to resume.";}catch(Exception ex){Error(ex);}finally{Busy(false);play.IsEnabled=done;update.IsEnabled=!done;}}
 }
}
