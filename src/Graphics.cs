/*
 * Manages three archives that are either active under Data or parked under .classless/hd-disabled,
 * and switches graphics by moving them between those places. Mode classifies the layout by
 * existence and exact size. Set checks each archive, writes a pending-intent file, moves files and
 * deletes the intent only once Mode matches, so Recover can replay an interrupted switch.
 * PreparePlay chains Recover, ApplyChoice, mode checks, hash validation and config tuning, then
 * writes a generated addon that reports the mode. Repair downloads failing archives with resume
 * and then switches to HD.
 */
namespace Classless {
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Script.Serialization;

    public sealed class Graphics
    {
        private const string Source = "https://patches.example/Wrath%20of%20the%20Lich%20King/patches/";
        /// <summary>
        /// Names, Sizes and Hashes are parallel: index i gives an archive's file name, exact byte
        /// length and lowercase hex SHA-256 as produced by HashFile.
        /// </summary>
        private static readonly string[] Names = { "patch-B.mpq", "patch-D.mpq", "patch-E.mpq" };
        private static readonly long[] Sizes = { 2226488803, 3899139498, 2323851291 };
        private static readonly string[] Hashes = {
            "a44d1c4f75a3f9ec007cadc67a21d6c129c7fac30bf055f5e9817051405147dc",
            "4eccbbc44734b88a243979c2877cc8a7001c37c336f79dbe28ac4aa4d68ac88f",
            "d5eec6ae9506f39e7761a8deca400139d0e86bf80be8cb76f8fc9fc477da9e65"
        };
        /// <summary>
        /// Every file path is built by passing a root-relative path through this delegate.
        /// </summary>
        private readonly Func<string, string> safe;
        /// <summary>
        /// Invoked before file changes in Set, WriteState, ValidatePack, Repair and ApplyChoice.
        /// </summary>
        private readonly Action noGame;
        public Graphics(Func<string, string> paths, Action guard) { safe = paths; noGame = guard; }
        private string Active(int i) { return safe("Data/" + Names[i]); }
        private string Parked(int i) { return safe(".classless/hd-disabled/" + Names[i]); }
        /// <summary>
        /// Any file of the wrong size returns CORRUPT at once, before counting. Otherwise: all
        /// three active gives HD, all three parked gives CLASSIC, none anywhere gives MISSING, and
        /// anything else gives INCOMPLETE, such as two active and one parked, or one archive
        /// present in both places.
        /// </summary>
        public string Mode()
        {
            int active = 0, parked = 0;
            for (int i = 0; i < Names.Length; i++)
            {
                if (File.Exists(Active(i)))
                {
                    if (new FileInfo(Active(i)).Length != Sizes[i]) return "CORRUPT";
                    active++;
                }
                if (File.Exists(Parked(i)))
                {
                    if (new FileInfo(Parked(i)).Length != Sizes[i]) return "CORRUPT";
                    parked++;
                }
            }
            if (active == Names.Length && parked == 0) return "HD";
            if (active == 0 && parked == Names.Length) return "CLASSIC";
            if (active == 0 && parked == 0) return "MISSING";
            return "INCOMPLETE";
        }
        /// <summary>
        /// The intent file exists only while Set is moving files, and Set skips files already
        /// moved, so replaying the saved mode finishes a half-done switch.
        /// </summary>
        public void Recover()
        {
            string recovery = safe(".classless/hd-pending.txt");
            if (File.Exists(recovery)) Set(File.ReadAllText(recovery).Trim());
        }
        public void PreparePlay()
        {
            // Recover runs first so that ApplyChoice and the checks below see a settled layout;
            // ApplyChoice may itself switch modes.
            Recover();
            ApplyChoice();
            if (Mode() == "INCOMPLETE") throw new IOException("The HD pack is incomplete. Restore all B, D and E archives before playing.");
            if (Mode() == "CORRUPT") throw new IOException("HD files are damaged. Use Repair / install HD.");
            // Config tuning is applied only in HD; CLASSIC and MISSING leave Config.wtf untouched
            // here.
            if (Mode() == "HD") { ValidatePack(null); ApplyQuality(true); }
            WriteState();
        }
        public void Set(string mode)
        {
            noGame();
            if (mode != "HD" && mode != "CLASSIC") throw new IOException("Invalid graphics choice.");
            // With no archives anywhere, CLASSIC succeeds by only refreshing the state addon.
            if (Mode() == "MISSING")
            {
                if (mode == "HD") throw new IOException("The HD pack is not installed. Install the B, D and E environment pack first.");
                WriteState();
                return;
            }
            for (int i = 0; i < Names.Length; i++)
            {
                bool active = File.Exists(Active(i)), parked = File.Exists(Parked(i));
                // Each archive must sit in exactly one place; being in both or in neither aborts
                // before anything is moved.
                if (active == parked) throw new IOException("HD files are missing or duplicated. Repair the B, D and E pack before switching graphics.");
                string source = active ? Active(i) : Parked(i);
                if (new FileInfo(source).Length != Sizes[i]) throw new IOException("Unexpected HD file size: " + Names[i]);
                using (FileStream fs = File.OpenRead(source))
                    if (fs.ReadByte() != 'M' || fs.ReadByte() != 'P' || fs.ReadByte() != 'Q' || fs.ReadByte() != 0x1A) throw new IOException("Invalid HD archive: " + Names[i]);
            }
            Directory.CreateDirectory(safe(".classless/hd-disabled"));
            string pending = safe(".classless/hd-pending.txt");
            // The intent is flushed to disk before any move, so an interruption leaves a record
            // that Recover can replay.
            using (FileStream intent = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None)) { byte[] b = Encoding.ASCII.GetBytes(mode); intent.Write(b, 0, b.Length); intent.Flush(true); }
            for (int i = 0; i < Names.Length; i++)
            {
                noGame();
                string from = mode == "HD" ? Parked(i) : Active(i);
                string to = mode == "HD" ? Active(i) : Parked(i);
                // The existence check lets a replay skip files that are already in place.
                if (File.Exists(from)) File.Move(from, to);
            }
            // On mismatch the intent file is kept, so the next Recover retries the same mode.
            if (Mode() != mode) throw new IOException("HD switch interrupted. Reopen the launcher to finish safely.");
            File.Delete(pending);
            ApplyQuality(mode == "HD");
            WriteState();
        }

