/*
 * Enforces what the player launcher may touch: which relative paths a release may contain, which
 * folder may serve as an install root, and how the game is started. Path checks are layered:
 * ValidatePath screens one relative path, ValidateFile adds package rules for a release entry, and
 * Under resolves a path inside a root. ValidateRoot runs before every root operation. Initialize
 * marks a new empty folder with a marker file, and CheckRoot, which StartInfo calls first,
 * requires that marker and that this root's client is not running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PriveDor;

namespace PriveDor.Updating
{
    /// <summary>Keeps the downloader limited to the player client, never an admin install.</summary>
    public sealed class PlayerInstallPolicy
    {
        public const string Channel = "privedor-player";
        /// <summary>
        /// Starts with a dot, so ValidatePath rejects it as a release entry and no package file can
        /// overwrite the marker.
        /// </summary>
        public const string MarkerName = ".privedor-player";
        public const string Marker = "PRIVEDOR-PLAYER-INSTALL-v1";

        /// <summary>
        /// Every one of these paths must appear in a release, as ValidateRelease checks; lookups
        /// ignore case.
        /// </summary>
        private static readonly HashSet<string> Critical = new HashSet<string>(new[] {
                "element/elementclient.exe", "element/elementskill.dll", "element/ftdriver.dll",
                "element/immwrapper.dll", "element/data/elements.data", "element/data/tasks.data" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Player-editable default files; together with numbered character ini files they form the
        /// seed set that ValidateFile requires releases to flag as Seed.
        /// </summary>
        private static readonly HashSet<string> Defaults = new HashSet<string>(new[] {
                "element/userdata/systemsettings.ini", "element/userdata/systemsettings.default",
                "element/userdata/hudappearance.ini", "element/userdata/currentserver.ini",
                "element/userdata/currentserver.default", "element/userdata/server/serverlist.txt" },
            StringComparer.OrdinalIgnoreCase);

        public static bool IsCritical(string path) { return Critical.Contains(path); }
        public static bool IsSeed(string path)
        {
            // Paths must use forward slashes as stored in the manifest;
            // element/userdata/character/character07.ini is a seed, while character7.ini, with one
            // digit, is not.
            return Defaults.Contains(path)
                || Regex.IsMatch(path, @"^element/userdata/character/character\d{2,3}\.ini$",
                                 RegexOptions.IgnoreCase);
        }

        public static void ValidateFile(ReleaseFile file)
        {
            ValidatePath(file.Path);
            string p = file.Path.ToLowerInvariant();
            // Any entry under a userdata folder must be a seed or one of the named hunter or druid
            // txt and cfg files; other user data is refused.
            if (p.Contains("/userdata/") && !IsSeed(file.Path)
                && !Regex.IsMatch(p, @"^element/userdata/(hunter_male/)?(hunter_[a-z0-9_]+|druid_inari_tail_matrix)\.(txt|cfg)$"))
                throw new InvalidDataException("Unpublished user-data path rejected: " + file.Path);
            // The Seed flag must match IsSeed both ways, so an unflagged seed and a flagged
            // non-seed are both rejected.
            if (file.Seed != IsSeed(file.Path)) throw new InvalidDataException("Incorrect defaults policy: " + file.Path);
            if (!p.StartsWith("element/") && p != "readme_ua.txt" && p != "start_game.cmd"
                && p != "package-manifest.json" && p != "sha256sums.txt")
                throw new InvalidDataException("Not a player package path: " + file.Path);
        }

        public static void ValidatePath(string relative)
        {
            // Backslashes are refused outright, so forward slash is the only separator the segment
            // checks below have to handle.
            if (string.IsNullOrEmpty(relative) || relative.Length > 200
                || relative.IndexOf('\\') >= 0 || Path.IsPathRooted(relative))
                throw new InvalidDataException("Invalid relative path.");
            foreach (string part in relative.Split('/'))
            {
                // Empty segments reject doubled, leading and trailing slashes, and the leading-dot
                // rule also rejects . and .. segments and hidden names.
                if (part.Length == 0 || part.StartsWith(".") || part.EndsWith(".") || part.EndsWith(" ")
                    || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("Unsafe path: " + relative);
                foreach (char c in part)
                    if (char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format)
                        throw new InvalidDataException("Control character in path.");
                // Device names are judged on the text before the first dot with trailing spaces
                // trimmed, so nul.txt and COM1 .log are both rejected.
                string stem = part.Split('.')[0].TrimEnd(' ');
                if (Regex.IsMatch(stem, @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Device path rejected.");
                // Whole-segment match: a folder named logs is rejected at any depth, while logs2
                // passes.
                if (Regex.IsMatch(part, @"^(logs|screenshots|reportbugs|cache|backups|admin-workspace|tools|AdminClient\.exe|accounts\.txt|pp_udata\.dat|user-settings\.json)$", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Private/admin path rejected: " + relative);
            }
        }

        public static string Under(string root, string relative)
        {
            ValidatePath(relative);
            // Appending the separator keeps the prefix check from accepting a sibling folder whose
            // name merely starts with the root name.
            string normalizedRoot = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(normalizedRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The 248 character cap applies to the resolved full path, so a long install folder
            // can make otherwise valid entries fail.
            if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase) || full.Length >= 248)
                throw new InvalidDataException("Path escaped root or is too long; choose a shorter install folder.");
            SafePath.NoLinks(full);
            return full;
        }

        public static void ValidateRelease(ReleaseManifest manifest, HashSet<string> paths)
        {
            // The channel comparison is ordinal and case-sensitive; a build must look like
            // 12345678.3: eight digits, a dot, then digits.
            if (manifest.Schema != 2 || manifest.Channel != Channel || manifest.Sequence < 1
                || manifest.Build == null || !Regex.IsMatch(manifest.Build, @"^\d{8}\.\d+$"))
                throw new InvalidDataException("Invalid player release identity.");
            // Membership uses the caller's set comparer, so whether this check ignores case
            // depends on how paths was built.
            foreach (string critical in Critical)
                if (!paths.Contains(critical)) throw new InvalidDataException("Missing player resource: " + critical);
            if (string.IsNullOrEmpty(manifest.GameHost) || manifest.GameHost.Length > 253
                || Uri.CheckHostName(manifest.GameHost) == UriHostNameType.Unknown
                || manifest.GamePort < 1 || manifest.GamePort > 65535)
                throw new InvalidDataException("Invalid signed game endpoint.");
        }
        public static string ValidateRoot(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new InvalidDataException("Choose an install folder.");
            // Trailing separators are trimmed, so the returned root never ends with one;
            // C:\Games\PW\ becomes C:\Games\PW.
            string full = Path.GetFullPath(target).TrimEnd('\\', '/');
            SafePath.NoLinks(full);
            // UNC paths, anything outside 4 to 100 characters and a bare drive root are refused.
            if (full.StartsWith("\\\\") || full.Length < 4 || full.Length > 100
                || full.Equals(Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Choose a short local subfolder, not a drive root.");
            // The profile, desktop and documents folders are refused only as exact matches, so
            // their subfolders are allowed, while anything inside the Windows folder is refused.
            foreach (string special in new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
                if (!string.IsNullOrEmpty(special)
                    && (full.Equals(special, StringComparison.OrdinalIgnoreCase)
                        || (special == Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                            && full.StartsWith(special + "\\", StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidDataException("System/profile folder is not an installation target.");
            // Trees holding an admin client, a .git folder or a test marker file are refused.
            if (File.Exists(Path.Combine(full, "element", "AdminClient.exe"))
                || File.Exists(Path.Combine(full, "AdminClient.exe"))
                || Directory.Exists(Path.Combine(full, ".git"))
                || File.Exists(Path.Combine(full, ".pw-test-client")))
                throw new InvalidDataException("Development/admin client cannot be updated by this launcher.");
            return full;
        }
        public static void Initialize(string target)
        {
            string root = ValidateRoot(target);
            string marker = Path.Combine(root, MarkerName);
            // An existing marker means a previous install; CheckRoot re-validates it and also
            // requires the client to be stopped.
            if (File.Exists(marker))
            {
                new PlayerInstallPolicy().CheckRoot(root);
                return;
            }
            // The first player download must start as an empty folder, so that
            // existing files or an old admin tree are never taken over.
            if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0)
                throw new InvalidDataException(
                    "Choose an empty folder or a client installed by this launcher. "
                    + "Existing files will not be overwritten.");
            Directory.CreateDirectory(root);
            UpdateIO.Atomic(marker, Encoding.UTF8.GetBytes(Marker));
        }
        public void CheckRoot(string target)
        {
            string root = ValidateRoot(target);
            string marker = Path.Combine(root, MarkerName);
            // The marker must decode to exactly the Marker text; extra bytes such as a trailing
            // newline fail.
            if (!File.Exists(marker) || Encoding.UTF8.GetString(UpdateIO.ReadLimited(marker, 1024)) != Marker)
                throw new InvalidDataException("Not an PriveDor launcher-managed installation.");
            AssertStopped(root);
        }
        public static void AssertStopped(string root)
        {
            // Only processes whose main module is this root's client block; elementclient
            // processes from other folders are ignored.
            string client = Path.GetFullPath(Path.Combine(root, "element", "elementclient.exe"));
            foreach (Process p in Process.GetProcessesByName("elementclient"))
                using (p)
                {
                    // InvalidOperationException, raised for example when the process has already
                    // exited, is ignored; a Win32Exception, when the module path cannot be read,
                    // blocks the operation because the process cannot be ruled out.
                    try
                    {
                        if (string.Equals(p.MainModule.FileName, client, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Close this game client before checking/updating it.");
                    }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception)
                    {
                        throw new IOException("Cannot identify a running game process. Close it first.");
                    }
                }
        }

        public static ProcessStartInfo StartInfo(string root, ReleaseManifest manifest)
        {
            // CheckRoot runs first, so the marker must be present and this root's client must not
            // be running before anything is written.
            new PlayerInstallPolicy().CheckRoot(root);
            string client = Under(root, "element/elementclient.exe");
            if (!File.Exists(client)) throw new FileNotFoundException("Install the client first.");
            // The address line puts the port before the host: port 29000 with host H is written as
            // CurrentServerAddress=29000:H, encoded as ASCII.
            string endpoint = Under(root, "element/userdata/currentserver.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(endpoint));
            // Always write the signed host and port; a player-edited address or
            // port is not preserved.
            UpdateIO.Atomic(endpoint, Encoding.ASCII.GetBytes(
                "[Server]\r\nCurrentServer=PriveDor\r\nCurrentServerAddress="
                + manifest.GamePort + ":" + manifest.GameHost + "\r\nCurrentLine=0\r\n"));
            // These folders are built with Path.Combine rather than Under, each passed to
            // SafePath.NoLinks before it is created.
            foreach (string rel in new[] { "logs", "screenshots", "cache", "reportbugs" })
            {
                string folder = Path.Combine(root, "element", rel);
                SafePath.NoLinks(folder); Directory.CreateDirectory(folder);
            }
            // UseShellExecute is false and the working directory is the client's own element
            // folder.
            return new ProcessStartInfo(client, "startbypatcher nocheckCPU")
            {
                WorkingDirectory = Path.GetDirectoryName(client), UseShellExecute = false
            };
        }
    }
}
