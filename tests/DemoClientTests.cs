/*
 * Drives DemoController through start, tick, pause, cancel and restart, then checks that
 * PlayerClient reads a binding config and a baseline written by UpdateIO.Json. Demo progress moves
 * only on Tick, so each progress assertion is a count of the ticks that were not paused or
 * cancelled.
 */
using System.Collections.Generic;
using PriveDor.Clients;
using PriveDor.Updating;
using Xunit;

namespace PriveDor.Tests
{
    public class DemoClientTests
    {
        [Fact]
        public void DemoRunsToCompletion()
        {
            var demo = new DemoController();
            Assert.True(demo.Start(DemoOperation.Update));
            // The second test shows one tick adds one step, so 100 ticks reach 100, and the
            // remaining 50 show that progress stays at 100 once the state is Completed.
            for (int i = 0; i < 150; i++) demo.Tick();
            Assert.Equal(100, demo.Progress);
            Assert.Equal(DemoState.Completed, demo.State);
        }

        [Fact]
        public void DemoPausesCancelsAndRefusesStarts()
        {
            var demo = new DemoController();
            // Starting with DemoOperation.None is refused.
            Assert.False(demo.Start(DemoOperation.None));
            demo.Start(DemoOperation.Verify); demo.Tick();
            // A tick while paused leaves progress at 1.
            demo.TogglePause(); demo.Tick();
            Assert.Equal(1, demo.Progress);
            // A start while an operation is paused is refused and leaves the paused run in place.
            Assert.False(demo.Start(DemoOperation.Update));
            demo.TogglePause(); demo.Tick();
            Assert.Equal(2, demo.Progress);
            demo.Cancel();
            Assert.Equal(DemoState.Cancelled, demo.State);
            // After Cancel, a tick no longer moves progress.
            demo.Tick();
            Assert.Equal(2, demo.Progress);
            // A start after a cancel is accepted and resets progress to 0.
            Assert.True(demo.Start(DemoOperation.Update));
            Assert.Equal(0, demo.Progress);
        }

        [Fact]
        public void PlayerClientReadsItsConfigAndBaseline()
        {
            using (var d = new TempDir())
            {
                // Each backslash is doubled twice, once for the C# literal and once for JSON, so
                // ClientRoot reads back as C:\PW\Player.
                Helpers.Write(d["binding.json"], "{\"ClientRoot\":\"C:\\\\PW\\\\Player\",\"AdminRoot\":\"C:\\\\PW\\\\Admin\",\"BuildReceipt\":\"C:\\\\PW\\\\receipt.json\"}");
                var config = PlayerClient.LoadConfig(d["binding.json"]);
                Assert.Equal("C:\\PW\\Player", config.ClientRoot);
                // The baseline is written with UpdateIO.Json, the same serializer the update code
                // uses, so LoadBaseline reads the same shape it would find on disk.
                System.IO.File.WriteAllBytes(d["baseline.json"], UpdateIO.Json(new ClientBaseline { ClientRoot = "C:\\PW\\Player", Fingerprint = "f",
                    Files = new List<ClientFile> { new ClientFile { Path = "element/elementclient.exe", Size = 3, Sha256 = new string('a', 64) } } }));
                var baseline = PlayerClient.LoadBaseline(d["baseline.json"]);
                Assert.Equal("element/elementclient.exe", baseline.Files[0].Path);
                Assert.Equal(3, baseline.Files[0].Size);
            }
        }
    }
}
