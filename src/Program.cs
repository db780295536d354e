/*
 * Starts the launcher. With exactly two arguments led by --ky-self-apply, it returns what
 * LauncherSelfUpdate.RunHelper returns. Otherwise it runs a WPF Application around a
 * LauncherWindow. Any exception is logged to launcher-error.log and shown in a message box, and
 * the exit code is 1.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Resources;
using System.Reflection;
using PriveDor.Updating;

namespace PriveDor
{
    public enum DemoState { Idle, Running, Paused, Completed, Cancelled }
    public enum DemoOperation { None, Update, Verify }

    internal static class Program
    {
        /// <summary>
        /// A build counts as a player build when the assembly carries a manifest resource named
        /// PriveDor.PlayerKey; the resource's content is not read here.
        /// </summary>
        internal static bool IsPlayerBuild()
        {
            return typeof(Program).Assembly
                .GetManifestResourceInfo("PriveDor.PlayerKey") != null;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // The |= adds TLS 1.2 to the enabled protocols without clearing any that are
                // already set, and it runs before either path can make network calls.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
                if (args.Length == 2 && args[0] == "--ky-self-apply")
                    return LauncherSelfUpdate.RunHelper(
                        args[1], LauncherSelfUpdate.EmbeddedKey(), 45000);
                var app = new Application();
                // The health pair is passed only with exactly three arguments whose first is
                // --ky-self-health; otherwise both are null, and the exit code is what
                // Application.Run returns.
                return app.Run(new LauncherWindow(IsPlayerBuild(),
                    args.Length == 3 && args[0] == "--ky-self-health" ? args[1] : null,
                    args.Length == 3 && args[0] == "--ky-self-health" ? args[2] : null));
            }
            catch (Exception exception)
            {
                string log = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "launcher-error.log");
                // A failure to write the log is swallowed so the message box still appears.
                try { File.WriteAllText(log, exception.ToString()); }
                catch { }
                MessageBox.Show(
                    "Launcher preview could not start. See launcher-error.log.\n" +
                    exception.Message,
                    "PriveDor", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
