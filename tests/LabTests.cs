/*
 * Exercises UpdateEngine over LocalFeed folders. The first test uses the shipped lab feed, which
 * is checked with a PEM key embedded in the assembly. The other engine tests use releases
 * published by Helpers with the test key. The tests cover the commit point of Apply through the
 * AfterReplace and AfterCommit hooks, refusal of altered metadata, older sequences and wrong
 * objects, cancellation raised from the progress callback, and how WorkControl.Check blocks while
 * paused. Each engine built by Lab works on a client folder that has first been marked with
 * UpdateEngine.Marker.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PriveDor.Updating;
using Xunit;

namespace PriveDor.Tests
{
    public class LabTests
    {
        [Fact]
        public void ShippedLabVerifiesUpdatesAndVerifiesClean()
        {
            using (var dir = new TempDir())
            {
                // The lab folder beside the test binary is copied, so the engine only changes a
                // throwaway copy.
                Helpers.CopyTree(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lab"), dir.Path);
                string pem;
                // The lab key is read as text from the embedded resource PriveDor.LabKey and
                // passed in the same parameter that the other tests fill with Helpers.PublicKey.
                using (var s = typeof(UpdateEngine).Assembly.GetManifestResourceStream("PriveDor.LabKey")) using (var r = new StreamReader(s)) pem = r.ReadToEnd();
                var feed = new LocalFeed(Path.Combine(dir.Path, "feed"));
                using (var control = new WorkControl())
                using (var engine = new UpdateEngine(Path.Combine(dir.Path, "client"), pem, null))
                {
                    // Three files differ before Apply, Apply reports three, and a second Verify
                    // finds none.
                    Assert.Equal(3, engine.Verify(feed, control));
                    Assert.Equal(3, engine.Apply(feed, control));
                    Assert.Equal(0, engine.Verify(feed, control));
                }
            }
        }

        static void Publish(TempDir d, int sequence, string revision)
        {
            // The same LabFiles dictionary feeds both the manifest and its objects, so their
            // hashes match.
            Helpers.PublishRelease(d["feed"], Helpers.Release(1, "launcher-lab", sequence, Helpers.LabFiles(revision)), Helpers.LabFiles(revision));
        }

        static UpdateEngine Lab(TempDir d, Action<UpdateProgress> progress = null)
        {
            // The marker is written into the client folder before the engine is constructed.
            Helpers.Write(d["client/.launcher-lab"], UpdateEngine.Marker);
            return new UpdateEngine(d["client"], Helpers.PublicKey, progress);
        }

        [Fact]
        public void InterruptionBeforeTheCommitPointRollsBackAndAfterItKeepsTheNewFiles()
        {
            using (var d = new TempDir()) using (var control = new WorkControl()) using (var engine = Lab(d))
            {
                var feed = new LocalFeed(d["feed"]);
                Publish(d, 1, "1"); engine.Apply(feed, control);
                Publish(d, 2, "2");
                // The hook throws after files have been replaced but before the commit point, and
                // the assertions show both files rolled back to revision 1.
                engine.AfterReplace = i => { throw new IOException("crash"); };
                Assert.Throws<IOException>(() => engine.Apply(feed, control));
                Assert.Equal("alpha 1", File.ReadAllText(d["client/a.txt"]));
                Assert.Equal("beta 1", File.ReadAllText(d["client/sub/b.txt"]));
                // This time the hook throws after the commit point, and the revision 2 files stay
                // in place, which a clean Verify then confirms.
                engine.AfterReplace = null; engine.AfterCommit = () => { throw new IOException("crash"); };
                Assert.Throws<IOException>(() => engine.Apply(feed, control));
                Assert.Equal("alpha 2", File.ReadAllText(d["client/a.txt"]));
                engine.AfterCommit = null;
                Assert.Equal(0, engine.Verify(feed, control));
            }
        }

        [Fact]
        public void RefusesChangedMetadataOlderReleasesAndBadObjects()
        {
            using (var d = new TempDir()) using (var control = new WorkControl()) using (var engine = Lab(d))
            {
                var feed = new LocalFeed(d["feed"]);
                Publish(d, 1, "1");
                // One trailing space changes the signed bytes while the JSON still parses, so the
                // refusal comes from the signature check.
                File.AppendAllText(d["feed/manifest.json"], " ");
                Assert.Throws<CryptographicException>(() => engine.Verify(feed, control));
                Publish(d, 1, "1");
                // Flipping one bit of the signature is also enough for a CryptographicException.
                byte[] sig = File.ReadAllBytes(d["feed/manifest.sig"]); sig[10] ^= 1; File.WriteAllBytes(d["feed/manifest.sig"], sig);
                Assert.Throws<CryptographicException>(() => engine.Verify(feed, control));

                Publish(d, 2, "2"); engine.Apply(feed, control);
                // Republishing sequence 1 after sequence 2 was applied is refused as an older
                // release.
                Publish(d, 1, "1");
                Assert.Throws<InvalidDataException>(() => engine.Apply(feed, control));

                Publish(d, 3, "3");
                // The object file keeps the hash name of "beta 3" but now holds other content.
                // Apply refuses it, and a.txt stays at revision 2, so nothing from release 3 was
                // installed.
                string obj = d["feed/objects/" + UpdateIO.Hash(System.Text.Encoding.UTF8.GetBytes("beta 3")) + ".bin"];
                File.WriteAllText(obj, "BETA 3");
                Assert.Throws<InvalidDataException>(() => engine.Apply(feed, control));
                Assert.Equal("alpha 2", File.ReadAllText(d["client/a.txt"]));
            }
        }

        [Fact]
        public void CancelDuringApplyLeavesTheClientAsItWas()
        {
            using (var d = new TempDir()) using (var control = new WorkControl())
            using (var engine = Lab(d, p => { if (p.Stage == "install") control.Cancel(); }))
            {
                Publish(d, 1, "1");
                Assert.ThrowsAny<OperationCanceledException>(() => engine.Apply(new LocalFeed(d["feed"]), control));
                Assert.False(File.Exists(d["client/a.txt"]));
                Assert.False(File.Exists(d["client/.ky-update/installed.json"]));
            }
        }

        [Fact]
        public async Task PauseHoldsCheckUntilResumedOrCancelled()
        {
            using (var control = new WorkControl())
            {
                // Pausing before Check runs makes Check block, and the 200 ms wait is only a
                // timing check that it has not returned.
                control.TogglePause();
                var held = Task.Run(() => control.Check());
                await Task.Delay(200); Assert.False(held.IsCompleted);
                control.TogglePause(); await held;
                control.TogglePause();
                var cancelled = Task.Run(() => control.Check());
                await Task.Delay(200); Assert.False(cancelled.IsCompleted);
                control.Cancel();
                // Cancel releases a Check that is held by a pause by throwing
                // OperationCanceledException or a subclass of it.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            }
        }
    }
}
