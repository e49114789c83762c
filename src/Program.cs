/*
 * Entry point with three modes: --self-test writes SelfTest results to a file, --ui-test opens the
 * main window with fixed state, and a normal start loads saved state, passes the update and
 * license checks, then runs the main window.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace ZoneHelper {
internal static class Program {
    [STAThread]
    public static int Main(string[] args) {
        if (args.Length == 2 && args[0] == "--self-test") {
            // Store files go beside the result file; the exit code is 0 on pass, or 1 with the
            // exception text written instead.
            Store.Folder = Path.GetDirectoryName(Path.GetFullPath(args[1]));
            try { File.WriteAllText(args[1], SelfTest.Run()); return 0; }
            catch (Exception error) { File.WriteAllText(args[1], error.ToString()); return 1; }
        }
        bool ui = args.Length == 2 && args[0] == "--ui-test"; bool instance;
        // The UI test uses a separate mutex name so it can run beside a normal instance; the mutex
        // is held until Run returns.
        using (Mutex mutex = new Mutex(true, ui ? @"Local\FortniteZoneHelper.UITest" : @"Local\FortniteZoneHelper", out instance)) {
        if (!instance) {
            if (!ui) MessageBox.Show("Fortnite Zone Helper уже запущен. / is already running.", "Fortnite Zone Helper");
            // Exit 2 means another instance holds the mutex.
            return 2;
        }
        try {
            Preferences preferences; Match match; DateTimeOffset license;
            if (ui) { Store.Folder = Path.GetDirectoryName(Path.GetFullPath(args[1])); preferences = new Preferences { Guided = true }; match = new Match(); license = DateTimeOffset.UtcNow.AddDays(7); }
            else {
                // Preferences load first because the update and license checks take their
                // language; exits 3 and 4 are refusals from those checks.
                preferences = Store.Recover(Store.SettingsPath, Store.Valid, () => new Preferences());
                if (!Updater.AllowStartup(preferences.Language)) return 3;
                var checkedLicense = Activation.CheckLicense(preferences.Language);
                if (!checkedLicense.HasValue) return 4; license = checkedLicense.Value;
                match = Store.Recover(Store.MatchPath, Store.Valid, () => new Match());
            }
            // With explicit shutdown, closing the window doesn't end Run; its return value becomes
            // the exit code.
            Application application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            MainWindow window = new MainWindow(preferences, match, license, ui ? args[1] : null);
            return application.Run(window);
        } catch (Exception error) {
            Store.Log(error);
            if (ui) File.WriteAllText(args[1], error.ToString()); else MessageBox.Show(error.Message, "Fortnite Zone Helper", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        }
    }
}
}
