/*
 * Feeds accepted and refused inputs to the validation rules of PlayerInstallPolicy, HttpFeed and
 * SafePath. Refusal is expected as InvalidDataException, except at the filesystem root, where any
 * exception passes because platforms fail differently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PriveDor.Updating;
using Xunit;

namespace PriveDor.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ValidateRootRefusesBlankRootsAndAdminGitOrTestClientFolders()
        {
            using (var d = new TempDir())
            {
                Assert.Throws<InvalidDataException>(() => PlayerInstallPolicy.ValidateRoot(" "));
                // Windows refuses "C:\" as too short; under mono "/" trims to "", which GetFullPath refuses.
                Assert.ThrowsAny<Exception>(() => PlayerInstallPolicy.ValidateRoot(Path.GetPathRoot(d.Path)));
                // The folders are marked as admin by element/AdminClient.exe, as repo by a .git
                // directory, and as test by a .pw-test-client file.
                Helpers.Write(d["admin/element/AdminClient.exe"], "x");
                Directory.CreateDirectory(d["repo/.git"]);
                Helpers.Write(d["test/.pw-test-client"], "");
                foreach (string bad in new[] { "admin", "repo", "test" })
                    Assert.Throws<InvalidDataException>(() => PlayerInstallPolicy.ValidateRoot(d[bad]));
                // An ordinary folder that does not exist yet is accepted and returned as its full
                // path.
                Assert.Equal(Path.GetFullPath(d["game"]), PlayerInstallPolicy.ValidateRoot(d["game"]));
            }
        }

        [Fact]
        public void HttpFeedAcceptsHttpsAndLoopbackOnly()
        {
            // Refused: plain http to a non-loopback host, https with user info, and https with a
            // query string.
            foreach (string bad in new[] { "http://example.org/feed", "https://user:pw@example.org/feed", "https://example.org/feed?x=1" })
                Assert.Throws<InvalidDataException>(() => new HttpFeed(new Uri(bad)));
            new HttpFeed(new Uri("https://example.org/feed"));
            // Plain http is accepted only for loopback, both IPv4 and IPv6, with a port.
            new HttpFeed(new Uri("http://127.0.0.1:8080/feed"));
            new HttpFeed(new Uri("http://[::1]:8080/feed"));
        }

        /// <summary>
        /// This helper hides System.IO.File inside the class. The 64 characters match the length of
        /// a hex SHA-256, so only the path and seed flag vary.
        /// </summary>
        static ReleaseFile File(string path, bool seed) { return new ReleaseFile { Path = path, Size = 1, Sha256 = new string('a', 64), Seed = seed }; }

        [Fact]
        public void ValidateFileHoldsSeedAndPrivatePathRules()
        {
            // Files under userdata are accepted only with Seed set, and data files only without
            // it.
            PlayerInstallPolicy.ValidateFile(File("element/userdata/systemsettings.ini", true));
            PlayerInstallPolicy.ValidateFile(File("element/userdata/character/character01.ini", true));
            PlayerInstallPolicy.ValidateFile(File("element/data/tasks.data", false));
            // Refused: seed flags that mismatch in either direction, a non-seed userdata file, a
            // logs folder, a ".." segment, the device name nul, and a path outside element.
            foreach (var bad in new[] { File("element/userdata/systemsettings.ini", false), File("element/data/tasks.data", true),
                File("element/userdata/notes.txt", false), File("element/logs/a.txt", false), File("element/../x.dat", false),
                File("element/nul.txt", false), File("other/file.txt", false) })
                Assert.Throws<InvalidDataException>(() => PlayerInstallPolicy.ValidateFile(bad));
        }

        [Fact]
        public void ValidateReleaseHoldsTheReleaseIdentity()
        {
            var files = Helpers.PlayerFiles();
            // The set is case-insensitive and is passed as the second argument to ValidateRelease.
            var paths = new HashSet<string>(files.Keys, StringComparer.OrdinalIgnoreCase);
            PlayerInstallPolicy.ValidateRelease(Helpers.PlayerRelease(files), paths);
            var badBuild = Helpers.PlayerRelease(files); badBuild.Build = "v1";
            // Refused: a build not in the date-like form, a port above 65535, and a channel other
            // than PlayerInstallPolicy.Channel.
            var badPort = Helpers.PlayerRelease(files); badPort.GamePort = 70000;
            var badChannel = Helpers.PlayerRelease(files); badChannel.Channel = "launcher-lab";
            foreach (var bad in new[] { badBuild, badPort, badChannel })
                Assert.Throws<InvalidDataException>(() => PlayerInstallPolicy.ValidateRelease(bad, paths));
            // Once one release file is missing from the path set, the same release is refused.
            paths.Remove("element/ftdriver.dll");
            Assert.Throws<InvalidDataException>(() => PlayerInstallPolicy.ValidateRelease(Helpers.PlayerRelease(files), paths));
        }

        [Fact]
        public void LabPathsRefuseEscapesDevicesAndUserData()
        {
            SafePath.Validate("data/settings.cfg");
            // Refused: a parent segment, an empty segment, a device name, userdata, Logs in any
            // case, a trailing dot, and a leading dot.
            foreach (string bad in new[] { "../x", "a//b", "nul.txt", "userdata/x.cfg", "a/Logs/b", "a.", ".hidden" })
                Assert.Throws<InvalidDataException>(() => SafePath.Validate(bad));
        }
    }
}
