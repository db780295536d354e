/*
 * Checks how DistributionChannel maps stored feed addresses onto its current client feed, how it
 * loads launcher-channel.json from the test binary's folder, and how LauncherSettings saves,
 * reloads and falls back to defaults. The only state shared between tests is that channel file,
 * which the second test creates and then deletes in its finally block.
 */
using System;
using System.IO;
using PriveDor.Updating;
using Xunit;

namespace PriveDor.Tests
{
    public class ChannelSettingsTests
    {
        [Fact]
        public void ResolveClientFeedMovesBlankPrimaryAndLegacyFeeds()
        {
            // The legacy list holds a null entry next to a real address, so the test also shows
            // that ResolveClientFeed skips nulls without throwing.
            var channel = new DistributionChannel { FeedUrl = "https://a.example/feed", ClientFeedUrl = "https://b.example/client", LegacyClientFeedUrls = new[] { null, "https://old.example/feed" } };
            // The empty string, the primary feed with a trailing slash, and a legacy feed with an
            // upper-case host all resolve to ClientFeedUrl, so matching ignores a trailing slash
            // and host case.
            foreach (string moved in new[] { "", "https://a.example/feed/", "https://OLD.example/feed" })
                Assert.Equal("https://b.example/client", channel.ResolveClientFeed(moved));
            // An address the channel does not know comes back unchanged.
            Assert.Equal("https://mine.example/x", channel.ResolveClientFeed("https://mine.example/x"));
        }

        [Fact]
        public void LoadReadsTheFileBesideTheExeAndRefusesAnotherSchema()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-channel.json");
            try
            {
                // This expects no launcher-channel.json beside the binary yet, in which case Load
                // returns a channel with an empty FeedUrl.
                Assert.Equal("", DistributionChannel.Load().FeedUrl);
                // A schema 2 file has no ClientFeedUrl key, and the next assertion shows that its
                // FeedUrl is read into ClientFeedUrl.
                File.WriteAllText(path, "{\"Schema\":2,\"FeedUrl\":\"https://a.example/feed\",\"LauncherFeedUrl\":\"https://l.example/\"}");
                var channel = DistributionChannel.Load();
                Assert.Equal("https://a.example/feed", channel.ClientFeedUrl);
                Assert.Equal("https://l.example/", channel.LauncherFeedUrl);
                // Schema 3 is refused with InvalidDataException rather than being read by the
                // schema 2 rules.
                File.WriteAllText(path, "{\"Schema\":3,\"FeedUrl\":\"https://a.example/feed\"}");
                Assert.Throws<InvalidDataException>(() => DistributionChannel.Load());
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SettingsComeBackAndFallBackToDefaults()
        {
            using (var d = new TempDir())
            {
                string path = d["user-settings.json"];
                // Every field gets a non-default value, so a field that failed to round-trip would
                // show up as a default.
                var saved = new LauncherSettings { Language = "RU", WindowSize = "compact", ReducedMotion = true, ClientFolder = "C:\\Games\\PriveDor", FeedUrl = "https://a.example/" };
                saved.Save(path); saved.Save(path); // the second save replaces the first file
                var back = LauncherSettings.Load(path);
                // Packing all five values into one array checks every field in a single assertion.
                Assert.Equal(new object[] { "RU", "compact", true, "C:\\Games\\PriveDor", "https://a.example/" }, new object[] { back.Language, back.WindowSize, back.ReducedMotion, back.ClientFolder, back.FeedUrl });
                // Only one file remains after two saves, so Save leaves no temporary or backup
                // copy in the folder.
                Assert.Single(Directory.GetFiles(d.Path));

                // "EN" and "huge" load as "UA" and "standard", so values outside the accepted set
                // are replaced by defaults instead of being kept.
                File.WriteAllText(path, "{\"Language\":\"EN\",\"WindowSize\":\"huge\"}");
                back = LauncherSettings.Load(path);
                Assert.Equal("UA", back.Language); Assert.Equal("standard", back.WindowSize);

                // Broken JSON and a valid object padded with 16384 spaces both load with default
                // values, so the padded file is refused because of its length alone.
                foreach (string content in new[] { "{not json", "{\"Language\":\"RU\"}" + new string(' ', 16384) })
                {
                    File.WriteAllText(path, content);
                    Assert.Equal("UA", LauncherSettings.Load(path).Language);
                }
                // A missing file also yields defaults instead of throwing.
                Assert.Equal("standard", LauncherSettings.Load(d["missing.json"]).WindowSize);
            }
        }
    }
}
