/*
 * Lets a launcher record and check a game client's files, prove an admin build matches its
 * receipt, and start the player executable, all through paths that have been canonicalised and
 * confined to approved roots. The constructor canonicalises the player, admin and optional shared
 * roots and checks that they are separate. Every later file access goes through Resolve, which
 * rejects private or unsafe names and any link that leaves the player root. Capture walks the
 * inventory, hashes each file and seals the list with a fingerprint; Verify re-hashes against that
 * list. Launch holds a per-root mutex, re-verifies the critical files, starts the game and waits
 * for its window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.Serialization;
using PriveDor.Updating;

namespace PriveDor.Clients
{
    /// <summary>
    /// Immutable after construction: the roots are fixed once, and each operation re-resolves paths
    /// rather than caching file state.
    /// </summary>
    public sealed class PlayerClient
    {
        /// <summary>
        /// root, admin and shared hold canonical paths with no trailing backslash, so Inside and
        /// the string equality checks compare like with like.
        /// </summary>
        readonly ClientBindingConfig config; readonly string root; readonly string shared; readonly string admin; readonly string element;

        /// <summary>
        /// Opened with zero access and backup semantics so that directories can be resolved as well
        /// as files.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        /// <summary>
        /// Reports the path after every junction and symbolic link is followed, which is how
        /// Canonical sees where a link really points.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, StringBuilder path, uint size, uint flags);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int count);

        public string Root { get { return root; } }
        public string Compatibility { get { return config.Compatibility; } }

        public PlayerClient(ClientBindingConfig binding)
        {
            // Schema 1 is the only accepted binding layout; a missing shared root is allowed, a
            // missing player or admin root is not.
            if (binding == null || binding.Schema != 1 || string.IsNullOrEmpty(binding.ClientRoot) || string.IsNullOrEmpty(binding.AdminRoot)) throw new InvalidDataException("Invalid client binding.");
            config = binding; root = Canonical(binding.ClientRoot); admin = Canonical(binding.AdminRoot);
            shared = string.IsNullOrEmpty(binding.SharedRoot) ? null : Canonical(binding.SharedRoot);
            // Nesting in either direction is rejected, because Inside on the parent would
            // otherwise accept files that belong to the other root.
            if (Inside(root, admin) || Inside(admin, root) || (shared != null && (Inside(root, shared) || Inside(shared, root)))) throw new InvalidDataException("Player, admin and shared roots must be separate.");
            element = Resolve("element");
            // Resolve could place element under shared through a link, so the result must equal
            // the literal path under root.
            if (!string.Equals(element, Path.Combine(root, "element"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Element root must belong to the player client.");
            // A marker file must already exist in the root; the constructor never creates it.
            if (!File.Exists(Path.Combine(root, ".pw-test-client"))) throw new InvalidDataException("Expected existing PW test-client marker.");
            // Called only for its checks: it throws unless the player executable exists and
            // resolves to an approved place.
            Resolve("element/elementclient.exe");
        }
        /// <summary>
        /// Binding files are capped at 16 KiB and baselines at 64 MiB before any JSON is parsed.
        /// </summary>
        public static ClientBindingConfig LoadConfig(string path) { return UpdateIO.ReadJson<ClientBindingConfig>(UpdateIO.ReadLimited(path, 16 * 1024)); }
        public static ClientBaseline LoadBaseline(string path) { return UpdateIO.ReadJson<ClientBaseline>(UpdateIO.ReadLimited(path, 64 * 1024 * 1024)); }
        /// <summary>
        /// Compares case-insensitively on whole path segments, for example Inside(C:\a\bc, C:\a\b)
        /// is false but Inside(C:\a\b\c, C:\a\b) is true.
        /// </summary>
        public static bool Inside(string path, string directory) { return string.Equals(path.TrimEnd('\\'), directory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || path.StartsWith(directory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); }
        public static string Canonical(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new InvalidDataException("Missing path.");
            // Paths that start with two backslashes, such as UNC or device forms, are refused
            // before any handle is opened.
            string value = Path.GetFullPath(path); if (value.StartsWith(@"\\")) throw new InvalidDataException("Network/device paths are not supported.");
            // The target must already exist (open-existing), so Canonical also works as an
            // existence check.
            using (Microsoft.Win32.SafeHandles.SafeFileHandle h = CreateFile(value, 0, 7, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0x02000000 /*BACKUP_SEMANTICS*/, IntPtr.Zero))
            {
                if (h.IsInvalid) throw new IOException("Cannot resolve: " + value, new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                // A return of zero, or a length that does not fit the buffer, is treated as
                // failure rather than accepting a truncated path.
                StringBuilder sb = new StringBuilder(32768); uint len = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0); if (len == 0 || len >= sb.Capacity) throw new IOException("Cannot resolve final path: " + value);
                // A final path under a network share is refused even when it was reached through a
                // local junction. The extended-length prefix is stripped so that results compare
                // against ordinary paths.
                string final = sb.ToString(); if (final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Network junction rejected."); if (final.StartsWith(@"\\?\")) final = final.Substring(4);
                return Path.GetFullPath(final).TrimEnd('\\');
            }
        }
        /// <summary>
        /// Maps a forward-slash relative path to its canonical location and throws unless that
        /// location is approved.
        /// </summary>
        string Resolve(string relative)
        {
            ValidateRelative(relative);
            string candidate = Path.Combine(root, relative.Replace('/', '\\')); string resolved = Canonical(candidate);
            if (Inside(resolved, root)) return resolved;
            // A path outside root is allowed only as element/<resource directory>/..., and only
            // when it resolves to exactly the same relative position under the shared root. For
            // example, element/data/x.pck may point to shared\element\data\x.pck but not to
            // shared\other\x.pck.
            string[] parts=relative.Split('/'); if (shared != null && parts.Length >= 2 && parts[0].Equals("element", StringComparison.OrdinalIgnoreCase) && ResourceDirectories.Contains(parts[1]) && string.Equals(resolved, Path.Combine(shared, relative.Replace('/', '\\')), StringComparison.OrdinalIgnoreCase)) return resolved;
            throw new IOException("Unapproved external resource path: " + relative);
        }
        static void ValidateRelative(string relative)
        {
            // Only forward slashes are allowed, and the whole path is capped at 240 characters.
            if (string.IsNullOrEmpty(relative) || relative.Length>240 || relative.IndexOf('\\')>=0) throw new InvalidDataException("Invalid client relative path.");
            // Empty segments, dot segments and names ending in a dot or space are rejected,
            // because Windows would trim or reinterpret them.
            foreach (string p in relative.Split('/')) { if (p.Length==0 || p=="." || p==".." || p.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || p.EndsWith(".") || p.EndsWith(" ")) throw new InvalidDataException("Unsafe client path: " + relative);
                // Matching is done on every segment, so a private directory name anywhere in the
                // path is refused, not only at the top level.
                if (p.Equals("userdata", StringComparison.OrdinalIgnoreCase) || p.Equals("logs", StringComparison.OrdinalIgnoreCase) || p.Equals("screenshots", StringComparison.OrdinalIgnoreCase) || p.Equals("reportbugs", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Private client directory excluded."); }
        }
        /// <summary>
        /// Resolve validates each directory it meets, so a subdirectory with an excluded or unsafe
        /// name stops the whole inventory with an exception instead of being skipped.
        /// </summary>
        List<string> Inventory(WorkControl control)
        {
            List<string> result = new List<string>();
            // Only files with the listed extensions are taken from element itself, and the admin
            // executable is always left out.
            foreach (string f in Directory.GetFiles(element)) if (RootExtensions.Contains(Path.GetExtension(f)) && !Path.GetFileName(f).Equals("AdminClient.exe", StringComparison.OrdinalIgnoreCase)) result.Add("element/" + Path.GetFileName(f));
            // Only whitelisted resource directories are roots of the walk; their subdirectories
            // are then followed without a whitelist.
            Stack<string> stack = new Stack<string>(); foreach (string d in Directory.GetDirectories(element)) if (ResourceDirectories.Contains(Path.GetFileName(d))) stack.Push("element/" + Path.GetFileName(d));
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // visited holds canonical paths, so two relative paths that reach the same directory
            // through a link are treated as an error rather than scanned twice. Log, temp, backup
            // and dump files are skipped.
            while (stack.Count>0) { control.Check(); string rel=stack.Pop(); string actual=Resolve(rel); if (!visited.Add(actual)) throw new IOException("Resource directory cycle/alias: " + rel); foreach (string f in Directory.GetFiles(actual)) { string x=Path.GetExtension(f); if (!x.Equals(".log",StringComparison.OrdinalIgnoreCase) && !x.Equals(".tmp",StringComparison.OrdinalIgnoreCase) && !x.Equals(".bak",StringComparison.OrdinalIgnoreCase) && !x.Equals(".dmp",StringComparison.OrdinalIgnoreCase)) result.Add(rel + "/" + Path.GetFileName(f)); }
                foreach (string d in Directory.GetDirectories(actual)) stack.Push(rel + "/" + Path.GetFileName(d)); }
            // The sort fixes the order, and that order feeds the fingerprint. Each file is
            // resolved again so that a file linked outside the approved roots fails the inventory.
            result.Sort(StringComparer.OrdinalIgnoreCase); foreach (string r in result) Resolve(r); return result;
        }
        static string HashOpen(string path, WorkControl control, Action<long> progress)
        {
            // Reads in 1 MiB blocks and reports cumulative bytes after each block; the result is
            // lowercase hex without separators.
            using (FileStream s=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha=SHA256.Create()) { byte[] b=new byte[1024*1024]; int n; long done=0; while((n=s.Read(b,0,b.Length))>0){ control.Check(); sha.TransformBlock(b,0,n,null,0); done+=n; if(progress!=null)progress(done);} sha.TransformFinalBlock(new byte[0],0,0); return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant(); }
        }
        ClientFile ReadFile(string relative, WorkControl control, Action<long> progress)
        {
            // Size and write time are taken before hashing, and the path is resolved again
            // afterwards.
            string p=Resolve(relative); FileInfo before=new FileInfo(p); long size=before.Length; DateTime stamp=before.LastWriteTimeUtc; string hash=HashOpen(p,control,progress); FileInfo after=new FileInfo(Resolve(relative));
            // The hash counts only if size, timestamp and resolved location are unchanged across
            // the read.
            if (after.Length!=size || after.LastWriteTimeUtc!=stamp || !string.Equals(p,after.FullName,StringComparison.OrdinalIgnoreCase)) throw new IOException("Resource changed during scan: " + relative);
            // Shared marks a file that was reached under the shared root rather than the player
            // root.
            return new ClientFile{Path=relative,Size=size,Sha256=hash,Shared=!Inside(p,root)};
        }
        /// <summary>
        /// Hashes the JSON form of the list, so changing entry order or any field changes the
        /// fingerprint.
        /// </summary>
        static string Fingerprint(List<ClientFile> files) { return UpdateIO.Hash(UpdateIO.Json(files)); }
        void ValidateBaseline(ClientBaseline baseline)
        {
            // The baseline must name this exact canonical root and hold between 1 and 200000
            // entries. Its stored fingerprint must equal one recomputed from its entries.
            if (baseline==null||baseline.Schema!=1||baseline.Files==null||baseline.Files.Count==0||baseline.Files.Count>200000 || !string.Equals(baseline.ClientRoot,root,StringComparison.OrdinalIgnoreCase)||baseline.Fingerprint!=Fingerprint(baseline.Files)) throw new InvalidDataException("Baseline mismatch/corruption. Do not silently recapture.");
            // Paths must be unique case-insensitively and pass the same relative-path rules, and
            // every critical file must be listed.
            HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(ClientFile f in baseline.Files){ if(f==null||f.Size<0||!UpdateIO.IsHash(f.Sha256)||!seen.Add(f.Path))throw new InvalidDataException("Invalid baseline entry."); ValidateRelative(f.Path);} foreach(string c in Critical) if(!seen.Contains(c))throw new InvalidDataException("Missing critical baseline entry: "+c);
        }
        public ClientBaseline Capture(WorkControl control, Action<UpdateProgress> report)
        {
            // Total is summed before hashing so that progress reports have a fixed denominator.
            List<string> all=Inventory(control); long total=0; foreach(string f in all)total+=new FileInfo(Resolve(f)).Length; ClientBaseline baseline=new ClientBaseline{ClientRoot=root,Compatibility=Compatibility,CapturedUtc=DateTime.UtcNow.ToString("o")}; long done=0;
            // Each file's progress is offset by the bytes already finished, for example the second
            // of two 10-byte files reports Done from 10 to 20.
            foreach(string f in all){ long start=done; ClientFile file=ReadFile(f,control,bytes=>{ if(report!=null)report(new UpdateProgress{Stage="baseline",Detail=f,Done=start+bytes,Total=total}); }); baseline.Files.Add(file); done+=file.Size; }
            // The new baseline is run through the same validation that Verify uses, so a capture
            // that would not load later fails now.
            baseline.Fingerprint=Fingerprint(baseline.Files); ValidateBaseline(baseline); return baseline;
        }
        public ClientCheck Verify(ClientBaseline baseline, WorkControl control, Action<UpdateProgress> report, bool criticalOnly)
        {
            // In critical-only mode, total counts only the critical entries, so progress reaches
            // 100% without reading the other files.
            ValidateBaseline(baseline); HashSet<string> critical=new HashSet<string>(Critical,StringComparer.OrdinalIgnoreCase); ClientCheck result=new ClientCheck(); long total=0, done=0; HashSet<string> known=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(ClientFile f in baseline.Files){known.Add(f.Path); if(!criticalOnly||critical.Contains(f.Path))total+=f.Size;}
            // A missing file still advances done by its expected size. Changed counts files whose
            // size or hash differs, and Bytes sums the sizes actually read.
            foreach(ClientFile expected in baseline.Files){ if(criticalOnly&&!critical.Contains(expected.Path))continue; control.Check(); result.Checked++; string full=Path.Combine(root,expected.Path.Replace('/','\\')); if(!File.Exists(full)){result.Missing++;done+=expected.Size;continue;} long start=done; ClientFile actual=ReadFile(expected.Path,control,bytes=>{if(report!=null)report(new UpdateProgress{Stage="client-verify",Detail=expected.Path,Done=Math.Min(total,start+bytes),Total=total});}); if(actual.Size!=expected.Size||actual.Sha256!=expected.Sha256)result.Changed++; done+=expected.Size; result.Bytes+=actual.Size; }
            // Added files are found only by a full inventory, so a critical-only check never
            // reports them.
            if(!criticalOnly) foreach(string f in Inventory(control)) if(!known.Contains(f))result.Added++; return result;
        }
        public BuildReceipt TargetBuild(WorkControl control)
        {
            // The receipt must say succeeded, carry a valid hash and match the version and build
            // patterns, for example 1.2.3 and 12345678.3.
            BuildReceipt r=UpdateIO.ReadJson<BuildReceipt>(UpdateIO.ReadLimited(config.BuildReceipt,16*1024)); if(r==null||r.Schema!=1||r.Status!="succeeded"||r.Sha256==null||!UpdateIO.IsHash(r.Sha256.ToLowerInvariant())||r.Version==null||!Regex.IsMatch(r.Version,@"^\d+\.\d+\.\d+$")||r.Build==null||!Regex.IsMatch(r.Build,@"^\d{8}\.\d+$"))throw new InvalidDataException("Invalid successful build receipt.");
            // The admin executable is hashed in place under the admin root and compared
            // case-insensitively with the receipt hash.
            string exe=Path.Combine(admin,"element","AdminClient.exe"); SafePath.NoLinks(exe); if(!string.Equals(HashOpen(exe,control,null),r.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Admin EXE does not match its build receipt.");
            return r;
        }
        public ProcessStartInfo StartInfo()
        {
            // Launches with a fixed argument string, with element as the working directory and
            // without shell execution.
            string exe=Resolve("element/elementclient.exe"); if(!Inside(exe,root))throw new IOException("Player EXE must be local, not shared."); return new ProcessStartInfo(exe,"startbypatcher console:1 nocheckCPU"){WorkingDirectory=element,UseShellExecute=false,WindowStyle=ProcessWindowStyle.Normal};
        }
        /// <summary>
        /// Ready means the window is visible and its class name matches exactly.
        /// </summary>
        internal static bool IsReadyWindow(bool visible,string className){return visible&&className=="ElementClient Window";}
        static void WaitForGameWindow(Process process,WorkControl control)
        {
            Stopwatch sw=Stopwatch.StartNew();
            // Polls about every 100 ms for up to 40 seconds. Refresh is needed for HasExited and
            // MainWindowHandle to show new state, and waiting on the token handle lets a
            // cancellation wake the loop early, after which control.Check is called.
            while(sw.Elapsed<TimeSpan.FromSeconds(40)){ control.Check();process.Refresh();if(process.HasExited)throw new IOException("Player_Client exited before opening its window. Exit code: "+process.ExitCode+". Check element/logs.");IntPtr h=process.MainWindowHandle;if(h!=IntPtr.Zero){StringBuilder c=new StringBuilder(256);GetClassName(h,c,c.Capacity);if(IsReadyWindow(IsWindowVisible(h),c.ToString()))return;}if(control.Token.WaitHandle.WaitOne(100))control.Check();}
            // On timeout the process is not stopped; only this method gives up.
            throw new IOException("Client process exists but no visible game window appeared within 40 seconds. Process was left running; do not repeatedly click Play.");
        }
        public static bool AlreadyRunning(string executable)
        {
            // Compares canonical executable paths, so a same-named game from another folder does
            // not count. A process that exits during the check is ignored, but one whose module
            // cannot be read aborts the launch.
            foreach(Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable))) using(p){try{if(string.Equals(Canonical(p.MainModule.FileName),executable,StringComparison.OrdinalIgnoreCase))return true;}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){throw new IOException("Cannot verify another game process. Close it manually first.");}}
            return false;
        }
        public int Launch(ClientBaseline baseline, WorkControl control)
        {
            // The mutex name comes from a hash of the upper-cased root, so launchers in the same
            // session that target one client share a lock. An abandoned mutex counts as acquired.
            string name="Local\\PriveDor.Player."+UpdateIO.Hash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())); using(Mutex m=new Mutex(false,name)){bool owned=false;try{try{owned=m.WaitOne(0);}catch(AbandonedMutexException){owned=true;} if(!owned)throw new IOException("Another launcher is starting this client.");
                // Order matters: the lock is taken first, then the running-process check, then the
                // critical hash check, so two launchers cannot both pass and start the client.
                ProcessStartInfo info=StartInfo(); if(AlreadyRunning(info.FileName))throw new IOException("This player client is already running."); ClientCheck check=Verify(baseline,control,null,true); if(!check.Healthy)throw new IOException("Critical client files differ from the captured baseline. Verify the client first.");
                // Disposing the Process object releases only the handle; the game keeps running
                // and its process id is returned.
                control.Check(); using(Process p=Process.Start(info)){WaitForGameWindow(p,control);return p.Id;}
            }finally{if(owned)m.ReleaseMutex();}}
        }
        /// <summary>
        /// Case-insensitive whitelist used both to start the inventory walk and to allow links into
        /// the shared root.
        /// </summary>
        static readonly HashSet<string> ResourceDirectories=new HashSet<string>(new string[]{"32bit","bbsfiles","BBSPages","cursors","data","font","fonts","help","info","maps","music","physx","models","models2","gfx","Interfaces","sfx","Surfaces","facedata"},StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Extensions collected from the element directory itself.
        /// </summary>
        static readonly HashSet<string> RootExtensions=new HashSet<string>(new string[]{".exe",".dll",".pck",".pkx",".manifest"},StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These entries must appear in every baseline and are the only files re-hashed before
        /// launch.
        /// </summary>
        static readonly string[] Critical={"element/elementclient.exe","element/elementskill.dll","element/ftdriver.dll","element/immwrapper.dll","element/data/elements.data","element/data/tasks.data"};
    }
}