        /// <summary>
        /// Rewrites both addon files on every call; State.lua records the current Mode() string,
        /// including CORRUPT or INCOMPLETE.
        /// </summary>
        public void WriteState()
        {
            noGame();
            string dir = safe("Interface/AddOns/ClasslessGraphicsState");
            Directory.CreateDirectory(dir);
            File.WriteAllText(safe("Interface/AddOns/ClasslessGraphicsState/ClasslessGraphicsState.toc"),
                "## Interface: 30300\n## Title: Classless Graphics State\n## Notes: Generated by the Classless launcher.\nState.lua\n");
            File.WriteAllText(safe("Interface/AddOns/ClasslessGraphicsState/State.lua"),
                "ClasslessGraphicsMode = \"" + Mode() + "\"\nClasslessGraphicsLauncher = 17\n");
        }

        /// <summary>
        /// Lowercase hex with no dashes, matching the format of the Hashes entries.
        /// </summary>
        private string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Each archive has a marker holding size|write-time ticks|expected hash. The full hash
        /// runs only when the marker is absent or differs, so a file rewritten with a new timestamp
        /// is hashed again. Progress percentages run 0, 33 and 66.
        /// </summary>
        public void ValidatePack(Action<string, int> progress)
        {
            noGame();
            if (Mode() == "MISSING") return;
            for (int i = 0; i < Names.Length; i++)
            {
                // The active copy is preferred, and the parked copy is used only when no active
                // one exists.
                string path = File.Exists(Active(i)) ? Active(i) : Parked(i);
                if (!File.Exists(path) || new FileInfo(path).Length != Sizes[i]) throw new IOException("HD archive missing or damaged: " + Names[i] + ". Use Repair / install HD.");
                string marker = safe(".classless/hd-verified-" + i + ".txt");
                string value = Sizes[i] + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + Hashes[i];
                if (!File.Exists(marker) || File.ReadAllText(marker) != value)
                {
                    if (progress != null) progress("Verifying HD archive " + (i + 1) + " of 3...", i * 100 / 3);
                    if (HashFile(path) != Hashes[i]) throw new IOException("HD checksum failed: " + Names[i] + ". Use Repair / install HD.");
                    Directory.CreateDirectory(safe(".classless"));
                    File.WriteAllText(marker, value);
                }
            }
        }

