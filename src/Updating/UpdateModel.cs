/*
 * Defines the JSON data contracts for a release manifest, its files, installed state and an update
 * journal, together with the helpers and feeds that read and fetch them. UpdateIO serializes these
 * types, hashes bytes and files as lowercase hex SHA-256, and writes files through a temporary
 * file or a copy that is flushed to disk. SafePath confines relative names to a root and rejects
 * reparse points along a path. LocalFeed and HttpFeed both return size-capped metadata and resume
 * object downloads into a partial file. Their long loops call WorkControl.Check, which is how
 * pause and cancel take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PriveDor.Updating {
    /// <summary>
    /// One manifest entry: a '/'-separated relative path, the byte size and a hex SHA-256. Seed is
    /// left out of the JSON when it is false.
    /// </summary>
    [DataContract]
    public sealed class ReleaseFile {
        [DataMember] public string Path;
        [DataMember] public long Size;
        [DataMember] public string Sha256;
        [DataMember(EmitDefaultValue=false)] public bool Seed;
    }

    [DataContract]
    public sealed class ReleaseManifest {
        [DataMember] public int Schema = 1;
        [DataMember] public string Channel = "launcher-lab";
        /// <summary>
        /// Build, GameHost and GamePort are left out of the JSON while they are null or zero.
        /// </summary>
        [DataMember(EmitDefaultValue=false)] public string Build;
        [DataMember(EmitDefaultValue=false)] public string GameHost;
        [DataMember(EmitDefaultValue=false)] public int GamePort;
        [DataMember] public int Sequence;
        [DataMember] public List<ReleaseFile> Files = new List<ReleaseFile>();
    }

    [DataContract]
    internal sealed class Installed {
        [DataMember] public int Sequence;
        [DataMember] public string Digest;
    }

    [DataContract]
    internal sealed class JournalEntry {
        [DataMember] public ReleaseFile File;
        [DataMember] public string OldHash;
    }

    [DataContract]
    internal sealed class Journal {
        [DataMember] public string Id;
        [DataMember] public byte[] Manifest;
        [DataMember] public byte[] Signature;
        [DataMember] public List<JournalEntry> Entries = new List<JournalEntry>();
        [DataMember] public bool Committed;
    }

    public sealed class UpdateProgress {
        /// <summary>
        /// Gives 0 while Total is zero and caps the result at 100. For example, Done 150 and Total
        /// 600 give 25.
        /// </summary>
        public int Percent { get { return Total == 0 ? 0 : (int)Math.Min(100, Done * 100.0 / Total); } }
        public string Stage, Detail;
        public long Done, Total;
    }

    /// <summary>
    /// The gate starts set, so work runs unpaused. Check throws if cancelled, blocks while paused,
    /// then checks the token again so a cancel during a pause still throws.
    /// </summary>
    public sealed class WorkControl : IDisposable {
        public bool Paused { get; private set; }
        public CancellationToken Token { get { return source.Token; } }
        public void Check() {
            source.Token.ThrowIfCancellationRequested();
            gate.Wait(source.Token);
            source.Token.ThrowIfCancellationRequested();
        }
        public void TogglePause() { Paused = !Paused; if(Paused) gate.Reset(); else gate.Set(); }
        /// <summary>
        /// Setting the gate after cancelling releases any thread waiting in Check, which then
        /// throws on the token.
        /// </summary>
        public void Cancel() { source.Cancel(); gate.Set(); }
        public void Dispose() { gate.Dispose(); source.Dispose(); }
        private readonly CancellationTokenSource source = new CancellationTokenSource();
        private readonly ManualResetEventSlim gate = new ManualResetEventSlim(true);
    }

    public static class UpdateIO {
        public static byte[] Json<T>(T value) {
            using(MemoryStream stream = new MemoryStream()) { Serializer<T>().WriteObject(stream, value); return stream.ToArray(); }
        }
        public static T ReadJson<T>(byte[] bytes) {
            using(MemoryStream stream = new MemoryStream(bytes)) return (T)Serializer<T>().ReadObject(stream);
        }
        private static DataContractJsonSerializer Serializer<T>() {
            // Builds a new serializer on each call. The item limit is raised to 2,000,000 so that
            // large manifests can be read.
            return new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 2000000, UseSimpleDictionaryFormat = true });
        }
        public static string Hash(byte[] bytes) {
            using(SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }
        public static string HashFile(string path) {
            using(FileStream stream = File.OpenRead(path)) using(SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream));
        }
        /// <summary>
        /// Hashes in 1 MiB chunks and calls Check between chunks, so a pause or cancel stops a long
        /// hash. TransformFinalBlock must run before sha.Hash can be read.
        /// </summary>
        public static string HashFile(string path, WorkControl control) {
            using(FileStream stream = File.OpenRead(path)) using(SHA256 sha = SHA256.Create()) {
                byte[] buffer = new byte[1048576]; int n;
                while((n = stream.Read(buffer, 0, buffer.Length)) > 0) { control.Check(); sha.TransformBlock(buffer, 0, n, null, 0); }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }
        /// <summary>
        /// BitConverter yields "AB-CD-..."; removing the dashes and lowercasing gives the
        /// 64-character form that IsHash accepts.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Accepts exactly 64 lowercase hex digits, so uppercase hashes are rejected.
        /// </summary>
        public static bool IsHash(string value) { return value != null && Regex.IsMatch(value, "^[0-9a-f]{64}$"); }
        /// <summary>
        /// Writes to a uniquely named temp file beside the target and flushes it to disk. Links are
        /// checked again just before the swap, which uses Replace when the target exists and Move
        /// otherwise. On any failure, the finally block removes the leftover temp file.
        /// </summary>
        public static void Atomic(string path, byte[] bytes) {
            SafePath.NoLinks(path);
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { using(FileStream f=new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes,0,bytes.Length); f.Flush(true); }
                SafePath.NoLinks(path);
                if(File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if(File.Exists(temporary)) File.Delete(temporary); }
        }
        public static void CopyDurable(string source, string destination) { CopyDurable(source, destination, null); }
        /// <summary>
        /// The destination is opened with CreateNew, so an existing file makes the copy throw
        /// instead of being overwritten. Check runs between 1 MiB chunks when a control is given.
        /// </summary>
        public static void CopyDurable(string source, string destination, WorkControl control) {
            SafePath.NoLinks(source); SafePath.NoLinks(destination);
            using(FileStream input=File.OpenRead(source)) using(FileStream output=new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] buffer = new byte[1048576]; int n;
                while((n = input.Read(buffer,0,buffer.Length)) > 0) { if(control != null) control.Check(); output.Write(buffer,0,n); }
                output.Flush(true);
            }
        }
        public static byte[] ReadLimited(string path, int limit) { SafePath.NoLinks(path); using(FileStream f=File.OpenRead(path)) return ReadLimited(f, limit); }
        /// <summary>
        /// Throws as soon as the total would pass the limit, and a total equal to the limit is
        /// allowed. With a limit of 10000, the second 8192-byte read would make 16384 and throws.
        /// </summary>
        public static byte[] ReadLimited(Stream stream, int limit) {
            using(MemoryStream memory=new MemoryStream()) { byte[] buffer=new byte[8192]; int n;
                while((n=stream.Read(buffer,0,buffer.Length))>0) { if(memory.Length+n>limit) throw new InvalidDataException("Metadata is too large."); memory.Write(buffer,0,n); }
                return memory.ToArray();
            }
        }
    }

    public static class SafePath {
        /// <summary>
        /// Each '/' segment must start with a letter, digit or underscore and must not end in '.'
        /// or a space. This also rejects "." and ".." and the empty segments produced by leading,
        /// trailing or doubled slashes.
        /// </summary>
        public static void Validate(string relative) {
            if(string.IsNullOrEmpty(relative) || relative.Length>180 || !relative.IsNormalized(NormalizationForm.FormC)) throw new InvalidDataException("Invalid path.");
            string[] parts = relative.Split('/');
            foreach(string part in parts) {
                if(!Regex.IsMatch(part, @"^[\p{L}\p{N}_][\p{L}\p{N}_. -]*$") || part.EndsWith(".") || part.EndsWith(" ")) throw new InvalidDataException("Unsafe path: "+relative);
                // The device check uses the text before the first dot, with trailing spaces
                // trimmed. For example, "con.txt" and "COM1 .log" both reduce to reserved names.
                string stem=part.Split('.')[0], clean=stem.TrimEnd(' ');
                if(Regex.IsMatch(clean, "^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.IgnoreCase)) throw new InvalidDataException("Device path rejected.");
                // These names are refused in any segment and in any letter case, so
                // "data/Logs/a.txt" also fails.
                if(string.Equals(part, "userdata", StringComparison.OrdinalIgnoreCase) || string.Equals(part, "screenshots", StringComparison.OrdinalIgnoreCase) || string.Equals(part, "logs", StringComparison.OrdinalIgnoreCase) || string.Equals(part, "user-settings.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("User-owned directory/file is protected: "+relative);
            }
        }
        public static string Under(string root, string relative) {
            Validate(relative);
            // The root gets exactly one trailing separator so the prefix test cannot match a
            // sibling. For example, "C:\game\" is not a prefix of "C:\gameX\a".
            string safeRoot=Path.GetFullPath(root).TrimEnd('\\','/')+Path.DirectorySeparatorChar;
            string full=Path.GetFullPath(Path.Combine(safeRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if(!full.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escaped root.");
            NoLinks(full);
            return full;
        }
        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null at
        /// the root. Components that do not exist yet are skipped, so a path that is about to be
        /// created still passes.
        /// </summary>
        public static void NoLinks(string path) {
            for(string cur=Path.GetFullPath(path); cur!=null; cur=Path.GetDirectoryName(cur))
                try { if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0) throw new IOException("Reparse point rejected: "+cur); }
                catch(FileNotFoundException) {} catch(DirectoryNotFoundException) {}
        }
    }

    public sealed class LocalFeed : IUpdateFeed {
        private readonly string root;
        public LocalFeed(string path) { root=Path.GetFullPath(path); SafePath.NoLinks(root); }
        /// <summary>
        /// Any name that passes SafePath.Validate can be read here.
        /// </summary>
        public byte[] Metadata(string name, int limit, WorkControl control) { control.Check(); return UpdateIO.ReadLimited(SafePath.Under(root,name), limit); }
        /// <summary>
        /// Resumes from the partial file's current length. The object must be exactly size bytes,
        /// and a partial longer than that is rejected. Both streams are positioned at the partial's
        /// length, and progress reports absolute byte counts starting from that length.
        /// </summary>
        public void Download(string hash, long size, string partial, WorkControl control, Action<long> progress) {
            if(!UpdateIO.IsHash(hash)) throw new InvalidDataException("Invalid hash.");
            SafePath.NoLinks(partial); string source=SafePath.Under(root,"objects/"+hash+".bin");
            using(FileStream input=File.OpenRead(source)) using(FileStream output=new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
                if(input.Length!=size || output.Length>size) throw new InvalidDataException("Object size mismatch.");
                input.Position=output.Position=output.Length; byte[] b=new byte[65536]; progress(output.Length); int n;
                while((n=input.Read(b,0,b.Length))>0) { control.Check(); output.Write(b,0,n); progress(output.Position); }
                output.Flush(true);
            }
        }
    }

    public sealed class HttpFeed : IUpdateFeed {
        private readonly Uri root;
        /// <summary>
        /// Requires an absolute URI with no user info, query or fragment. HTTP is only allowed on
        /// the literal loopback addresses.
        /// </summary>
        public HttpFeed(Uri uri) {
            if(!uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
               (uri.Scheme!="https" && !(uri.Scheme=="http" && (uri.Host=="127.0.0.1" || uri.Host=="[::1]"))))
                throw new InvalidDataException("HTTPS is required (HTTP only on literal loopback for tests).");
            root=new Uri(uri.AbsoluteUri.TrimEnd('/')+"/");
        }
        private HttpWebRequest Request(string name) {
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(root,name));
            // Redirects and decompression are off, and identity encoding is requested, so the
            // received bytes, Content-Length and Content-Range all refer to the stored object.
            request.AllowAutoRedirect=false; request.Timeout=15000; request.ReadWriteTimeout=15000; request.AutomaticDecompression=DecompressionMethods.None;
            request.Headers[HttpRequestHeader.AcceptEncoding]="identity"; request.UserAgent="PriveDor-Launcher/1.0";
            return request;
        }
        public byte[] Metadata(string name, int limit, WorkControl control) {
            if(name!="manifest.json" && name!="manifest.sig") throw new InvalidDataException("Invalid metadata name.");
            control.Check(); HttpWebRequest request=Request(name);
            using(control.Token.Register(request.Abort)) using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
                // An unknown length (-1) passes this test, and ReadLimited still enforces the
                // limit while the body streams in.
                if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>limit) throw new InvalidDataException("Invalid metadata response.");
                using(Stream stream=response.GetResponseStream()) return UpdateIO.ReadLimited(stream, limit);
            }
        }
        public void Download(string hash, long size, string partial, WorkControl control, Action<long> progress) {
            if(!UpdateIO.IsHash(hash)) throw new InvalidDataException("Invalid hash.");
            SafePath.NoLinks(partial); long existing = File.Exists(partial)?new FileInfo(partial).Length:0;
            if(existing > size) throw new InvalidDataException("Partial object too large.");
            // A partial already at full size needs no request. When size is 0 and no file exists,
            // an empty file is created so the partial path exists afterwards.
            if(existing == size) { if(!File.Exists(partial)) using(File.Create(partial)) {} progress(size); return; }
            control.Check(); HttpWebRequest request=Request("objects/"+hash+".bin");
            if(existing>0) request.AddRange(existing);
            using(control.Token.Register(request.Abort)) using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
                if(!string.IsNullOrEmpty(response.ContentEncoding) && response.ContentEncoding!="identity") throw new InvalidDataException("Unexpected content encoding.");
                if(response.StatusCode==HttpStatusCode.PartialContent) {
                    // With 400 bytes already held of 1000, the header must read exactly "bytes
                    // 400-999/1000".
                    string expected="bytes "+existing+"-"+(size-1)+"/"+size;
                    if(response.Headers["Content-Range"]!=expected) throw new InvalidDataException("Invalid Content-Range.");
                } else if(response.StatusCode==HttpStatusCode.OK) existing=0; else throw new InvalidDataException("Unexpected HTTP status.");
                // A known length must equal the bytes still missing, for example 600 in the case
                // above.
                if(response.ContentLength >= 0 && response.ContentLength!=size-existing) throw new InvalidDataException("Invalid Content-Length.");
                using(Stream source=response.GetResponseStream()) using(FileStream output=new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
                    // SetLength truncates the old partial data when a 200 response forced a
                    // restart from zero.
                    output.SetLength(existing); output.Position=existing; byte[] b=new byte[65536]; progress(existing); int n;
                    while((n=source.Read(b,0,b.Length))>0) { control.Check(); if(output.Position+n>size) throw new InvalidDataException("Object exceeds declared size."); output.Write(b,0,n); progress(output.Position); }
                    output.Flush(true);
                    // A short body leaves the flushed partial file in place, so the next call
                    // resumes from its length.
                    if(output.Length!=size) throw new EndOfStreamException("Interrupted download; partial retained for resume.");
                }
            }
        }
    }
}
