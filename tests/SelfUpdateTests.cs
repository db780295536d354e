/*
 * Exercises LauncherSelfUpdate against a LocalFeed signed with the test key. Check compares a
 * signed LauncherRelease with the running build, which is sequence 5 and version 1.0.0. Prepare
 * stages a job folder and writes active.json. MarkHealthy and RecoverRendered confirm a replaced
 * exe, and RunHelper rolls back an exe that never confirms. Job state is kept in job.json, which
 * the tests read and rewrite with UpdateIO.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using PriveDor.Updating;
using Xunit;

namespace PriveDor.Tests
{
    public class SelfUpdateTests
    {
        static byte[] Exe(byte fill)
        {
            // Each image is 2048 bytes starting with "MZ" and filled with one byte value, so
            // different fills give different hashes.
            var b = new byte[2048]; for (int i = 2; i < b.Length; i++) b[i] = fill; b[0] = (byte)'M'; b[1] = (byte)'Z'; return b;
        }

        static void Publish(TempDir d, int sequence, string version, byte[] exe, int expiresInDays = 30)
        {
            // Every release is published two days ago, and a negative expiresInDays puts its
            // expiry in the past.
            Helpers.Publish(d["feed"], new LauncherRelease { Sequence = sequence, Version = version, Size = exe.Length, Sha256 = UpdateIO.Hash(exe),
                PublishedUtc = DateTime.UtcNow.AddDays(-2).ToString("o"), ExpiresUtc = DateTime.UtcNow.AddDays(expiresInDays).ToString("o") }, exe);
        }

        static LauncherSelfUpdate Current(TempDir d, byte[] running)
        {
            Directory.CreateDirectory(d["app"]); File.WriteAllBytes(d["app/PriveDor.exe"], running);
            return new LauncherSelfUpdate(d["app/PriveDor.exe"], Helpers.PublicKey, 5, "1.0.0", null);
        }

        [Fact]
        public void CheckFindsNewerReleasesAndRefusesOlderOrExpiredOnes()
        {
            using (var d = new TempDir()) using (var control = new WorkControl())
            {
                byte[] running = Exe(1); var updater = Current(d, running); var feed = new LocalFeed(d["feed"]);
                // Sequence 6 is newer and is returned. The same sequence with the running bytes
                // gives null, the same sequence with other bytes is refused, an older sequence is
                // refused, and an expired newer release is refused.
                Publish(d, 6, "1.1.0", Exe(2));
                Assert.Equal("1.1.0", updater.Check(feed, control).Version);
                Publish(d, 5, "1.0.0", running);
                Assert.Null(updater.Check(feed, control));
                Publish(d, 5, "1.0.0", Exe(3));
                Assert.Throws<InvalidDataException>(() => updater.Check(feed, control));
                Publish(d, 4, "0.9.0", Exe(3));
                Assert.Throws<InvalidDataException>(() => updater.Check(feed, control));
                Publish(d, 7, "1.2.0", Exe(3), -1);
                Assert.Throws<InvalidDataException>(() => updater.Check(feed, control));
            }
        }

        [Fact]
        public void PreparedJobIsConfirmedOnlyByItsTokenAndRecoveredWhenTheExeIsNew()
        {
            using (var d = new TempDir()) using (var control = new WorkControl())
            {
                byte[] next = Exe(2); var updater = Current(d, Exe(1));
                Publish(d, 6, "1.1.0", next);
                string job = updater.Prepare(new LocalFeed(d["feed"]), control);
                string folder = Path.GetDirectoryName(job);
                // Prepare stages the candidate, the helper and job.json together in the folder
                // holding the job, and records active.json in State.
                foreach (string staged in new[] { "candidate.exe", "helper.exe", "job.json" }) Assert.True(File.Exists(Path.Combine(folder, staged)));
                Assert.True(File.Exists(Path.Combine(updater.State, "active.json")));
                string token = UpdateIO.ReadJson<LauncherUpdateJob>(File.ReadAllBytes(job)).Token;

                // MarkHealthy fails while Target still holds the old bytes, even with the correct
                // token.
                Assert.Throws<CryptographicException>(() => LauncherSelfUpdate.MarkHealthy(updater.Target, job, token, Helpers.PublicKey));
                File.WriteAllBytes(updater.Target, next);
                // With the new bytes in place, a wrong token still fails and no healthy.json
                // appears.
                Assert.Throws<CryptographicException>(() => LauncherSelfUpdate.MarkHealthy(updater.Target, job, new string('0', 64), Helpers.PublicKey));
                Assert.False(File.Exists(Path.Combine(folder, "healthy.json")));

                // Given only the target and the key, RecoverRendered confirms the job because the
                // exe now matches. It writes healthy.json and accepted.json and sets Phase to
                // "committed".
                LauncherSelfUpdate.RecoverRendered(updater.Target, Helpers.PublicKey);
                Assert.True(File.Exists(Path.Combine(folder, "healthy.json")));
                Assert.True(File.Exists(Path.Combine(updater.State, "accepted.json")));
                Assert.Equal("committed", UpdateIO.ReadJson<LauncherUpdateJob>(File.ReadAllBytes(job)).Phase);
            }
        }

        [Fact]
        public void HelperRollsBackANewBuildThatDoesNotConfirm()
        {
            using (var d = new TempDir()) using (var control = new WorkControl())
            {
                // The running exe is a copy of the assembly that contains UpdateEngine, and
                // rollback has to restore exactly these bytes.
                byte[] running = File.ReadAllBytes(typeof(UpdateEngine).Assembly.Location);
                var updater = Current(d, running);
                Publish(d, 6, "1.1.0", Exe(2));
                string path = updater.Prepare(new LocalFeed(d["feed"]), control);
                var job = UpdateIO.ReadJson<LauncherUpdateJob>(File.ReadAllBytes(path));
                job.ParentStartTicks = 0; File.WriteAllBytes(path, UpdateIO.Json(job)); // the test process stands in for an exited parent
                // With 3000 passed and no confirmation, RunHelper returns 1, restores the old
                // bytes, marks the job "rolled-back", and keeps the candidate as failed.exe.
                Assert.Equal(1, LauncherSelfUpdate.RunHelper(path, Helpers.PublicKey, 3000));
                Assert.Equal(UpdateIO.Hash(running), UpdateIO.HashFile(updater.Target));
                Assert.Equal("rolled-back", UpdateIO.ReadJson<LauncherUpdateJob>(File.ReadAllBytes(path)).Phase);
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(path), "failed.exe")));
            }
        }
    }
}
