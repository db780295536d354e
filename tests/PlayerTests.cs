/*
 * Runs DistributionClient against a FeedServer that serves the signed nine-file player release
 * over loopback HTTP. The tests cover install into an empty folder, resuming a partial download
 * through a Range request, refusal of a folder that already holds other files, adoption of a
 * matching package with Attach, and how Verify, StartInfo and Launch treat changed files. Each
 * test builds its own folder, feed and server.
 */
using System;
using System.IO;
using PriveDor.Updating;
using Xunit;

namespace PriveDor.Tests
{
    public class PlayerTests
    {
        static FeedServer Serve(TempDir d)
        {
            var files = Helpers.PlayerFiles();
            // The release is published before the server starts, so the first request already
            // finds the manifest, signature and objects.
            Helpers.PublishRelease(d["feed"], Helpers.PlayerRelease(files), files);
            return new FeedServer(d["feed"]);
        }

        [Fact]
        public void InstallsIntoAnEmptyFolder()
        {
            using (var d = new TempDir()) using (var server = Serve(d)) using (var control = new WorkControl())
            {
                var client = new DistributionClient(d["game"], Helpers.PublicKey, null);
                // Install returns 9, the size of the release file set, and a following Verify
                // finds no differences.
                Assert.Equal(9, client.Install(server.Url, control));
                Assert.Equal(0, client.Verify(control, false));
                // Installed() reports the Build from the signed manifest.
                Assert.Equal("20261201.1", client.Installed().Build);
            }
        }

        [Fact]
        public void InstallResumesAPartialDownloadAndRefusesForeignFolders()
        {
            using (var d = new TempDir()) using (var server = Serve(d)) using (var control = new WorkControl())
            {
                // The game folder is initialized before a partial download is placed in its cache.
                PlayerInstallPolicy.Initialize(d["game"]);
                string hash = UpdateIO.Hash(System.Text.Encoding.UTF8.GetBytes("extra package"));
                // The .part file holds the first 5 bytes of "extra package", so resuming asks for
                // "bytes=5-", which the server records.
                Helpers.Write(d["game/.ky-update/cache/" + hash + ".part"], "extra");
                var client = new DistributionClient(d["game"], Helpers.PublicKey, null);
                Assert.Equal(9, client.Install(server.Url, control));
                Assert.Contains("bytes=5-", server.Ranges);
                Assert.Equal(0, client.Verify(control, false));

                Helpers.Write(d["other/foreign.txt"], "mine");
                // A folder holding an unrelated file is refused, and no marker is written into it.
                Assert.Throws<InvalidDataException>(() => new DistributionClient(d["other"], Helpers.PublicKey, null).Install(server.Url, control));
                Assert.False(File.Exists(d["other/" + PlayerInstallPolicy.MarkerName]));
            }
        }

        [Fact]
        public void AdoptsAReadyPackageWithoutReplacingFiles()
        {
            using (var d = new TempDir()) using (var server = Serve(d)) using (var control = new WorkControl())
            {
                Helpers.Materialize(d["game"], Helpers.PlayerFiles());
                // An old timestamp is set first, and it is unchanged after Attach, which shows the
                // file was adopted and not rewritten.
                File.SetLastWriteTimeUtc(d["game/element/elementclient.exe"], new DateTime(2020, 1, 1));
                var client = new DistributionClient(d["game"], Helpers.PublicKey, null);
                Assert.Equal(9, client.Attach(server.Url, control));
                Assert.True(File.Exists(d["game/" + PlayerInstallPolicy.MarkerName]));
                Assert.True(File.Exists(d["game/.ky-update/installed.json"]));
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(d["game/element/elementclient.exe"]));
                Assert.Equal(0, client.Verify(control, false));
            }
        }

        [Fact]
        public void AdoptRefusesAPackageThatDiffersFromTheRelease()
        {
            using (var d = new TempDir()) using (var server = Serve(d)) using (var control = new WorkControl())
            {
                Helpers.Materialize(d["game"], Helpers.PlayerFiles());
                // With a single file changed, Attach throws IOException and records no
                // installation.
                File.WriteAllText(d["game/element/data/tasks.data"], "TASKS");
                Assert.Throws<IOException>(() => new DistributionClient(d["game"], Helpers.PublicKey, null).Attach(server.Url, control));
                Assert.False(File.Exists(d["game/.ky-update/installed.json"]));
            }
        }

        [Fact]
        public void VerifyFindsDamageLaunchRefusesItAndStartInfoWritesTheSignedEndpoint()
        {
            using (var d = new TempDir()) using (var server = Serve(d)) using (var control = new WorkControl())
            {
                var client = new DistributionClient(d["game"], Helpers.PublicKey, null);
                client.Install(server.Url, control);
                // A server file with a different endpoint is written first, and StartInfo
                // overwrites it with the signed port and host as "29000:game.example.org".
                Helpers.Write(d["game/element/userdata/currentserver.ini"], "CurrentServerAddress=1:evil.example");
                var start = PlayerInstallPolicy.StartInfo(client.Root, client.Installed());
                Assert.Contains("CurrentServerAddress=29000:game.example.org", File.ReadAllText(d["game/element/userdata/currentserver.ini"]));
                Assert.Equal(Path.GetFullPath(d["game/element/elementclient.exe"]), start.FileName);
                Assert.Equal(Path.GetFullPath(d["game/element"]), start.WorkingDirectory);

                // With the seed systemsettings.ini and extra.pck both edited, Verify counts 0 when
                // passed true and 1 when passed false.
                File.WriteAllText(d["game/element/userdata/systemsettings.ini"], "[player edited]");
                File.WriteAllText(d["game/element/data/extra.pck"], "EXTRA PACKAGE");
                Assert.Equal(0, client.Verify(control, true));
                Assert.Equal(1, client.Verify(control, false));
                // A changed ftdriver.dll counts even when passed true, and Launch then refuses to
                // start the client.
                File.WriteAllText(d["game/element/ftdriver.dll"], "FT");
                Assert.Equal(1, client.Verify(control, true));
                Assert.Throws<InvalidDataException>(() => client.Launch(control));
            }
        }
    }
}
