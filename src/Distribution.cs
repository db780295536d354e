/*
 * Loads the launcher's distribution channel and wraps the player update engine for the launcher
 * window. DistributionChannel.Load reads JSON from an override file beside the executable or from
 * an embedded resource, and ResolveClientFeed redirects stored feed addresses to ClientFeedUrl.
 * DistributionClient validates its root once in the constructor and opens a fresh UpdateEngine
 * under PlayerInstallPolicy for each operation. Launch verifies the install, starts the game
 * through PlayerInstallPolicy.StartInfo and polls until its main window is ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Text;
using PriveDor.Updating;

namespace PriveDor
{
    [DataContract]
    public sealed class DistributionChannel
    {
        [DataMember]
        public int Schema = 1;

        [DataMember]
        public string FeedUrl = "";

        [DataMember(EmitDefaultValue = false)]
        public string ClientFeedUrl;

        [DataMember(EmitDefaultValue = false)]
        public string LauncherFeedUrl;

        [DataMember(EmitDefaultValue = false)]
        public string[] LegacyClientFeedUrls;

        /// <summary>Maps a stored feed to a newly published endpoint.</summary>
        public string ResolveClientFeed(string current)
        {
            // An empty stored feed, or one equal to FeedUrl or a legacy feed ignoring case and
            // trailing slashes, is replaced by ClientFeedUrl; a stored feed that differs from
            // FeedUrl only by a trailing slash maps to ClientFeedUrl, while an unrelated feed is
            // returned exactly as given.
            if (string.IsNullOrWhiteSpace(current)) return ClientFeedUrl;
            string old = current.TrimEnd('/');
            string primary = (FeedUrl ?? "").TrimEnd('/');
            if (string.Equals(old, primary, StringComparison.OrdinalIgnoreCase))
                return ClientFeedUrl;
            // Null legacy entries are skipped and a null array counts as empty.
            foreach (string legacy in LegacyClientFeedUrls ?? new string[0])
                if (legacy != null && string.Equals(old, legacy.TrimEnd('/'),
                    StringComparison.OrdinalIgnoreCase))
                    return ClientFeedUrl;
            return current;
        }

        /// <summary>Reads the embedded channel, or an external override file when present.</summary>
        public static DistributionChannel Load()
        {
            string external = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "launcher-channel.json");
            byte[] bytes;
            // An override file beside the executable wins over the embedded resource; either
            // source is read through UpdateIO.ReadLimited with a 16384 limit.
            if (File.Exists(external)) bytes = UpdateIO.ReadLimited(external, 16384);
            else using (Stream s = typeof(DistributionClient).Assembly.GetManifestResourceStream(
                     "PriveDor.Channel"))
                {
                    // Without a resource the default channel comes back unvalidated, with an empty
                    // FeedUrl and a null ClientFeedUrl, because this return skips the fallback
                    // below.
                    if (s == null) return new DistributionChannel();
                    bytes = UpdateIO.ReadLimited(s, 16384);
                }
            DistributionChannel channel = UpdateIO.ReadJson<DistributionChannel>(bytes);
            // Schemas 1 and 2 are both accepted; anything else, or JSON that reads as null,
            // throws.
            if (channel == null || (channel.Schema != 1 && channel.Schema != 2))
                throw new InvalidDataException("Invalid launcher-channel.json.");
            if (string.IsNullOrWhiteSpace(channel.ClientFeedUrl))
                channel.ClientFeedUrl = channel.FeedUrl;
            return channel;
        }
    }

    /// <summary>GUI-independent operations used by the launcher window.</summary>
    public sealed class DistributionClient
    {
        public readonly string Root, Key;
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int count);
        private readonly Action<UpdateProgress> progress;
        public DistributionClient(string root, string publicKey, Action<UpdateProgress> report)
        {
            // ValidateRoot throws on an unusable folder, so every constructed client holds a
            // normalized full root path.
            Root = PlayerInstallPolicy.ValidateRoot(root);
            Key = publicKey;
            progress = report;
        }
        public static string PublicKey()
        {
            using (Stream s = typeof(DistributionClient).Assembly.GetManifestResourceStream(
                "PriveDor.PlayerKey"))
            {
                if (s == null) throw new InvalidDataException("Player release public key is missing.");
                using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            }
        }
        public bool HasInstall
        {
            get { return File.Exists(Path.Combine(Root, PlayerInstallPolicy.MarkerName)); }
        }
        private UpdateEngine Open()
        {
            return new UpdateEngine(Root, Key, progress, new PlayerInstallPolicy());
        }
        public ReleaseManifest Installed()
        {
            if (!HasInstall) return null;
            using (UpdateEngine e = Open()) return e.InstalledManifest();
        }
        public int Verify(WorkControl control, bool quick)
        {
            if (!HasInstall) return -1;
            using (UpdateEngine e = Open()) return e.VerifyInstalled(control, quick);
        }
        public int Install(string address, WorkControl control)
        {
            // The feed URI is parsed before Initialize, so a relative or malformed address throws
            // before the install folder is created or marked.
            HttpFeed feed = new HttpFeed(new Uri(address, UriKind.Absolute));
            PlayerInstallPolicy.Initialize(Root);
            using (UpdateEngine e = Open()) return e.Apply(feed, control);
        }
        public int Attach(string address, WorkControl control)
        {
            // Unlike Install, PlayerInstallPolicy.Initialize is not called here; the root goes
            // straight to UpdateEngine.AdoptStandalone.
            return UpdateEngine.AdoptStandalone(Root, Key, new HttpFeed(
                new Uri(address, UriKind.Absolute)), control, progress);
        }
        internal static bool IsReadyWindow(bool visible, string className)
        {
            // Kept free of Win32 calls so readiness can be decided from plain values; the class
            // name must match exactly, including case.
            return visible && className == "ElementClient Window";
        }
        public int Launch(WorkControl control)
        {
            using (UpdateEngine engine = Open())
            {
                // Passing true requests the quick verification; any nonzero result blocks the
                // launch.
                if (engine.VerifyInstalled(control, true) != 0)
                    throw new InvalidDataException("Client needs installation or repair.");
                ReleaseManifest manifest = engine.InstalledManifest();
                ProcessStartInfo start = PlayerInstallPolicy.StartInfo(Root, manifest);
                using (Process process = Process.Start(start))
                {
                    if (process == null) throw new IOException("Could not start the game.");
                    Stopwatch wait = Stopwatch.StartNew();
                    while (wait.ElapsedMilliseconds < 40000)
                    {
                        // Refresh discards cached process data so HasExited and MainWindowHandle
                        // reflect the current state on each pass.
                        control.Check(); process.Refresh();
                        if (process.HasExited)
                            throw new IOException("Game exited during startup: " + process.ExitCode);
                        IntPtr window = process.MainWindowHandle;
                        if (window != IntPtr.Zero)
                        {
                            StringBuilder name = new StringBuilder(256);
                            // The return value is ignored; if the call fails the name stays empty
                            // and the window is not treated as ready.
                            GetClassName(window, name, name.Capacity);
                            if (IsReadyWindow(IsWindowVisible(window), name.ToString()))
                                return process.Id;
                        }
                        // Waits up to 100 ms between polls, about 400 passes in the 40 second
                        // budget; a signaled token ends the wait early and control.Check runs
                        // immediately.
                        if (control.Token.WaitHandle.WaitOne(100)) control.Check();
                    }
                    // Disposing the Process object at the end of the using block does not stop the
                    // game, so on timeout the process keeps running.
                    throw new IOException("Game process started but no window appeared. "
                        + "It was left running; check element/logs.");
                }
            }
        }
    }
}
