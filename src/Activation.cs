using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZoneHelper {
    /// <summary>
    /// Gates startup on a license: the installation token identifies this installation to the
    /// license service, and CheckLicense yields an expiry only when the server accepts it.
    /// </summary>
    internal static class Activation {
        const string Service = "https://fzh.example/api/";

        /// <summary>
        /// Builds a modal window in code, first asks the service whether this installation is
        /// already licensed, and shows the key box only if the server answers 403; returns the
        /// expiry when the dialog closes with DialogResult true, otherwise null (closed by the
        /// user, or a connection error on the first check).
        /// </summary>
        internal static DateTimeOffset? CheckLicense(string language) {
            // Russian text is chosen only when language is exactly "ru"; any other value,
            // including null, gives English.
            var t = new Func<string, string, string>((ru, en) => language == "ru" ? ru : en);
            var status = new TextBlock { Text = t("Проверяем лицензию…", "Checking the license…"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            // MaxLength 20 and upper-casing match the key pattern checked in the Click handler, so
            // typed lowercase letters still pass.
            var input = new TextBox { MaxLength = 20, CharacterCasing = CharacterCasing.Upper, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
            var button = new Button { Content = t("Активировать", "Activate"), IsDefault = true, Visibility = Visibility.Collapsed, Padding = new Thickness(12, 5, 12, 5) };
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(status);
            panel.Children.Add(input);
            panel.Children.Add(button);
            var window = new Window { Title = "Fortnite Zone Helper", Width = 430, SizeToContent = SizeToContent.Height, Content = panel,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize };
            // Read or created before the window is shown, so a failure here, such as an unreadable
            // key file, throws out of CheckLicense instead of showing the dialog.
            var installation = InstallationToken();
            DateTimeOffset? expiresAt = null;
            var connectionError = t("Сервер лицензий недоступен. Проверьте подключение и повторите попытку.", "The license server is unavailable. Check your connection and try again.");
            // The first check runs off the UI thread once the window appears; the IsVisible tests
            // after each await skip setting DialogResult if the user already closed the window,
            // which WPF only allows while the dialog is showing.
            window.Loaded += async delegate {
                try {
                    // A null result here means the server returned 403, so this installation has
                    // no active license yet; any other failure arrives as an exception.
                    expiresAt = await Task.Run(() => (DateTimeOffset?) Submit("license", installation, null));
                    if (!window.IsVisible) return;
                    if (expiresAt.HasValue) window.DialogResult = true;
                    else {
                        status.Text = t("Для запуска введите 20-символьный ключ активации.", "Enter your 20-character activation key to continue.");
                        button.Visibility = input.Visibility = Visibility.Visible;
                        input.Focus();
                    }
                } catch (Exception error) {
                    Store.Log(error);
                    if (!window.IsVisible) return;
                    // A network or server failure on the first check ends the dialog with false,
                    // so CheckLicense returns null.
                    MessageBox.Show(window, connectionError, window.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    window.DialogResult = false;
                }
            };
            button.Click += async delegate {
                var key = input.Text.Trim();
                if (!Regex.IsMatch(key, "^[A-HJ-NP-Z2-9]{20}$")) {
                    status.Text = t("Проверьте 20-символьный ключ.", "Check the 20-character key.");
                    return;
                }
                // Disabling both controls stops a second activation request while one is in
                // flight; finally re-enables them whether the key was rejected or the request
                // failed.
                button.IsEnabled = input.IsEnabled = false;
                status.Text = t("Активируем лицензию…", "Activating the license…");
                try {
                    // Unlike the first check, a failure here only shows the connection message and
                    // leaves the dialog open for another attempt.
                    expiresAt = await Task.Run(() => (DateTimeOffset?) Submit("activate", installation, key));
                    if (!window.IsVisible) return;
                    if (expiresAt.HasValue) window.DialogResult = true;
                    else status.Text = t("Ключ недействителен, уже использован или истёк.", "This key is invalid, already used, or expired.");
                } catch (Exception error) {
                    Store.Log(error);
                    status.Text = connectionError;
                } finally {
                    button.IsEnabled = input.IsEnabled = true;
                }
            };
            // expiresAt is returned only when DialogResult was true, which the handlers set only
            // after a non-null expiry.
            return window.ShowDialog() == true ? expiresAt : null;
        }

        /// <summary>
        /// Returns a 64-character lowercase hex string of 32 random bytes, kept in installation.key
        /// encrypted with DPAPI for the current Windows user, so the same user gets the same token
        /// on later runs.
        /// </summary>
        static string InstallationToken() {
            var path = Path.Combine(Store.Folder, "installation.key");
            if (File.Exists(path)) {
                var stored = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                // A file that decrypts to any length other than 32 bytes throws rather than being
                // replaced with a new token.
                if (stored.Length != 32) throw new InvalidDataException("Invalid installation credential");
                return BitConverter.ToString(stored).Replace("-", "").ToLowerInvariant();
            }
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            Directory.CreateDirectory(Store.Folder);
            // Writing to a .tmp file and then moving it means installation.key never exists
            // half-written; File.Move throws if the target already exists, and finally removes the
            // leftover temporary file on any failure.
            var temporary = path + ".tmp";
            try {
                File.WriteAllBytes(temporary, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
                File.Move(temporary, path);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

        /// <summary>
        /// POSTs JSON with installationToken and licenseKey (null for the plain license check) to
        /// Service plus route and returns the expiry from the body; a 403 returns null and every
        /// other non-200 outcome throws.
        /// </summary>
        static DateTimeOffset? Submit(string route, string installation, string key) {
            var request = (HttpWebRequest) WebRequest.Create(Service + route);
            request.Method = "POST";
            // Redirects are not followed, so a 3xx reply reaches the status check below and throws
            // instead of being sent on elsewhere.
            request.AllowAutoRedirect = false;
            // Twelve seconds for getting the response and for each stream read or write; a timeout
            // surfaces as a WebException that is rethrown below.
            request.Timeout = request.ReadWriteTimeout = 12000;
            request.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(Store.Encode(new { installationToken = installation, licenseKey = key }));
            request.ContentLength = body.Length;
            using (var output = request.GetRequestStream()) {
                output.Write(body, 0, body.Length);
}
            try {
                using (var response = (HttpWebResponse) request.GetResponse()) {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Unexpected license response");
                    using (var input = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                        // ReadBlock fills the buffer unless the stream ends first, so a full
                        // 257-character block means the body is at least that long and is
                        // rejected; at most 256 characters are ever parsed.
                        var buffer = new char[257];
                        var count = input.ReadBlock(buffer, 0, buffer.Length);
                        if (count == buffer.Length) throw new InvalidDataException("License response too large");
                        var parsed = Store.Decode<LicenseResponse>(new string(buffer, 0, count));
                        // ExpiresAt is Unix milliseconds, so 86400000 means one day after the
                        // epoch; zero, a negative value, or a missing field (default 0) counts as
                        // no expiry.
                        if (parsed == null || parsed.ExpiresAt <= 0) throw new InvalidDataException("Missing license expiration");
                        return DateTimeOffset.FromUnixTimeMilliseconds(parsed.ExpiresAt);
                    }
                }
            } catch (WebException error) {
                // Disposes the error response; only 403 Forbidden is read as not licensed, while
                // timeouts, name-resolution failures and other status codes rethrow to the caller.
                using (var response = error.Response as HttpWebResponse) {
                    if (response != null && response.StatusCode == HttpStatusCode.Forbidden) return null;
                }
                throw;
            }
        }


        /// <summary>
        /// Deserialization target for the response body; only ExpiresAt is read.
        /// </summary>
        public sealed class LicenseResponse {
            public long ExpiresAt { get; set; }
        }
    }
}
