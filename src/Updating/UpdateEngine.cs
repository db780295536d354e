/*
 * Installs signed releases into one directory as a journaled transaction and settles any
 * interrupted transaction. The constructor checks the root (a lab marker file or a player policy)
 * and holds an exclusive lock file in the state folder for the engine's lifetime. Load fetches the
 * manifest and signature from the feed, verifies them through Authenticate and Validate, and
 * rejects releases older than the installed receipt. Apply downloads objects into a cache named by
 * hash, stages backups and new copies, writes transaction.json, replaces targets and marks the
 * journal committed. Recover then either records the installed receipt or rolls targets back, and
 * archives the journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PriveDor.Updating
{
    /// <summary>
    /// The lock acquired in the constructor is released only by Dispose, so an engine must be
    /// disposed before another engine can open the same root.
    /// </summary>
    public sealed class UpdateEngine : IDisposable
    {
        /// <summary>
        /// In lab mode the whole content of the .launcher-lab file, read up to 1024 bytes, must
        /// equal this string exactly.
        /// </summary>
        public const string Marker = "PRIVEDOR-ISOLATED-UPDATER-LAB-v1";
        /// <summary>
        /// root is the full install path, state is root/.ky-update, and key is the RSA public key
        /// in XML form used by every Authenticate call.
        /// </summary>
        private readonly string root, state, key;
        /// <summary>
        /// Opened with FileShare.None, so while this stream is open a second engine on the same
        /// root fails in its constructor.
        /// </summary>
        private readonly FileStream updateLock;
        private readonly Action<UpdateProgress> report;
        /// <summary>
        /// Null selects lab mode; a policy selects player rules: schema 2, larger limits, download
        /// retries, stored installed manifests and cache cleanup.
        /// </summary>
        private readonly PlayerInstallPolicy player;
        /// <summary>
        /// Optional hooks run after each target replacement (with its entry index) and after the
        /// committed journal is saved; null skips them.
        /// </summary>
        internal Action<int> AfterReplace; internal Action AfterCommit;
        /// <summary>
        /// Caps manifest reads at 4 MiB in lab mode and 32 MiB in player mode.
        /// </summary>
        private int MetadataLimit { get { return player == null ? 4 * 1024 * 1024 : 32 * 1024 * 1024; } }
        public UpdateEngine(string target, string publicKey, Action<UpdateProgress> progress) : this(target, publicKey, progress, null) { }
        /// <summary>
        /// Links are rejected and the root is checked before anything is created, so a failed
        /// marker or policy check leaves the directory untouched; the lock is taken last.
        /// </summary>
        public UpdateEngine(string target, string publicKey, Action<UpdateProgress> progress, PlayerInstallPolicy policy)
        {
            root = Path.GetFullPath(target); SafePath.NoLinks(root); player = policy;
            string marker = Path.Combine(root, ".launcher-lab");
            if (player != null) player.CheckRoot(root);
            else if (!File.Exists(marker) || Encoding.UTF8.GetString(UpdateIO.ReadLimited(marker, 1024)) != Marker)
                throw new InvalidDataException("Only an explicitly marked isolated launcher lab is supported.");
            // A null progress callback becomes a no-op delegate, so Report never needs a null
            // check.
            key = publicKey; report = progress ?? delegate { };
            state = Path.Combine(root, ".ky-update"); SafePath.NoLinks(state); Directory.CreateDirectory(state);
            string lockPath = Path.Combine(state, "update.lock"); SafePath.NoLinks(lockPath);
            // The lock file's content is never used; only the exclusive open matters.
            updateLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        public void Dispose() { updateLock.Dispose(); }
        private string StatePath(string name) { return SafePath.Under(state, name); }
        private string TargetPath(string name) { return player == null ? SafePath.Under(root, name) : PlayerInstallPolicy.Under(root, name); }
        /// <summary>
        /// Structural rules, checked only after the signature has been verified: schema, channel,
        /// positive sequence, file count limits, per-file rules and path collisions.
        /// </summary>
        private static void Validate(ReleaseManifest manifest, PlayerInstallPolicy player)
        {
            if (manifest == null || manifest.Schema != (player == null ? 1 : 2) || manifest.Channel != (player == null ? "launcher-lab" : PlayerInstallPolicy.Channel) || manifest.Sequence <= 0 || manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count > (player == null ? 10000 : 200000)) throw new InvalidDataException("Unsupported manifest.");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var objects = new Dictionary<string, long>(); long total = 0;
            foreach (var f in manifest.Files)
            {
                if (f == null) throw new InvalidDataException("Null entry.");
                if (player == null) { SafePath.Validate(f.Path); if (f.Seed) throw new InvalidDataException("Seed is not a lab feature."); }
                else PlayerInstallPolicy.ValidateFile(f);
                // Each file may be at most 2^34 bytes (16 GiB), needs a well-formed hash, and its
                // path must be unique ignoring case.
                if (f.Size < 0 || f.Size > (1L << 34) || !UpdateIO.IsHash(f.Sha256) || !paths.Add(f.Path)) throw new InvalidDataException("Invalid or duplicate file entry.");
                // The cache is keyed by hash alone, so two entries sharing a hash must also share
                // a size.
                if (objects.ContainsKey(f.Sha256) && objects[f.Sha256] != f.Size) throw new InvalidDataException("Conflicting object sizes.");
                // Sizes are summed across every entry, duplicate objects included, and the total
                // may not exceed 2^37 bytes (128 GiB).
                objects[f.Sha256] = f.Size; total += f.Size; if (total > (1L << 37)) throw new InvalidDataException("Release too large.");
            }
            // Each proper '/' prefix of a path must not itself be a file. For example, with "data"
            // and "Data/x.bin", checking "Data/x.bin" finds "Data", which matches "data" ignoring
            // case, so it throws.
            foreach (string p in paths)
            {
                int slash = p.IndexOf('/');
                while (slash >= 0) { if (paths.Contains(p.Substring(0, slash))) throw new InvalidDataException("File/directory path collision."); slash = p.IndexOf('/', slash + 1); }
            }
            if (player != null) PlayerInstallPolicy.ValidateRelease(manifest, paths);
        }
        /// <summary>
        /// Sizes are bounded before any cryptography runs. The key must be at least 2048 bits, and
        /// the JSON is parsed only after the RSA SHA-256 signature over the exact raw bytes has
        /// verified.
        /// </summary>
        private ReleaseManifest Authenticate(byte[] raw, byte[] signature)
        {
            if (raw == null || signature == null || raw.Length > MetadataLimit || signature.Length > 1024) throw new InvalidDataException("Invalid manifest/signature size.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                // With PersistKeyInCsp false, the imported public key is not kept in a key
                // container after disposal.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
                if (rsa.KeySize < 2048 || !rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Manifest signature is invalid.");
            }
            ReleaseManifest manifest = UpdateIO.ReadJson<ReleaseManifest>(raw); Validate(manifest, player); return manifest;
        }
        /// <summary>
        /// A static version for player releases that needs no engine or lock: it uses a fixed 32
        /// MiB limit and player validation.
        /// </summary>
        public static ReleaseManifest AuthenticatePlayerRelease(byte[] raw, byte[] signature, string publicKey)
        {
            if (raw == null || signature == null || raw.Length > 32 * 1024 * 1024 || signature.Length > 1024) throw new InvalidDataException("Invalid release metadata size.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (rsa.KeySize < 2048 || !rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Player signature is invalid."); }
            ReleaseManifest manifest = UpdateIO.ReadJson<ReleaseManifest>(raw); Validate(manifest, new PlayerInstallPolicy()); return manifest;
        }
        /// <summary>
        /// Registers a client that is already prepared as installed without copying any file. Every
        /// signed file must exist, and non-seed files must match size and hash. The release must
        /// list package-manifest.json. A committed journal with no entries is then handed to
        /// Recover, which writes the receipt and the stored manifest. Returns the file count of the
        /// first manifest fetched.
        /// </summary>
        public static int AdoptStandalone(string target, string publicKey, IUpdateFeed feed, WorkControl control, Action<UpdateProgress> progress)
        {
            string root = PlayerInstallPolicy.ValidateRoot(target); PlayerInstallPolicy.AssertStopped(root);
            ReleaseManifest r = AuthenticatePlayerRelease(feed.Metadata("manifest.json", 32 * 1024 * 1024, control), feed.Metadata("manifest.sig", 1024, control), publicKey);
            bool package = false; int checkedCount = 0;
            foreach (ReleaseFile f in r.Files) { control.Check(); string p = PlayerInstallPolicy.Under(root, f.Path);
                if (f.Path == "package-manifest.json") package = true;
                // Seed files only need to exist; their content is not compared.
                if (!File.Exists(p) || (!f.Seed && (new FileInfo(p).Length != f.Size || UpdateIO.HashFile(p, control) != f.Sha256))) throw new IOException("Prepared client does not match this signed release: " + f.Path);
                if (progress != null) progress(new UpdateProgress { Stage = "verify", Done = ++checkedCount, Total = r.Files.Count, Detail = f.Path }); }
            if (!package) throw new InvalidDataException("A signed standalone package identity is required.");
            // An existing marker is left as it is; a missing one is written atomically.
            string marker = Path.Combine(root, PlayerInstallPolicy.MarkerName); if (!File.Exists(marker)) UpdateIO.Atomic(marker, Encoding.UTF8.GetBytes(PlayerInstallPolicy.Marker));
            using (var e = new UpdateEngine(root, publicKey, progress, new PlayerInstallPolicy()))
            {
                // The manifest is fetched and authenticated again through Load, which also applies
                // the rollback check against any existing receipt. All files are then rechecked
                // against this second manifest, which is the one the journal records.
                e.Recover(); byte[] raw, sig; var accepted = e.Load(feed, control, out raw, out sig);
                foreach (var f in accepted.Files) if (!e.Matches(f, control)) throw new IOException("Client changed during attachment. No game file was replaced.");
                // Because the journal is already committed and has no entries, Recover skips every
                // rollback step and only records the installed release.
                var journal = new Journal { Id = Guid.NewGuid().ToString("N"), Manifest = raw, Signature = sig, Committed = true };
                // The transaction directory must exist because Recover moves the journal into it
                // as committed.json.
                Directory.CreateDirectory(e.StatePath("transactions/" + journal.Id)); e.SaveJournal(journal); e.Recover(); return r.Files.Count;
            }
        }
        /// <summary>
        /// Rollback protection. For example, with an installed sequence of 7, a manifest with
        /// sequence 6 is rejected, sequence 7 passes only if its raw bytes hash to the receipt
        /// digest, and sequence 8 passes.
        /// </summary>
        private ReleaseManifest Load(IUpdateFeed feed, WorkControl control, out byte[] raw, out byte[] signature)
        {
            Report("manifest", 0, 0, ""); raw = feed.Metadata("manifest.json", MetadataLimit, control); signature = feed.Metadata("manifest.sig", 1024, control);
            ReleaseManifest manifest = Authenticate(raw, signature);
            string installedPath = StatePath("installed.json");
            if (File.Exists(installedPath)) {
                Installed installedReceipt = UpdateIO.ReadJson<Installed>(UpdateIO.ReadLimited(installedPath, 8192));
                if (installedReceipt == null || installedReceipt.Sequence < 1 || !UpdateIO.IsHash(installedReceipt.Digest)) throw new InvalidDataException("Installed receipt is corrupt.");
                if (manifest.Sequence < installedReceipt.Sequence || (manifest.Sequence == installedReceipt.Sequence && UpdateIO.Hash(raw) != installedReceipt.Digest)) throw new InvalidDataException("Older or conflicting release rejected.");
            }
            return manifest;
        }
        private void Report(string stage, long done, long total, string detail) { report(new UpdateProgress { Stage = stage, Done = done, Total = total, Detail = detail }); }
        /// <summary>
        /// A seed file counts as matching whenever it exists. For other files the length is
        /// compared first, so the hash is computed only when the sizes agree.
        /// </summary>
        private bool Matches(ReleaseFile file, WorkControl control) { string p = TargetPath(file.Path); if (file.Seed && System.IO.File.Exists(p)) return true; return System.IO.File.Exists(p) && new FileInfo(p).Length == file.Size && UpdateIO.HashFile(p, control) == file.Sha256; }

        /// <summary>
        /// Re-authenticates the stored manifest copy and ties it to installed.json by sequence and
        /// digest. It returns null when no stored copy exists, and this engine writes that copy
        /// only in player mode.
        /// </summary>
        public ReleaseManifest InstalledManifest() { Recover(); if (!File.Exists(StatePath("installed-manifest.json"))) return null; byte[] raw = UpdateIO.ReadLimited(StatePath("installed-manifest.json"), MetadataLimit), sig = UpdateIO.ReadLimited(StatePath("installed-manifest.sig"), 1024); ReleaseManifest m=Authenticate(raw,sig); Installed r=UpdateIO.ReadJson<Installed>(UpdateIO.ReadLimited(StatePath("installed.json"),8192)); if(r==null||r.Sequence!=m.Sequence||r.Digest!=UpdateIO.Hash(raw))throw new InvalidDataException("Installed receipt mismatch."); return m; }

        /// <summary>
        /// Returns -1 when nothing is recorded as installed. With criticalOnly set, non-critical
        /// files are skipped, but progress still counts every file.
        /// </summary>
        public int VerifyInstalled(WorkControl control, bool criticalOnly) { var r = InstalledManifest(); if (r == null) return -1; int bad = 0, done = 0; foreach (var f in r.Files) { control.Check(); if (!criticalOnly || PlayerInstallPolicy.IsCritical(f.Path)) if (!Matches(f, control)) bad++; Report("verify", ++done, r.Files.Count, f.Path); } return bad; }

        /// <summary>
        /// Counts the files that differ from the accepted release and changes no file.
        /// </summary>
        public int Verify(IUpdateFeed feed, WorkControl control)
        {
            Recover();
            byte[] raw, sig; var accepted = Load(feed, control, out raw, out sig);
            int bad = 0; for (int i = 0; i < accepted.Files.Count; i++) { control.Check(); if (!Matches(accepted.Files[i], control)) bad++; Report("verify", i + 1, accepted.Files.Count, accepted.Files[i].Path); }
            Report("verified", accepted.Files.Count - bad, accepted.Files.Count, bad.ToString()); return bad;
        }
        /// <summary>
        /// Estimates the free space Apply needs: 64 MiB of slack, plus each needed file's size for
        /// its .new copy, plus the existing target's length for its .old backup, plus the download
        /// still missing for each distinct hash. For example, a 100 MB file over an 80 MB target
        /// with a 30 MB .part adds 100 + 80 + 70 MB.
        /// </summary>
        internal long SpaceRequired(IList<ReleaseFile> needed, WorkControl control)
        {
            long required = 64L * 1024 * 1024; var cached = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReleaseFile f in needed) { control.Check(); required += f.Size; string target = TargetPath(f.Path); if (File.Exists(target)) required += new FileInfo(target).Length;
                // Each hash is counted once. A cached .bin that is already valid costs nothing,
                // and a .part larger than the file is counted as zero bytes kept.
                if (cached.Add(f.Sha256)) { string staged = StatePath("cache/" + f.Sha256 + ".bin"); if (!File.Exists(staged) || new FileInfo(staged).Length != f.Size || UpdateIO.HashFile(staged, control) != f.Sha256) { string part = StatePath("cache/" + f.Sha256 + ".part"); long keep = File.Exists(part) ? new FileInfo(part).Length : 0; if (keep > f.Size) keep = 0; required += f.Size - keep; } } }
            return required;
        }
        public int Apply(IUpdateFeed feed, WorkControl control)
        {
            Recover();
            byte[] raw, sig; var accepted = Load(feed, control, out raw, out sig);
            var needed = new List<ReleaseFile>(); int checkedIndex = 0;
            foreach (var f in accepted.Files) { control.Check(); if (!Matches(f, control)) needed.Add(f); Report("verify", ++checkedIndex, accepted.Files.Count, f.Path); }
            Directory.CreateDirectory(StatePath("cache"));
            long total = 0; foreach (var f in needed) total += f.Size; long done = 0;
            // The state folder lies under root, so the drive holding root has to hold the cache,
            // the staging copies and the backups.
            long required = SpaceRequired(needed, control); if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < required) throw new IOException("Insufficient disk space for transaction and backups.");
            foreach (var f in needed)
            {
                control.Check(); string cache = StatePath("cache/" + f.Sha256 + ".bin");
                // A cached object with the wrong size or hash is deleted so that it is downloaded
                // again.
                if (File.Exists(cache) && (new FileInfo(cache).Length != f.Size || UpdateIO.HashFile(cache, control) != f.Sha256)) File.Delete(cache);
                // A .part longer than the object is deleted; a shorter one is left in place for
                // feed.Download.
                if (!File.Exists(cache)) { Action<long> progress = delegate(long bytes) { Report("download", done + bytes, total, f.Path); }; string part = StatePath("cache/" + f.Sha256 + ".part"); if (File.Exists(part) && new FileInfo(part).Length > f.Size) File.Delete(part);
                    // Retries happen only in player mode, and only for WebException or
                    // EndOfStreamException, with at most three attempts. The waits are 1 s and
                    // then 2 s. A cancellation wakes the wait early, and control.Check is
                    // consulted again.
                    for (int attempt = 0; ; attempt++) try { feed.Download(f.Sha256, f.Size, part, control, progress); break; } catch (Exception ex) { control.Check(); if (player == null || attempt >= 2 || (!(ex is System.Net.WebException) && !(ex is EndOfStreamException))) throw; Report("retry", done, total, f.Path); if (control.Token.WaitHandle.WaitOne(1000 * (attempt + 1))) control.Check(); }
                    // The .part is renamed to .bin only after its size and SHA-256 have passed; a
                    // failing .part is deleted.
                    control.Check(); if (new FileInfo(part).Length != f.Size || UpdateIO.HashFile(part, control) != f.Sha256) { File.Delete(part); throw new InvalidDataException("Downloaded file failed SHA-256 verification."); } File.Move(part, cache); }
                done += f.Size; Report("download", done, total, f.Path);
            }
            // The id is 32 lowercase hex digits, which is the format Recover requires before it
            // builds the transaction path.
            control.Check(); var journal = new Journal { Id = Guid.NewGuid().ToString("N"), Manifest = raw, Signature = sig }; string dir = StatePath("transactions/" + journal.Id); Directory.CreateDirectory(dir);
            try
            {
                // Entry i always corresponds to i.old and i.new in the transaction directory,
                // because entries are added in the order of needed.
                for (int i = 0; i < needed.Count; i++)
                {
                    control.Check(); ReleaseFile f = needed[i]; string target = TargetPath(f.Path);
                    // Matches found this seed missing, but it exists now; replacing it would
                    // overwrite a file created in the meantime, so preparation aborts.
                    if (f.Seed && File.Exists(target)) throw new IOException("A default was created during preparation. Retry to preserve it.");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); var entry = new JournalEntry { File = f };
                    // The exclusive open fails if another process holds the target open. After the
                    // backup is copied, the target is hashed again to detect writes made during
                    // the copy. OldHash stays null for files that did not exist.
                    if (File.Exists(target)) { using(FileStream identity=File.Open(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){} UpdateIO.CopyDurable(target, SafePath.Under(dir, i + ".old"), control); entry.OldHash = UpdateIO.HashFile(SafePath.Under(dir,i+".old")); if (UpdateIO.HashFile(target) != entry.OldHash) throw new IOException("File changed during backup."); }
                    UpdateIO.CopyDurable(StatePath("cache/" + f.Sha256 + ".bin"), SafePath.Under(dir, i + ".new"), control); journal.Entries.Add(entry); Report("prepare", i + 1, needed.Count, f.Path);
                }
                // The journal is written only once every file is staged. If anything in this block
                // throws before transaction.json exists, the catch deletes the staged .new and
                // .old files and the empty directory and rethrows; once the journal exists, the
                // files are kept for Recover.
                control.Check(); if (player != null) player.CheckRoot(root); SaveJournal(journal);
            }
            catch { if (!File.Exists(StatePath("transaction.json"))) { for (int i = 0; i < needed.Count; i++) foreach (string ext in new[] { ".new", ".old" }) { string p = SafePath.Under(dir, i + ext); if (File.Exists(p)) File.Delete(p); } if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); } throw; }
            // Any exception in the install phase, including one from a hook, runs Recover before
            // it is rethrown; an uncommitted journal is rolled back.
            try
            {
                for (int i = 0; i < journal.Entries.Count; i++)
                {
                    control.Check(); JournalEntry entry = journal.Entries[i]; string target = TargetPath(entry.File.Path);
                    // A target must still be in the state that was backed up (absent when OldHash
                    // is null); otherwise installing stops.
                    string now = File.Exists(target) ? UpdateIO.HashFile(target) : null; if (now != entry.OldHash) throw new IOException("Concurrent target change; installation stopped.");
                    string stagedPath = SafePath.Under(dir, i + ".new"); if (UpdateIO.HashFile(stagedPath) != entry.File.Sha256) throw new InvalidDataException("Staged file changed.");
                    // New files are moved into place and existing ones are swapped with
                    // File.Replace.
                    if (entry.OldHash == null) File.Move(stagedPath, target); else File.Replace(stagedPath, target, null); if (AfterReplace != null) AfterReplace(i); Report("install", i + 1, journal.Entries.Count, entry.File.Path);
                }
                // Committed is set only after every replacement, so a crash before this save rolls
                // back and a crash after it completes the install.
                control.Check(); journal.Committed = true; SaveJournal(journal); if (AfterCommit != null) AfterCommit();
            }
            catch { Recover(); throw; }
            // On success, Recover writes the receipt and archives the journal.
            Recover();
            // Only player mode removes the cached objects it has just installed; lab mode keeps
            // its cache.
            if (player != null) { int removed = 0; foreach (var f in needed) { control.Check(); Report("cleanup", removed++, needed.Count, f.Path); string staged = StatePath("cache/" + f.Sha256 + ".bin"); if (File.Exists(staged) && UpdateIO.HashFile(staged, control) == f.Sha256) File.Delete(staged); } }
            Report("complete", 1, 1, needed.Count.ToString()); return needed.Count;
        }
        /// <summary>
        /// Atomic replacement keeps transaction.json from being left half written.
        /// </summary>
        private void SaveJournal(Journal journal) { UpdateIO.Atomic(StatePath("transaction.json"), UpdateIO.Json(journal)); }
        /// <summary>
        /// Settles a leftover transaction. It checks the id format and re-authenticates the
        /// manifest stored in the journal, and requires each entry to match a signed file by path,
        /// hash, size and seed with no duplicates. Backups of an uncommitted journal are verified
        /// before any target is touched. Then it records the release or rolls it back.
        /// </summary>
        public void Recover()
        {
            string path = StatePath("transaction.json"); if (!File.Exists(path)) return; if (player != null) player.CheckRoot(root);
            Report("recover", 0, 0, ""); Journal j = UpdateIO.ReadJson<Journal>(UpdateIO.ReadLimited(path, player == null ? 32 * 1024 * 1024 : 128 * 1024 * 1024));
            if (j == null || j.Id == null || !Regex.IsMatch(j.Id, "^[0-9a-f]{32}$") || j.Entries == null) throw new InvalidDataException("Invalid recovery journal.");
            ReleaseManifest m = Authenticate(j.Manifest, j.Signature); var signed = new Dictionary<string, ReleaseFile>(StringComparer.OrdinalIgnoreCase); foreach (var f in m.Files) signed.Add(f.Path, f);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); string dir = StatePath("transactions/" + j.Id);
            // TargetPath is called here only for its path checks, so a bad path throws before any
            // file changes.
            for (int i = 0; i < j.Entries.Count; i++) { var e = j.Entries[i]; ReleaseFile signedFile; if (e == null || e.File == null || e.File.Path == null || !signed.TryGetValue(e.File.Path, out signedFile) || !seen.Add(e.File.Path) || signedFile.Sha256 != e.File.Sha256 || signedFile.Size != e.File.Size || signedFile.Seed != e.File.Seed || (e.OldHash != null && !UpdateIO.IsHash(e.OldHash))) throw new InvalidDataException("Recovery entry not in signed manifest."); TargetPath(e.File.Path); if (!j.Committed && e.OldHash != null && UpdateIO.HashFile(SafePath.Under(dir, i + ".old")) != e.OldHash) throw new InvalidDataException("Backup failed verification. Manual recovery required."); }
            // For a committed journal only the receipt is written, plus the stored manifest and
            // signature in player mode.
            if (j.Committed) { if (player != null) { UpdateIO.Atomic(StatePath("installed-manifest.json"), j.Manifest); UpdateIO.Atomic(StatePath("installed-manifest.sig"), j.Signature); } UpdateIO.Atomic(StatePath("installed.json"), UpdateIO.Json(new Installed{Sequence=m.Sequence,Digest=UpdateIO.Hash(j.Manifest)})); }
            else { foreach (JournalEntry e in j.Entries) { string p=TargetPath(e.File.Path), now=File.Exists(p)?UpdateIO.HashFile(p):null; if (now != e.OldHash && now != e.File.Sha256) throw new IOException("Recovery conflict: "+e.File.Path+". Backups retained."); }
                // Before this loop, every target was checked to hold either its old hash or its
                // new hash; any other state throws and keeps the backups. Rollback runs in reverse
                // order and skips targets already restored, so rerunning it after a crash is
                // harmless. Created files are deleted, and replaced files are restored from a
                // fresh copy of .old, so .old remains for another attempt.
                for (int i = j.Entries.Count - 1; i >= 0; i--) { JournalEntry e = j.Entries[i]; string target = TargetPath(e.File.Path), now = File.Exists(target) ? UpdateIO.HashFile(target) : null; if (now != e.OldHash) { if (e.OldHash == null) File.Delete(target); else { string temporary = SafePath.Under(dir, i + ".restore-" + Guid.NewGuid().ToString("N")); UpdateIO.CopyDurable(SafePath.Under(dir, i + ".old"), temporary); File.Replace(temporary, target, null); } } }
            }
            // Moving the journal out means later Recover calls return at once, and the file name
            // records the outcome.
            File.Move(path, SafePath.Under(dir, j.Committed ? "committed.json" : "rolled-back.json"));
        }
    }
}