namespace PriveDor.Updating
{
    /// <summary>
    /// Data contract for a launcher release record; Channel defaults to the Identity constant.
    /// </summary>
    [DataContract]
    public sealed class LauncherRelease
    {
        [DataMember] public int Schema = 1; [DataMember] public string Channel = Identity; [DataMember] public int Sequence; [DataMember] public string Version; [DataMember] public long Size; [DataMember] public string Sha256; [DataMember] public string PublishedUtc; [DataMember] public string ExpiresUtc;
        public const string Identity="privedor-launcher";
    }

    /// <summary>
    /// Data contract for a launcher update job; Manifest and Signature are kept as raw bytes.
    /// </summary>
    [DataContract]
    public sealed class LauncherUpdateJob
    {
        [DataMember] public string Id; [DataMember] public string Target; [DataMember] public string OldHash; [DataMember] public string Token; [DataMember] public string Phase; [DataMember] public int ParentPid; [DataMember] public long ParentStartTicks; [DataMember] public byte[] Manifest; [DataMember] public byte[] Signature;
    }

    [DataContract]
    internal sealed class LauncherReceipt
    {
        /// <summary>
        /// Serialized pair of a sequence number and a digest.
        /// </summary>
        [DataMember] public int Sequence; [DataMember] public string Digest;
    }

    [DataContract]
    internal sealed class LauncherHealth
    {
        /// <summary>
        /// Serialized pair of a token and a SHA-256 value.
        /// </summary>
        [DataMember] public string Token; [DataMember] public string Sha256;
    }
}
