/*
 * Updates the launcher executable from a signed feed, using a helper copy of the current launcher.
 * Check and Prepare authenticate a signed manifest; Prepare then verifies the payload and stages
 * it in a per-job folder beside the target, recording the job. StartHelper launches the staged
 * copy and waits for its ready marker. RunHelper, running in that copy, waits for the parent to
 * exit, swaps in the candidate and starts it. It commits a receipt when the new launcher confirms
 * itself through MarkHealthy, and restores the backup otherwise. RecoverRendered finishes a
 * confirmation the helper never recorded.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PriveDor.Updating {
 public sealed class LauncherSelfUpdate {
  public readonly string Target, State;
  readonly string key; readonly int sequence; readonly Version version; readonly Action<UpdateProgress> report;
  public LauncherSelfUpdate(string target,string publicKey,int currentSequence,string currentVersion,Action<UpdateProgress> progress){
   Target=ValidateTarget(target); State=Path.Combine(Path.GetDirectoryName(Target), ".ky-launcher-update"); SafePath.NoLinks(State);
   key=publicKey; sequence=currentSequence; version=new Version(currentVersion); report=progress??new Action<UpdateProgress>(_=>{});
  }
  public static string EmbeddedKey(){ using(Stream s=typeof(LauncherSelfUpdate).Assembly.GetManifestResourceStream("PriveDor.LauncherKey")){ if(s==null) throw new InvalidDataException("Launcher update trust key is missing."); using(var r=new StreamReader(s)) return r.ReadToEnd();} }
  public static string ValidateTarget(string target){
   string full=Path.GetFullPath(target), directory=Path.GetDirectoryName(full); SafePath.NoLinks(full);
   // Refuses UNC paths, non-.exe files, paths over 200 characters, files directly in a drive root
   // (for C:\a.exe the directory C:\ is only 3 characters) and the two client executable names
   // listed.
   if(full.StartsWith(@"\\",StringComparison.Ordinal)
       || !string.Equals(Path.GetExtension(full),".exe",StringComparison.OrdinalIgnoreCase)
       || (directory.Length<4 || full.Length>200) || (Path.GetFileName(full).Equals("elementclient.exe",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(full).Equals("AdminClient.exe",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Not a launcher executable target.");
   string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
   // The trailing backslash stops a sibling folder such as C:\Windows2 from matching the Windows
   // prefix.
   if(full.StartsWith(windows.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("System executable update refused.");
   return full;
  }
  /// <summary>
  /// Size limits apply before any parsing, and the key must be at least 2048 bits. The signature is
  /// RSA over SHA-256 of the exact raw bytes, so JSON is read only from bytes already proven
  /// signed.
  /// </summary>
  public static LauncherRelease Authenticate(byte[] raw, byte[] signature, string publicKey){
   if(raw==null || raw.Length>65536 || signature==null || signature.Length>1024) throw new InvalidDataException("Launcher metadata size rejected.");
   using(var rsa=new RSACryptoServiceProvider()){ rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicKey); if(rsa.KeySize<2048 || !rsa.VerifyData(raw,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new CryptographicException("Launcher signature is invalid."); }
   var release=UpdateIO.ReadJson<LauncherRelease>(raw);
   // A release published on day 0 with expiry on day 91 is rejected even though it is signed; a
   // publish time more than five minutes ahead of this clock is rejected too.
   if(release==null||release.Schema!=1||release.Channel!=LauncherRelease.Identity||release.Sequence<1||!Version.TryParse(release.Version,out _)||release.Size<1024||release.Size>67108864||!UpdateIO.IsHash(release.Sha256)||!DateTimeOffset.TryParse(release.PublishedUtc,CultureInfo.InvariantCulture,DateTimeStyles.None,out var published)||!DateTimeOffset.TryParse(release.ExpiresUtc,CultureInfo.InvariantCulture,DateTimeStyles.None,out var expires)||published>DateTimeOffset.UtcNow.AddMinutes(5)||expires<=DateTimeOffset.UtcNow||expires<=published||expires>published.AddDays(90)) throw new InvalidDataException("Invalid or expired launcher release.");
   return release;
  }
  LauncherRelease Load(IUpdateFeed feed,WorkControl control,out byte[] raw,out byte[] signature){
   report(new UpdateProgress{Stage="launcher-manifest",Detail=""});
   raw=feed.Metadata("manifest.json",65536,control); signature=feed.Metadata("manifest.sig",1024,control); var release=Authenticate(raw,signature,key);
   int stored=sequence; string acceptedDigest=null;
   string receipt=Path.Combine(State,"accepted.json");
   // The receipt raises the floor above the compiled-in sequence. With currentSequence 7 and a
   // receipt for 9, a feed offering 8 is rejected. If the feed repeats sequence 9, its manifest
   // must hash to the receipted digest.
   if(File.Exists(receipt)){ var r=UpdateIO.ReadJson<LauncherReceipt>(UpdateIO.ReadLimited(receipt,8192)); if(r==null||r.Sequence<1||!UpdateIO.IsHash(r.Digest)) throw new InvalidDataException("Invalid launcher receipt."); stored=Math.Max(stored,r.Sequence); if(release.Sequence==r.Sequence) acceptedDigest=r.Digest; }
   if(release.Sequence<stored || new Version(release.Version)<version || (acceptedDigest!=null && acceptedDigest!=UpdateIO.Hash(raw))) throw new InvalidDataException("Older or conflicting launcher release rejected.");
   // Reinstalling the exact currently-running sequence is allowed when the
   // target executable still hashes to that same signed release.
   if(release.Sequence==sequence && (new Version(release.Version)!=version || UpdateIO.HashFile(Target)!=release.Sha256)) throw new InvalidDataException("Launcher sequence was reused for different executable bytes.");
   return release;
  }
  public LauncherRelease Check(IUpdateFeed feed,WorkControl control){ byte[] raw,signature; var release=Load(feed,control,out raw,out signature); return release.Sequence>sequence?release:null; }
  public string Prepare(IUpdateFeed feed,WorkControl control){
   byte[] raw,signature; var release=Load(feed,control,out raw,out signature); if(release.Sequence<=sequence) throw new InvalidDataException("Launcher is already current.");
   Directory.CreateDirectory(State); string cache=SafePath.Under(State,"cache"); Directory.CreateDirectory(cache); string partial=SafePath.Under(cache,release.Sha256+".part");
   // With a 10 MiB release and a 12 MiB current launcher, this needs 40 + 12 + 32 = 84 MiB free on
   // the target's drive.
   string root=Path.GetPathRoot(Target); if(new DriveInfo(root).AvailableFreeSpace < 4L*release.Size+new FileInfo(Target).Length+32L*1024*1024) throw new IOException("Not enough space for launcher update and rollback backup.");
   feed.Download(release.Sha256,release.Size,partial,control,c=>report(new UpdateProgress{Stage="launcher-download",Detail=release.Version,Done=c,Total=release.Size}));
   // Length and SHA-256 must match the signed manifest, and the first two bytes must be the MZ
   // executable header, before anything is staged.
   if(new FileInfo(partial).Length!=release.Size || UpdateIO.HashFile(partial,control)!=release.Sha256) throw new CryptographicException("Launcher payload hash mismatch.");
   using(var s=File.OpenRead(partial)) { if(s.ReadByte()!=0x4D||s.ReadByte()!=0x5A) throw new InvalidDataException("Launcher payload is not an executable."); }
   Process current=Process.GetCurrentProcess();
   // The parent PID plus its start time lets the helper ignore a later process that reuses the
   // PID. Token is 64 hex characters and must come back from the health check.
   var job=new LauncherUpdateJob{Id=Guid.NewGuid().ToString("N"),Target=Target,OldHash=UpdateIO.HashFile(Target),Token=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N"),Phase="prepared",ParentPid=current.Id,ParentStartTicks=current.StartTime.ToUniversalTime().Ticks,Manifest=raw,Signature=signature};
   string jobsRoot=SafePath.Under(State,"jobs"); Directory.CreateDirectory(jobsRoot); string folder=SafePath.Under(jobsRoot,job.Id); Directory.CreateDirectory(folder);
   // helper.exe copies the running launcher, so the helper runs from the job folder and the target
   // file itself can be replaced.
   UpdateIO.CopyDurable(partial,Path.Combine(folder,"candidate.exe"),control); UpdateIO.CopyDurable(Target,Path.Combine(folder,"helper.exe"),control);
   string jobPath=Path.Combine(folder,"job.json"); UpdateIO.Atomic(jobPath,UpdateIO.Json(job));
   UpdateIO.Atomic(Path.Combine(State,"active.json"),UpdateIO.Json(job.Id));
   return jobPath;
  }
  static LauncherUpdateJob ReadJob(string path,string publicKey,out string folder,out LauncherRelease release){
   SafePath.NoLinks(path); var job=UpdateIO.ReadJson<LauncherUpdateJob>(UpdateIO.ReadLimited(path,131072)); if(job==null||job.Id==null||!Regex.IsMatch(job.Id,"^[0-9a-f]{32}$")||!UpdateIO.IsHash(job.OldHash)||job.Token==null||!Regex.IsMatch(job.Token,"^[0-9a-f]{64}$")||job.ParentPid<=0) throw new InvalidDataException("Invalid self-update job.");
   // The folder is rebuilt from the validated target, and the given path must be that folder's
   // job.json. The stored manifest is then re-authenticated, so the release always comes from
   // signed bytes.
   job.Target=ValidateTarget(job.Target); folder=Path.Combine(Path.GetDirectoryName(job.Target), ".ky-launcher-update","jobs",job.Id);
   if(!string.Equals(Path.GetFullPath(path),Path.Combine(folder,"job.json"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Job escaped launcher state directory."); release=Authenticate(job.Manifest,job.Signature,publicKey); return job;
  }
  /// <summary>
  /// The staged helper must still hash to OldHash. The process is returned only once
  /// helper-ready.json appears, polled every 50 ms for up to 10 seconds; if the helper exits first
  /// or time runs out, this throws and the current launcher stays open.
  /// </summary>
  public Process StartHelper(string jobPath){ string folder; LauncherRelease release; var job=ReadJob(jobPath,key,out folder,out release); if(UpdateIO.HashFile(Path.Combine(folder,"helper.exe"))!=job.OldHash) throw new CryptographicException("Self-update helper changed."); var p=Process.Start(new ProcessStartInfo(Path.Combine(folder,"helper.exe"),"--ky-self-apply \""+jobPath+"\"") { UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=folder}); var deadline=Stopwatch.StartNew(); while(deadline.ElapsedMilliseconds<10000){ if(File.Exists(Path.Combine(folder,"helper-ready.json")))return p; if(p.HasExited)throw new IOException("Launcher helper exited before handoff."); Thread.Sleep(50);} throw new IOException("Launcher helper did not become ready; current launcher remains open."); }
  /// <summary>
  /// The receipt is written before the phase flips to committed, so Load already honours this
  /// sequence and digest even if the job rewrite does not happen.
  /// </summary>
  static void Commit(string path,LauncherUpdateJob job,LauncherRelease release){ string parent=Path.Combine(Path.GetDirectoryName(job.Target),".ky-launcher-update"); UpdateIO.Atomic(Path.Combine(parent,"accepted.json"),UpdateIO.Json(new LauncherReceipt{Sequence=release.Sequence,Digest=UpdateIO.Hash(job.Manifest)})); job.Phase="committed"; UpdateIO.Atomic(path,UpdateIO.Json(job));}
  /// <summary>
  /// Runs in the new executable. Its own path, the token and the target's hash must match the job
  /// and signed release before healthy.json, the signal RunHelper polls for, is written.
  /// </summary>
  public static void MarkHealthy(string executable,string path,string token,string publicKey){ string folder; LauncherRelease release; var job=ReadJob(path,publicKey,out folder,out release); if(job.Token!=token||!string.Equals(Path.GetFullPath(executable),job.Target,StringComparison.OrdinalIgnoreCase)||UpdateIO.HashFile(job.Target)!=release.Sha256) throw new CryptographicException("Launcher health identity mismatch."); UpdateIO.Atomic(Path.Combine(folder,"healthy.json"),UpdateIO.Json(new LauncherHealth{Token=token,Sha256=release.Sha256})); }
  /// <summary>
  /// If the target already hashes to the pending release, an uncommitted job is confirmed and
  /// committed here. If it still hashes to OldHash, nothing happens. Any other hash throws, leaving
  /// the job folder's backups in place.
  /// </summary>
  public static void RecoverRendered(string executable,string publicKey){ string parent=Path.Combine(Path.GetDirectoryName(executable),".ky-launcher-update"),active=Path.Combine(parent,"active.json"); if(!File.Exists(active)) return; var id=UpdateIO.ReadJson<string>(UpdateIO.ReadLimited(active,1024)); if(id==null||!Regex.IsMatch(id,"^[0-9a-f]{32}$")) throw new InvalidDataException("Invalid pending launcher ID."); string path=Path.Combine(parent,"jobs",id,"job.json"),folder; LauncherRelease release; var job=ReadJob(path,publicKey,out folder,out release); string current=UpdateIO.HashFile(executable); if(current==release.Sha256){ if(job.Phase!="committed"){MarkHealthy(executable,path,job.Token,publicKey);Commit(path,job,release);} return;} if(current!=job.OldHash) throw new IOException("Launcher recovery conflict; backups retained."); }
  public static int RunHelper(string path,string publicKey,int healthTimeoutMilliseconds){
   string folder; LauncherRelease release; var job=ReadJob(path,publicKey,out folder,out release); bool parentExited=false; Process child=null;
   // The mutex name hashes the lowercased target path, so helpers for one launcher collide
   // regardless of casing; WaitOne(0) fails at once instead of waiting.
   using(var mutex=new Mutex(false,"Local\\PriveDor.LauncherSelf."+UpdateIO.Hash(Encoding.UTF8.GetBytes(job.Target.ToLowerInvariant())))) {
    if(!mutex.WaitOne(0)) throw new IOException("Another launcher update is active.");
    // The job is reread under the mutex so the prepared-phase check sees any earlier completed
    // run. This catch releases the mutex itself because the later finally does not cover it.
    try { job=ReadJob(path,publicKey,out folder,out release); if(job.Phase!="prepared") throw new IOException("This launcher update job has already been processed."); }
    catch { mutex.ReleaseMutex(); throw; }
    try {
    if(UpdateIO.HashFile(Path.Combine(folder,"helper.exe"))!=job.OldHash || new FileInfo(Path.Combine(folder,"candidate.exe")).Length!=release.Size || UpdateIO.HashFile(Path.Combine(folder,"candidate.exe"))!=release.Sha256) throw new CryptographicException("Self-update staging changed."); UpdateIO.Atomic(Path.Combine(folder,"helper-ready.json"),UpdateIO.Json(job.Id));
    // The wait applies only if the PID still has the recorded start time. ArgumentException from
    // GetProcessById means no such process exists, and counts as already exited.
    try { using(Process old=Process.GetProcessById(job.ParentPid)) { if(old.StartTime.ToUniversalTime().Ticks==job.ParentStartTicks && !old.WaitForExit(120000)) throw new IOException("Current launcher did not exit."); } } catch(ArgumentException) {}
    parentExited=true; if(UpdateIO.HashFile(job.Target)!=job.OldHash) throw new IOException("Launcher target changed during handoff.");
    string previous=Path.Combine(folder,"previous.exe"),replacement=Path.Combine(folder,"replacement.exe"); UpdateIO.CopyDurable(job.Target,previous); UpdateIO.CopyDurable(Path.Combine(folder,"candidate.exe"),replacement);
    if(UpdateIO.HashFile(previous)!=job.OldHash) throw new CryptographicException("Launcher backup mismatch."); File.Replace(replacement,job.Target,null); job.Phase="swapped"; UpdateIO.Atomic(path,UpdateIO.Json(job));
    child=Process.Start(new ProcessStartInfo(job.Target,"--ky-self-health \""+path+"\" "+job.Token) { UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(job.Target)});
    // Polls every 100 ms until healthy.json appears, the timeout passes or the child exits.
    // Confirmation also requires the target on disk to still hash to the release.
    var timer=Stopwatch.StartNew(); string healthy=Path.Combine(folder,"healthy.json");
    while(timer.ElapsedMilliseconds<healthTimeoutMilliseconds){ if(File.Exists(healthy)){ var observed=UpdateIO.ReadJson<LauncherHealth>(UpdateIO.ReadLimited(healthy,8192)); if(observed.Token!=job.Token||observed.Sha256!=release.Sha256||UpdateIO.HashFile(job.Target)!=release.Sha256) throw new CryptographicException("Invalid launcher startup confirmation."); Commit(path,job,release); return 0;} if(child==null||child.HasExited) break; Thread.Sleep(100);} throw new IOException("New launcher did not confirm a rendered window; rolling back.");
    }catch(Exception ex){ if(child!=null && !child.HasExited) { child.Kill(); child.WaitForExit(10000); }
      // Rollback runs only after a completed swap, when the backup holds the old bytes and the
      // target the new ones. It restores from a copy so previous.exe survives, and the rejected
      // executable is kept as failed.exe.
      string backup=Path.Combine(folder,"previous.exe"); if(File.Exists(backup)&&UpdateIO.HashFile(backup)==job.OldHash&&UpdateIO.HashFile(job.Target)==release.Sha256){ string restore=Path.Combine(folder,"restore.exe"); UpdateIO.CopyDurable(backup,restore); File.Replace(restore,job.Target,Path.Combine(folder,"failed.exe")); job.Phase="rolled-back"; UpdateIO.Atomic(path,UpdateIO.Json(job)); }
      UpdateIO.Atomic(Path.Combine(folder,"error.json"),UpdateIO.Json(ex.Message));
      // The old launcher is relaunched only once the parent is gone and the target holds the old
      // bytes, so a failure before handoff never starts a second copy.
      if(parentExited&&UpdateIO.HashFile(job.Target)==job.OldHash)Process.Start(new ProcessStartInfo(job.Target,"--ky-self-rolled-back"){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(job.Target)});
      return 1;
    }
      finally { if(child!=null) child.Dispose(); mutex.ReleaseMutex(); }
   }
  }
 }
}
