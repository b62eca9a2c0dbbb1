/*
 * Each test gets its own temporary client folder with a Data subfolder, made in the constructor
 * and deleted in Dispose, plus a Graphics object built from that folder's PatchCore.Safe check and
 * a no-op callback. The helpers write config files and archives relative to that folder. The tests
 * then call Set, Recover, ApplyChoice, PreparePlay and Repair, and check the reported Mode and
 * where the archives and state files end up.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Classless.Tests {
 /// <summary>
 /// The HD pack jobs, through Graphics as Launcher makes it from PatchCore.Safe. The archives are
 /// sparse files of their exact sizes that start with the MPQ header.
 /// </summary>
 public class GraphicsJobs : IDisposable {
  /// <summary>
  /// Names and Sizes are parallel arrays read with the same index in Archive, so index 1 is always
  /// patch-D.mpq, the file the tests look for after a switch.
  /// </summary>
  static readonly string[] Names = { "patch-B.mpq", "patch-D.mpq", "patch-E.mpq" };
  static readonly long[] Sizes = { 2226488803, 3899139498, 2323851291 };
  /// <summary>
  /// A new GUID in "N" form, 32 hex digits with no hyphens, gives each test instance its own
  /// folder.
  /// </summary>
  readonly string root = Path.Combine(Path.GetTempPath(), "classless-" + Guid.NewGuid().ToString("N"));
  readonly Graphics graphics;
  public GraphicsJobs() {
   Directory.CreateDirectory(Path.Combine(root, "Data"));
   // No feed is read in these tests, so PatchCore only needs a root; Graphics is given its Safe
   // method group and an empty callback.
   graphics = new Graphics(new PatchCore(root, "https://feed.invalid/", "").Safe, () => { });
  }
  public void Dispose() { Directory.Delete(root, true); }

  string At(string relative) { return Path.Combine(root, relative); }
  string Text(string relative) { return File.ReadAllText(At(relative)); }
  void Write(string relative, string text) { Directory.CreateDirectory(Path.GetDirectoryName(At(relative))); File.WriteAllText(At(relative), text); }
  /// <summary>
  /// A size of 0 means the exact listed size for that index. Archive("Data", 0, 10) writes a
  /// 10-byte patch-B.mpq that has the header but the wrong length. header false leaves the first
  /// bytes zero. SetLength after the four-byte write extends the file without writing the rest.
  /// </summary>
  void Archive(string folder, int i, long size = 0, bool header = true) {
   Directory.CreateDirectory(At(folder));
   using (var f = File.Create(At(folder + "/" + Names[i]))) {
    if (header) f.Write(new byte[] { (byte)'M', (byte)'P', (byte)'Q', 0x1A }, 0, 4);
    f.SetLength(size == 0 ? Sizes[i] : size);
   }
  }

  [Fact]
  public void HdOnAndClassicMoveThePackAndRestoreTheUsersSettings() {
   // All three archives start in Data, and the config holds user lines that must survive an HD
   // round trip.
   for (int i = 0; i < 3; i++) Archive("Data", i);
   Write("WTF/Config.wtf", "SET gxResolution \"1920x1080\"\r\nSET baseMip \"1\"\r\n");
   graphics.Set("CLASSIC");
   Assert.Equal("CLASSIC", graphics.Mode());
   // Switching to CLASSIC moves the pack out of Data into .classless/hd-disabled and records the
   // mode in the addon's State.lua.
   Assert.True(File.Exists(At(".classless/hd-disabled/patch-D.mpq")));
   Assert.Contains("ClasslessGraphicsMode = \"CLASSIC\"", Text("Interface/AddOns/ClasslessGraphicsState/State.lua"));

   graphics.Set("HD");
   Assert.Equal("HD", graphics.Mode());
   Assert.Contains("SET baseMip \"0\"", Text("WTF/Config.wtf"));
   Assert.Contains("SET textureFilteringMode \"4\"", Text("WTF/Config.wtf"));
   Assert.Contains("ClasslessGraphicsMode = \"HD\"", Text("Interface/AddOns/ClasslessGraphicsState/State.lua"));

   // Going back to CLASSIC must restore the user's saved lines byte for byte, CRLF endings
   // included, and drop the key that HD added.
   graphics.Set("CLASSIC");
   string config = Text("WTF/Config.wtf");
   Assert.Contains("SET gxResolution \"1920x1080\"\r\nSET baseMip \"1\"\r\n", config);
   Assert.DoesNotContain("textureFilteringMode", config);
  }

  [Fact]
  public void RecoverCompletesAnInterruptedSwitch() {
   // This sets up a switch cut off midway: one archive is already disabled, two are still in Data,
   // and the pending marker names the target. Recover must finish the move and remove the marker.
   Archive(".classless/hd-disabled", 0); Archive("Data", 1); Archive("Data", 2);
   Write(".classless/hd-pending.txt", "CLASSIC");
   graphics.Recover();
   Assert.Equal("CLASSIC", graphics.Mode());
   Assert.False(File.Exists(At(".classless/hd-pending.txt")));
  }

  [Fact]
  public void InGameChoiceIsAppliedOnce() {
   for (int i = 0; i < 3; i++) Archive("Data", i);
   // The addon's saved choice is applied once and ApplyChoice returns true. After a later
   // Set("HD"), the same saved choice is not applied again, so it returns false and HD stays.
   Write("WTF/Account/PLAYER/SavedVariables/ClasslessWildcard.lua", "ClasslessHDChoice = \"CLASSIC\"\nClasslessHDChoiceTime = 1765000000\n");
   Assert.True(graphics.ApplyChoice());
   Assert.Equal("CLASSIC", graphics.Mode());
   graphics.Set("HD");
   Assert.False(graphics.ApplyChoice());
   Assert.Equal("HD", graphics.Mode());
  }

  [Fact]
  public void PlayIsRefusedOnAnIncompletePack() {
   // Only two of the three archives are present, so PreparePlay must throw.
   Archive("Data", 0); Archive("Data", 1);
   Assert.Contains("incomplete", Assert.Throws<IOException>(() => graphics.PreparePlay()).Message);
  }

  [Fact]
  public void DamagedArchivesAreRefusedAndRepairSetsADuplicateAside() {
   // With no archive anywhere, Set("HD") reports the pack as not installed.
   Assert.Contains("not installed", Assert.Throws<IOException>(() => graphics.Set("HD")).Message);
   // The partial download is one byte too long and has no header. It is renamed to .part so Repair
   // treats it as an unfinished download.
   Archive(".classless/hd-download", 0, Sizes[0] + 1, false);
   File.Move(At(".classless/hd-download/patch-B.mpq"), At(".classless/hd-download/patch-B.mpq.part"));
   // The same damaged 10-byte archive sits in both Data and hd-disabled. Repair still throws on
   // the partial download, but NotEqual requires exactly one of the two copies to remain.
   Archive("Data", 0, 10); Archive(".classless/hd-disabled", 0, 10);
   Assert.Contains("Invalid partial HD download", Assert.Throws<IOException>(() => graphics.Repair(null, CancellationToken.None)).Message);
   Assert.NotEqual(File.Exists(At("Data/patch-B.mpq")), File.Exists(At(".classless/hd-disabled/patch-B.mpq")));

   // hd-disabled is refilled at full sizes, but patch-D has no header. Set("HD") must name that
   // file and leave the mode at CLASSIC.
   Archive(".classless/hd-disabled", 0); Archive(".classless/hd-disabled", 1, 0, false); Archive(".classless/hd-disabled", 2);
   Assert.Contains("Invalid HD archive: patch-D.mpq", Assert.Throws<IOException>(() => graphics.Set("HD")).Message);
   Assert.Equal("CLASSIC", graphics.Mode());
  }
 }
}
