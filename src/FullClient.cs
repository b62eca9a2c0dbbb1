/*
 * Installs the base client through a PatchCore built for a fixed feed, one missing manifest entry
 * at a time. Install creates the root and the core, then InstallCore recovers interrupted work,
 * reads the manifest and rejects any entry that is not base-managed. It then checks free space and
 * installs each missing entry under its own progress prefix, deleting that entry's cached chunks
 * and backup afterwards. A ready marker holding the manifest version is written only after a
 * recheck finds nothing missing. The result is the sum of core.Downloaded over all entries.
 */
namespace Classless {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    public static class FullClient {
        public const string Feed = "https://client.example/client/";

        public static long Install(string root, string key, CancellationToken token, Action<string,int> progress, Action noGame) {
            Directory.CreateDirectory(root);
            PatchCore core = new PatchCore(root, Feed, key){Cancel=token,Progress=progress,BeforeCommit=noGame};
            return InstallCore(core,token,progress,noGame);
        }
        /// <summary>
        /// Replaces core.Progress for each entry and does not restore it, so the core keeps the
        /// last entry's wrapper after return.
        /// </summary>
        public static long InstallCore(PatchCore core,CancellationToken token,Action<string,int> progress,Action noGame) {
            string root=core.Root;
            core.Recover();
            Manifest m=core.ReadManifest();
            if(m.files.Any(f=>!PatchCore.BaseManaged(f.path)))
                throw new InvalidDataException("Unexpected full-client file.");
            List<Entry> missing=core.Check(m);
            long missingBytes=missing.Sum(f=>f.size);
            long largest=missing.Count==0?0:missing.Max(f=>f.size);
            DriveInfo drive=new DriveInfo(Path.GetPathRoot(root));
            // Example: 10 GB missing with a largest entry of 4 GB needs 10 + 8 + 0.5 = 18.5 GB
            // free; with nothing missing only 512 MB is required.
            if(drive.AvailableFreeSpace<missingBytes+2L*largest+512L*1024*1024)
                throw new IOException("Not enough free space. Allow about 26 GB for the base client installation; HD is optional.");
            long network=0; int complete=0;
            foreach(Entry f in missing) {
                token.ThrowIfCancellationRequested(); noGame();
                // The closure reads complete when it is called, and complete rises only after
                // core.Install returns, so messages during entry 3 of 7 read "3 / 7".
                core.Progress=(message,percent)=>progress("Base client "+(complete+1)+" / "+missing.Count+" — "+message,percent);
                core.Install(m,new List<Entry>{f}); network+=core.Downloaded; complete++;
                // Cache chunks and the backup are removed per entry, so their space is freed as
                // the loop goes rather than at the end.
                foreach(Chunk c in f.chunks) { string p=core.Safe(".classless/cache/"+c.hash); if(File.Exists(p)) File.Delete(p); }
                string backup=core.Safe(".classless/backup/"+f.path); if(File.Exists(backup)) File.Delete(backup);
            }
            // Re-checks the whole manifest, so an entry that was damaged after its own install
            // still blocks the ready marker.
            if(core.Check(m).Count!=0) throw new IOException("Base client verification failed. Run fresh install again to repair.");
            PatchCore.Atomic(core.Safe(".classless/base-ready.txt"),Encoding.UTF8.GetBytes(m.version));
            return network;
        }
    }
}
