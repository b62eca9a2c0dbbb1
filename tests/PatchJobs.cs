/*
 * Each test works in a fresh temporary client folder with a TestFeed built from seeded random
 * bytes. It drives PatchCore in the launcher's order: Recover, ReadManifest, Check for the files
 * that differ, then Install with those changes. Some tests interrupt Install through the Cancel
 * token, the Progress callback or CommitHook, then check that live files and the installed version
 * are untouched. Others cover FullClient.InstallCore on an empty subfolder, the launcher
 * assembly's embedded resources, manifest refusals, and Safe's path checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static Classless.Tests.TestFeed;

namespace Classless.Tests {
 /// <summary>
 /// The launcher's update, fresh install and start jobs, through PatchCore and FullClient as
 /// Launcher joins them.
 /// </summary>
 public class PatchJobs : IDisposable {
  readonly string root = Path.Combine(Path.GetTempPath(), "classless-" + Guid.NewGuid().ToString("N"));
  public PatchJobs() { Directory.CreateDirectory(Path.Combine(root, "Data")); }
  public void Dispose() { Directory.Delete(root, true); }

  string At(string relative) { return Path.Combine(root, relative); }
  void Write(string relative, byte[] bytes) { Directory.CreateDirectory(Path.GetDirectoryName(At(relative))); File.WriteAllBytes(At(relative), bytes); }
  byte[] Read(string relative) { return File.ReadAllBytes(At(relative)); }
  /// <summary>
  /// A fixed seed always yields the same bytes, so Bytes(100, 2) in a feed and Bytes(100, 2) in an
  /// assertion compare equal.
  /// </summary>
  static byte[] Bytes(int length, int seed) { var b = new byte[length]; new Random(seed).NextBytes(b); return b; }

  [Fact]
  public void CheckThenUpdateInstallsEveryFileAndFetchesOnlyWhatIsMissing() {
   // The patch is ChunkSize + 10 bytes, so it splits into a full chunk and a 10-byte chunk.
   // Flipping the byte at ChunkSize + 3 changes only the second chunk of the live copy.
   byte[] patch = Bytes(PatchCore.ChunkSize + 10, 1), livePatch = (byte[])patch.Clone(), wow = Bytes(100, 2);
   livePatch[PatchCore.ChunkSize + 3] ^= 0xFF;
   // Both live files differ from the feed, which is why Check must return two changes.
   Write("Wow.exe", Bytes(100, 3)); Write("Data/patch-Z.MPQ", livePatch);
   var feed = new TestFeed("v1.2", FeedFile("Wow.exe", wow), FeedFile("Data/patch-Z.MPQ", patch));
   PatchCore core = feed.Core(root);
   core.Recover();
   Manifest m = core.ReadManifest();
   var changes = core.Check(m);
   Assert.Equal(2, changes.Count);
   core.Install(m, changes);
   Assert.Equal(wow, Read("Wow.exe"));
   Assert.Equal(patch, Read("Data/patch-Z.MPQ"));
   Assert.Equal("v1.2", File.ReadAllText(At(".classless/installed-version.txt")));
   Assert.Empty(core.Check(m));
   // 110 is the 100-byte Wow.exe plus the patch's 10-byte second chunk. The unchanged first chunk
   // is taken from the live file, which the next assertion confirms by finding no fetch for it.
   Assert.Equal(110, core.Downloaded);
   Assert.DoesNotContain("chunks/" + m.files[1].chunks[0].hash, feed.Fetched);
  }

  [Fact]
  public void CancelLeavesLiveFilesAndResumeReusesCachedChunks() {
   byte[] oldWow = Bytes(100, 3);
   Write("Wow.exe", oldWow);
   var feed = new TestFeed("v1.2", FeedFile("Wow.exe", Bytes(100, 2)), FeedFile("Data/patch-Z.MPQ", Bytes(PatchCore.ChunkSize + 10, 1)));
   PatchCore core = feed.Core(root);
   Manifest m = core.ReadManifest();
   var changes = core.Check(m);
   var cancel = new CancellationTokenSource();
   // The first progress report cancels the token, so Install throws before committing. The old
   // Wow.exe must stay and patch-Z must not appear.
   core.Cancel = cancel.Token; core.Progress = (text, percent) => cancel.Cancel();
   Assert.Throws<OperationCanceledException>(() => core.Install(m, changes));
   Assert.Equal(oldWow, Read("Wow.exe"));
   Assert.False(File.Exists(At("Data/patch-Z.MPQ")));

   core.Cancel = CancellationToken.None; core.Progress = delegate { };
   // Fetched keeps growing across both installs. Assert.Single with a value requires that the
   // 100-byte Wow.exe chunk was fetched exactly once, so the resumed install reused the cached
   // copy.
   core.Install(m, core.Check(m));
   Assert.Empty(core.Check(m));
   Assert.Single(feed.Fetched, "chunks/" + m.files[0].chunks[0].hash);
  }

  [Fact]
  public void InterruptedCommitIsRolledBackAndALeftoverTransactionIsRecovered() {
   byte[] oldWow = Bytes(100, 3);
   Write("Wow.exe", oldWow); Write(".classless/installed-version.txt", System.Text.Encoding.UTF8.GetBytes("v1.1"));
   // patch-Y is listed first, and the crashed copy is expected to already hold it when the hook
   // throws.
   var feed = new TestFeed("v1.2", FeedFile("Data/patch-Y.MPQ", Bytes(50, 1)), FeedFile("Wow.exe", Bytes(100, 2)));
   PatchCore core = feed.Core(root);
   Manifest m = core.ReadManifest();
   string crashed = At("crashed");
   // The copy taken inside the hook is the folder as a power cut after the first file leaves it.
   core.CommitHook = applied => { CopyTree(root, crashed); throw new IOException("Interrupted."); };
   // The hook's exception makes Install roll back in place: the old executable and version return,
   // the new file goes, and no transaction record is left.
   Assert.Throws<IOException>(() => core.Install(m, core.Check(m)));
   Assert.Equal(oldWow, Read("Wow.exe"));
   Assert.False(File.Exists(At("Data/patch-Y.MPQ")));
   Assert.Equal("v1.1", File.ReadAllText(At(".classless/installed-version.txt")));
   Assert.False(File.Exists(At(".classless/transaction.json")));

   Assert.True(File.Exists(At("crashed/Data/patch-Y.MPQ")));
   // A fresh PatchCore on the copy finds the leftover transaction.json, and Recover must undo the
   // half-done commit there in the same way.
   feed.Core(crashed).Recover();
   Assert.False(File.Exists(At("crashed/Data/patch-Y.MPQ")));
   Assert.Equal(oldWow, File.ReadAllBytes(At("crashed/Wow.exe")));
   Assert.Equal("v1.1", File.ReadAllText(At("crashed/.classless/installed-version.txt")));
   Assert.False(File.Exists(At("crashed/.classless/transaction.json")));
  }

  /// <summary>
  /// Directory.GetFiles returns the full list before any copy starts, so files copied into a target
  /// inside the source are never walked again. File.Copy without overwrite throws if a target
  /// already exists.
  /// </summary>
  static void CopyTree(string from, string to) {
   foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
    string target = to + file.Substring(from.Length);
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    File.Copy(file, target);
   }
  }

  [Fact]
  public void FreshInstallWritesTheWholeClientAndCleansUp() {
   string fresh = At("fresh");
   // A damaged executable left by an interrupted install is replaced, and its backup removed.
   Write("fresh/Wow.exe", Bytes(10, 3));
   byte[] wow = Bytes(100, 2), common = Bytes(PatchCore.ChunkSize + 10, 1);
   var feed = new TestFeed("v1.0", FeedFile("Wow.exe", wow), FeedFile("Data/common.MPQ", common));
   // Nothing in the fresh folder matches the feed, so the returned byte count is the whole client:
   // 100 + ChunkSize + 10.
   long downloaded = FullClient.InstallCore(feed.Core(fresh), CancellationToken.None, (text, percent) => { }, () => { });
   Assert.Equal(wow.Length + common.Length, downloaded);
   Assert.Equal(wow, Read("fresh/Wow.exe"));
   Assert.Equal(common, Read("fresh/Data/common.MPQ"));
   // After success the version is written to base-ready.txt, the chunk cache is emptied, and the
   // backup of the replaced executable is removed.
   Assert.Equal("v1.0", File.ReadAllText(At("fresh/.classless/base-ready.txt")));
   Assert.Empty(Directory.GetFiles(At("fresh/.classless/cache")));
   Assert.False(File.Exists(At("fresh/.classless/backup/Wow.exe")));
  }

  [Fact]
  public void FreshInstallRefusesAFeedThatListsAnAddonFile() {
   var feed = new TestFeed("v1.0", FeedFile("Wow.exe", Bytes(100, 2)), FeedFile("Interface/AddOns/ClasslessWildcard/Wildcard.lua", Bytes(10, 1)));
   // An addon path in a full-client feed is refused before anything is written, so no Wow.exe
   // appears in root.
   var ex = Assert.Throws<InvalidDataException>(() => FullClient.InstallCore(feed.Core(root), CancellationToken.None, (text, percent) => { }, () => { }));
   Assert.Equal("Unexpected full-client file.", ex.Message);
   Assert.False(File.Exists(At("Wow.exe")));
  }

  [Fact]
  public void StartFindsTheWindowIconAndKeyInTheExe() {
   var exe = typeof(PatchCore).Assembly;
   XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
   var window = XDocument.Load(exe.GetManifestResourceStream("Launcher.xaml"));
   // Every x:Name in the embedded Launcher.xaml is mapped to its element type, so each name
   // checked below must exist with that type. ToDictionary throws if a name appears twice.
   var named = window.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
   foreach (string name in new[] { "Status", "Folder", "Release", "Notes", "GraphicsMode" }) Assert.Equal("TextBlock", named[name]);
   foreach (string name in new[] { "Check", "Update", "Play", "Browse", "Elevate", "Fresh", "HDRepair", "HDOn", "HDOff" }) Assert.Equal("Button", named[name]);
   Assert.Equal("ProgressBar", named["Progress"]);
   Assert.Null(window.Root.Attribute(x + "Class"));
   var icon = new byte[4];
   // An .ico file starts with a zero reserved word and a type of 1, both little-endian, which
   // gives these four bytes.
   exe.GetManifestResourceStream("Classless.ico").Read(icon, 0, 4);
   Assert.Equal(new byte[] { 0, 0, 1, 0 }, icon);
   using (var key = new RSACryptoServiceProvider())
   using (var reader = new StreamReader(exe.GetManifestResourceStream("public-key.xml"))) {
    // The embedded key must load as an RSA key that holds only the public part.
    key.FromXmlString(reader.ReadToEnd());
    Assert.True(key.PublicOnly);
   }
  }

  [Fact]
  public void ReleasesThatAreUnsignedOlderUnsafeOrDamagedAreRefused() {
   var feed = new TestFeed("v1.4", FeedFile("Wow.exe", Bytes(100, 2)), FeedFile("Data/patch-Z.MPQ", Bytes(10, 1)));
   // This is the public half of a new key, so the envelope signed with TestFeed.Key fails to
   // verify against it.
   string otherKey = new RSACryptoServiceProvider(1024).ToXmlString(false);
   Assert.Contains("signature verification failed", Assert.Throws<InvalidDataException>(() => feed.Core(root, otherKey).ReadManifest()).Message);
   Assert.Contains("Updates require HTTPS", Assert.Throws<InvalidDataException>(() => new PatchCore(root, "http://feed.invalid/", Key.ToXmlString(false)).ReadManifest()).Message);

   // With v1.5 installed, the v1.4 feed counts as a downgrade. The marker is deleted so later
   // refusals are not caused by it.
   Write(".classless/installed-version.txt", System.Text.Encoding.UTF8.GetBytes("v1.5"));
   Assert.Contains("Downgrade blocked", Assert.Throws<InvalidDataException>(() => feed.Core(root).ReadManifest()).Message);
   File.Delete(At(".classless/installed-version.txt"));

   // A WTF path is outside the approved files, and a path containing .. is refused before anything
   // is installed.
   var unmanaged = new TestFeed("v1.4", FeedFile("Wow.exe", Bytes(100, 2)), FeedFile("WTF/Config.wtf", Bytes(10, 1)));
   Assert.Contains("Unapproved", Assert.Throws<InvalidDataException>(() => unmanaged.Core(root).ReadManifest()).Message);
   var unsafePath = new TestFeed("v1.4", FeedFile("Wow.exe", Bytes(100, 2)), FeedFile("Data/../../Wow.exe", Bytes(10, 1)));
   Assert.Contains("Unsafe update path", Assert.Throws<InvalidDataException>(() => unsafePath.Core(root).ReadManifest()).Message);

   PatchCore core = feed.Core(root);
   Manifest m = core.ReadManifest();
   // The served bytes for the patch's chunk no longer match the manifest hash, so Install must
   // refuse and leave no patch-Z.
   feed.Chunks[m.files[1].chunks[0].hash] = Bytes(10, 9);
   Assert.Contains("Download verification failed", Assert.Throws<InvalidDataException>(() => core.Install(m, core.Check(m))).Message);
   Assert.False(File.Exists(At("Data/patch-Z.MPQ")));
  }

  [Fact]
  public void SafeRefusesPathsThatCouldLeaveOrAliasTheClientFolder() {
   // Safe needs no manifest, so an empty key is enough. The three paths test a parent step, a
   // reserved device name and a backslash separator.
   var core = new PatchCore(root, "https://feed.invalid/", "");
   foreach (string path in new[] { "Data/../../outside.MPQ", "Data/CON.MPQ", "Data\\patch-Z.MPQ" })
    Assert.Throws<InvalidDataException>(() => core.Safe(path));
   Directory.CreateDirectory(root + "-outside");
   try {
    // This runs the ln command to create a symbolic link inside Data that points to a sibling
    // folder outside root. Safe must refuse any path through it. The link itself is removed with
    // root in Dispose.
    Process.Start(new ProcessStartInfo("ln", "-s \"" + root + "-outside\" \"" + At("Data/linked") + "\"") { UseShellExecute = false }).WaitForExit();
    Assert.StartsWith("Linked folders", Assert.Throws<IOException>(() => core.Safe("Data/linked/patch-Z.MPQ")).Message);
   } finally { Directory.Delete(root + "-outside"); }
  }
 }
}
