/*
 * Shared fixtures for the update tests. TempDir gives each test a unique folder that is removed on
 * dispose. Helpers turns path-to-content dictionaries into release manifests, signs them with one
 * process-wide RSA key, publishes them as feed folders, and writes the same files into client
 * folders. FeedServer serves such a feed folder over loopback HTTP and records every Range header
 * it sees. Object hashes come from the UTF-8 bytes of each string, so a manifest and its objects
 * agree only when the same dictionary is passed to both Release and PublishRelease.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PriveDor.Updating;

namespace PriveDor.Tests
{
    sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Ten hex characters of a new Guid give each instance its own folder under the temp path.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pd" + Guid.NewGuid().ToString("N").Substring(0, 10));
        public TempDir() { Directory.CreateDirectory(Path); }
        public string this[string relative] { get { return System.IO.Path.Combine(Path, relative); } }
        /// <summary>
        /// An IOException during delete is swallowed so that a locked file cannot fail a test at
        /// dispose, and in that case the folder stays behind.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }

    static class Helpers
    {
        /// <summary>
        /// One 2048-bit key per test run: Publish signs with its private half, and tests pass
        /// PublicKey, the XML form without private parameters, to the code under test.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static readonly string PublicKey = Key.ToXmlString(false);

        public static void CopyTree(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Cutting from.Length + 1 characters removes the source folder and its separator,
                // for example "C:\t\lab\feed\m.json" under "C:\t\lab" becomes "feed\m.json", so
                // from must have no trailing separator.
                string target = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(f, target);
            }
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text);
        }

        /// <summary>Signs the metadata with the test key and writes a feed folder as LocalFeed and HttpFeed read it.</summary>
        public static void Publish<T>(string feed, T metadata, params byte[][] objects)
        {
            // The manifest is serialized once, and those exact bytes are both written and signed,
            // so the signature matches the file on disk. The signature is SHA-256 with PKCS#1 v1.5
            // through RSACryptoServiceProvider.
            byte[] raw = UpdateIO.Json(metadata);
            Directory.CreateDirectory(Path.Combine(feed, "objects"));
            File.WriteAllBytes(Path.Combine(feed, "manifest.json"), raw);
            File.WriteAllBytes(Path.Combine(feed, "manifest.sig"), Key.SignData(raw, CryptoConfig.MapNameToOID("SHA256")));
            // Objects are stored as objects/<hash>.bin, so two identical contents land in the same
            // file.
            foreach (byte[] o in objects) File.WriteAllBytes(Path.Combine(feed, "objects", UpdateIO.Hash(o) + ".bin"), o);
        }

        public static ReleaseManifest Release(int schema, string channel, int sequence, Dictionary<string, string> files)
        {
            var m = new ReleaseManifest { Schema = schema, Channel = channel, Sequence = sequence };
            foreach (var f in files)
            {
                byte[] b = Encoding.UTF8.GetBytes(f.Value);
                // Seed is set only for schema 2 and only on paths that PlayerInstallPolicy.IsSeed
                // accepts, so schema 1 lab releases carry no seed flags.
                m.Files.Add(new ReleaseFile { Path = f.Key, Size = b.Length, Sha256 = UpdateIO.Hash(b), Seed = schema == 2 && PlayerInstallPolicy.IsSeed(f.Key) });
            }
            return m;
        }

        public static void PublishRelease(string feed, ReleaseManifest m, Dictionary<string, string> files)
        {
            // The objects are built from the same dictionary values in the same UTF-8 encoding as
            // Release used, so every manifest hash has a matching object.
            Publish(feed, m, files.Values.Select(v => Encoding.UTF8.GetBytes(v)).ToArray());
        }

        public static void Materialize(string root, Dictionary<string, string> files)
        {
            foreach (var f in files) Write(Path.Combine(root, f.Key), f.Value);
        }

        public static Dictionary<string, string> LabFiles(string revision)
        {
            // The revision is part of both contents, so each published sequence has different
            // hashes from the one before it.
            return new Dictionary<string, string> { { "a.txt", "alpha " + revision }, { "sub/b.txt", "beta " + revision } };
        }

        public static Dictionary<string, string> PlayerFiles()
        {
            // Nine entries, which matches the 9 that the player tests expect from Install and
            // Attach.
            return new Dictionary<string, string> {
                { "element/elementclient.exe", "client exe" }, { "element/elementskill.dll", "skill" }, { "element/ftdriver.dll", "ft" },
                { "element/immwrapper.dll", "imm" }, { "element/data/elements.data", "elements" }, { "element/data/tasks.data", "tasks" },
                { "element/data/extra.pck", "extra package" }, { "element/userdata/systemsettings.ini", "[defaults]" },
                { "package-manifest.json", "{}" } };
        }

        public static ReleaseManifest PlayerRelease(Dictionary<string, string> files)
        {
            // Schema 2 turns on seed flags. Build, GameHost and GamePort are the identity fields
            // that RulesTests shows ValidateRelease checking.
            var m = Release(2, PlayerInstallPolicy.Channel, 1, files);
            m.Build = "20261201.1"; m.GameHost = "game.example.org"; m.GamePort = 29000;
            return m;
        }
    }

    /// <summary>A feed served over plain http on 127.0.0.1 that honours open-ended Range requests.</summary>
    sealed class FeedServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        public readonly string Url;
        public readonly List<string> Ranges = new List<string>();

        public FeedServer(string folder)
        {
            root = folder;
            // Listening on port 0 makes the OS pick a free port, and the probe is stopped right
            // away so HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/feed/";
            listener.Prefixes.Add(Url); listener.Start();
            // The thread is a background thread so it cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, and the serving loop then
                // ends.
                try { c = listener.GetContext(); } catch (Exception) { return; }
                // The part after /feed/ is taken relative to the folder, for example
                // /feed/objects/x.bin maps to root/objects/x.bin.
                string path = Path.Combine(root, c.Request.Url.AbsolutePath.Substring("/feed/".Length));
                using (var response = c.Response)
                {
                    // The continue still leaves the using block, so the response is disposed and
                    // the 404 is sent.
                    if (!File.Exists(path)) { response.StatusCode = 404; continue; }
                    byte[] all = File.ReadAllBytes(path); long from = 0;
                    string range = c.Request.Headers["Range"];
                    if (range != null)
                    {
                        lock (Ranges) Ranges.Add(range);
                        // Only the open-ended form is parsed: "bytes=5-" trims to "5", so from is
                        // 5.
                        from = long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                        response.StatusCode = 206;
                        // For a 13-byte file with from = 5, the header is "bytes 5-12/13".
                        response.AddHeader("Content-Range", "bytes " + from + "-" + (all.Length - 1) + "/" + all.Length);
                    }
                    response.ContentLength64 = all.Length - from;
                    // Write failures, such as a client that has disconnected, are ignored so the
                    // loop keeps serving.
                    try { response.OutputStream.Write(all, (int)from, (int)(all.Length - from)); } catch (Exception) { }
                }
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