        /// <summary>
        /// Per archive, this keeps a passing copy or downloads to a .part file under hd-download,
        /// resuming from its length. It verifies the hash and swaps the result into place, moving
        /// any old file aside instead of deleting it. It then validates the whole pack and switches
        /// to HD.
        /// </summary>
        public void Repair(Action<string, int> progress, CancellationToken cancel)
        {
            noGame();
            Directory.CreateDirectory(safe(".classless/hd-download"));
            for (int i = 0; i < Names.Length; i++)
            {
                cancel.ThrowIfCancellationRequested();
                string Candidate(int n) { return File.Exists(Parked(n)) ? Parked(n) : Active(n); }
                // The size is compared first, so a wrong-size file is never hashed.
                bool Passes(string p) { return new FileInfo(p).Length == Sizes[i] && HashFile(p) == Hashes[i]; }
                // A second copy is moved aside, so one place remains: the parked one, unless only
                // the active one passes.
                if (File.Exists(Active(i)) && File.Exists(Parked(i)))
                    File.Move(!Passes(Parked(i)) && Passes(Active(i)) ? Parked(i) : Active(i), safe(".classless/hd-download/" + Names[i] + ".before-" + DateTime.UtcNow.Ticks));
                // The parked location is used when it exists; otherwise the active path, so a
                // fresh download lands under Data.
                string finalPath = Candidate(i);
                if (File.Exists(finalPath) && Passes(finalPath)) continue;
                string partial = safe(".classless/hd-download/" + Names[i] + ".part");
                long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                if (existing > Sizes[i]) throw new IOException("Invalid partial HD download. Remove " + partial + " and retry.");
                // Example: for B with 1,000,000,000 bytes already downloaded, the remaining
                // 1,226,488,803 plus 67,108,864 gives 1,293,597,667 bytes, reported as "1.1" GB.
                long required = Sizes[i] - existing + 64L * 1024 * 1024;
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(partial));
                if (drive.AvailableFreeSpace < required) throw new IOException("Not enough free space for " + Names[i] + ". Free " + ((Sizes[i] - existing) / 1024.0 / 1024.0 / 1024.0).ToString("0.0") + " GB and retry.");
                // A partial that is already full size skips the request and goes straight to the
                // checksum.
                if (existing < Sizes[i])
                {
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Source + Names[i]);
                    request.UserAgent = "ClasslessLauncher/1.17";
                    request.Timeout = 60000;
                    request.ReadWriteTimeout = 60000;
                    if (existing > 0) request.AddRange(existing);
                    using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                    {
                        // A resumed request must get 206; a full 200 body appended to the partial
                        // would corrupt it.
                        if (existing > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent) throw new IOException("HD source did not honor resume.");
                        using (Stream input = response.GetResponseStream(), output = new FileStream(partial, FileMode.Append, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[1024 * 1024]; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancel.ThrowIfCancellationRequested();
                                // Rejects a server that sends more than the expected length,
                                // before the bytes are written.
                                if (existing + read > Sizes[i]) throw new IOException("Unexpected HD download length.");
                                output.Write(buffer, 0, read);
                                existing += read;
                                // The percentage uses long arithmetic, so existing * 100 cannot
                                // overflow for these sizes.
                                if (progress != null) progress("Downloading " + Names[i] + " (" + (existing / 1024 / 1024) + " MB)", (int)(existing * 100 / Sizes[i]));
                            }
                            ((FileStream)output).Flush(true);
                        }
                    }
                }
                // This also catches a stream that ended early, because existing then stays below
                // the size.
                if (existing != Sizes[i] || HashFile(partial) != Hashes[i])
                {
                    // The bad partial is renamed, so the next run starts again from zero.
                    File.Move(partial, partial + ".invalid-" + DateTime.UtcNow.Ticks);
                    throw new IOException("HD download failed its checksum. Retry Repair / install HD. No active file was replaced.");
                }
                noGame();
                if (File.Exists(finalPath))
                {
                    string before = safe(".classless/hd-download/" + Names[i] + ".before-" + DateTime.UtcNow.Ticks);
                    File.Move(finalPath, before);
                }
                File.Move(partial, finalPath);
            }
            // ValidatePack re-hashes the new file because its timestamp no longer matches the
            // marker; Set then moves any parked archives into Data.
            ValidatePack(progress);
            Set("HD");
        }

        /// <summary>
        /// When hd is true, each key's first-seen original line (null if absent) is saved to a JSON
        /// backup, and the line is replaced or appended with the HD value. When hd is false, saved
        /// lines are written back and the backup is deleted. Originals survive repeated HD calls
        /// because existing keys are kept.
        /// </summary>
        private void ApplyQuality(bool hd)
        {
            string configPath = safe("WTF/Config.wtf");
            string backupPath = safe(".classless/graphics-original.json");
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            Directory.CreateDirectory(safe(".classless"));
            string config = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var original = File.Exists(backupPath) ? serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(backupPath)) : new System.Collections.Generic.Dictionary<string, string>();
            var values = new System.Collections.Generic.Dictionary<string, string> {
                {"baseMip","0"},{"worldBaseMip","0"},{"terrainMipLevel","0"},{"textureFilteringMode","4"},
                {"projectedTextures","1"},{"environmentDetail","1.5"},{"groundEffectDensity","64"}
            };
            foreach (var pair in values)
            {
                // Matches a whole "SET key "value"" line, case-insensitive and per line; \r?
                // allows CRLF endings.
                string pattern = @"(?mi)^SET\s+" + Regex.Escape(pair.Key) + @"\s+""[^""]*""\s*\r?$";
                Match match = Regex.Match(config, pattern);
                if (hd)
                {
                    if (!original.ContainsKey(pair.Key)) original[pair.Key] = match.Success ? match.Value : null;
                    string replacement = "SET " + pair.Key + " \"" + pair.Value + "\"";
                    config = match.Success ? Regex.Replace(config, pattern, replacement) : config + "\r\nSET " + pair.Key + " \"" + pair.Value + "\"\r\n";
                }
                else if (original.ContainsKey(pair.Key)) config = Regex.Replace(config, pattern, original[pair.Key] ?? "");
            }
            File.WriteAllText(configPath, config);
            if (hd) File.WriteAllText(backupPath, serializer.Serialize(original));
            else if (File.Exists(backupPath)) File.Delete(backupPath);
        }

        /// <summary>
        /// Returns true only when a choice was applied. The marker is written after Set succeeds,
        /// so a choice whose Set throws is tried again next time.
        /// </summary>
        public bool ApplyChoice()
        {
            noGame();
            string accountRoot = safe("WTF/Account");
            string selected = null;
            long selectedTime = 0;
            string marker = safe(".classless/hd-choice-time.txt");
            long acknowledgedTime = 0;
            // An unreadable marker leaves acknowledgedTime at 0, so any saved choice counts as
            // new.
            if (File.Exists(marker)) long.TryParse(File.ReadAllText(marker), out acknowledgedTime);
            if (!Directory.Exists(accountRoot)) return false;
            foreach (string account in Directory.GetDirectories(accountRoot))
            {
                string name = Path.GetFileName(account);
                string saved = safe("WTF/Account/" + name + "/SavedVariables/ClasslessWildcard.lua");
                // Saved-variable files larger than 8 MB are skipped without being read.
                if (!File.Exists(saved) || new FileInfo(saved).Length > 8 * 1024 * 1024) continue;
                string text = File.ReadAllText(saved);
                Match choice = Regex.Match(text, @"(?m)^ClasslessHDChoice\s*=\s*""(HD|CLASSIC)""\s*$");
                Match timeMatch = Regex.Match(text, @"(?m)^ClasslessHDChoiceTime\s*=\s*(\d{1,12})\s*$");
                long parsed;
                // Both comparisons are strict, so among accounts with equal timestamps the first
                // one found wins, and a choice no newer than the marker is ignored.
                if (choice.Success && timeMatch.Success && long.TryParse(timeMatch.Groups[1].Value, out parsed) && parsed > acknowledgedTime && parsed > selectedTime)
                {
                    selectedTime = parsed;
                    selected = choice.Groups[1].Value;
                }
            }
            if (selected == null) return false;
            Set(selected);
            Directory.CreateDirectory(safe(".classless"));
            File.WriteAllText(marker, selectedTime.ToString());
            return true;
        }
    }
}
