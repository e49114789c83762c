/*
 * Gates program startup on a signed release check. AllowStartup shows a small WPF window and runs
 * Check on a worker thread; it returns true only when no newer release is offered. Otherwise it
 * asks the user, runs Download and opens the MSI with Windows Installer. Check reads a local feed
 * config, fetches the signed envelope and passes it to Verify. Verify trusts the version, hash and
 * package URLs only after an RSA SHA-256 signature check against the key in that config. Every
 * fetch goes through FetchWithMirror, which tries the managed HTTP client on each endpoint and
 * then the system curl.exe. Theme holds a dark XAML resource dictionary as a string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZoneHelper {
    internal static class Updater {
        /// <summary>
        /// ManifestLimit (64 KiB) caps both the local config file and the downloaded envelope, and
        /// FetchWithWindowsCurl also compares against it to pick the shorter curl time limit;
        /// PackageLimit is 209,715,200 bytes.
        /// </summary>
        private const int ManifestLimit = 65536, PackageLimit = 200 * 1024 * 1024;

        /// <summary>
        /// Returns null when the signed feed offers nothing newer than the running assembly, the
        /// release otherwise; a missing config throws FileNotFoundException, which AllowStartup
        /// turns into its own message.
        /// </summary>
        internal static ReleaseInfo Check() {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-feed.json");
            if (!File.Exists(config)) throw new FileNotFoundException("Release feed config is missing", config);
            // The size is checked before ReadAllText so an oversized config is never loaded into
            // memory.
            if (new FileInfo(config).Length > ManifestLimit) throw new InvalidDataException("Release feed config too large");
            ReleaseFeed feed = Store.Decode<ReleaseFeed>(File.ReadAllText(config));
            using (var ms = new MemoryStream())
                { FetchWithMirror(feed.Url, feed.MirrorUrl, ms, ManifestLimit);
                // The buffer holds only the successful attempt's bytes, because TryTransfer
                // empties the stream after each failed endpoint.
                return Verify(feed, Encoding.UTF8.GetString(ms.ToArray()), Assembly.GetExecutingAssembly().GetName().Version); }
        }

        /// <summary>
        /// Only the exact code "ru" selects the Russian strings; any other value, including null,
        /// gives English.
        /// </summary>
        internal static bool AllowStartup(string language) {
            bool russian = language == "ru";
            Func<string, string, string> text = (ru, en) => russian ? ru : en;
            TextBlock status = new TextBlock { Text = text("Проверяем последнюю версию…", "Checking for the latest version…"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16) };
            var panel = new StackPanel { Margin = new Thickness(24), Children = { status, new ProgressBar { Height = 4, IsIndeterminate = true } } };
            var window = new Window { Title = "Fortnite Zone Helper", Width = 430, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize, Content = panel };
            bool installing = false;
            // While installing is true (download and installer start), closing the window is
            // cancelled so the download cannot be cut off mid-way.
            window.Closing += (sender, args) => { if (installing) args.Cancel = true; };
            window.Loaded += async (sender, args) => {
                try {
                    // The check runs on the thread pool so the window keeps drawing; the
                    // continuation comes back on the UI thread, where the window and status can be
                    // touched.
                    ReleaseInfo release = await Task.Run(() => Updater.Check());
                    // If the user closed the window during the check, nothing more is done and
                    // ShowDialog has already returned false.
                    if (!window.IsVisible) return;
                    if (release == null) { window.DialogResult = true; return; }
                    MessageBoxResult prompt = MessageBox.Show(window,
                        text("Для запуска установите версию ", "To start, install version ") + release.Version + text(". Скачать и открыть установщик?", ". Download and open the installer?"),
                        window.Title, MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (prompt != MessageBoxResult.Yes) { window.DialogResult = false; return; }
                    // Set before the download so the Closing handler blocks closing and the catch
                    // block picks the download-failure message.
                    installing = true;
                    status.Text = text("Загружаем обновление…", "Downloading the update…");
                    string msi = await Task.Run(() => Updater.Download(release));
                    if (!window.IsVisible) return;
                    // The path is quoted because the updates folder may contain spaces. The
                    // Process object is disposed at once; the installer is not waited on and keeps
                    // running after this window closes.
                    using (var install = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + msi + "\"") { UseShellExecute = false }))
                        if (install == null) throw new InvalidOperationException("Windows Installer did not start");
                    // Must be cleared before DialogResult is set: setting it closes the window,
                    // and the Closing handler would otherwise cancel that close.
                    installing = false;
                    window.DialogResult = false;
                }
                catch (Exception e) {
                    Store.Log(e);
                    if (!window.IsVisible) return;
                    // FileNotFoundException is tested before IOException because it derives from
                    // it; curl failures are IOExceptions and so show their exit code in the
                    // message. Signature and metadata errors fall through to the generic text.
                    MessageBox.Show(window, installing
                        ? text("Не удалось скачать обновление или открыть установщик. Запустите программу ещё раз.", "Could not download the update or open the installer. Start the app again.")
                        : e is FileNotFoundException ? text("Канал обновлений не настроен. Для запуска нужен файл release-feed.json от издателя.", "The update channel is not configured. Get release-feed.json from the publisher.")
                        : e is WebException ? text("Не удалось подключиться к каналу обновлений. Код сети: ", "Could not reach the update channel. Network code: ") + ((WebException)e).Status + Environment.NewLine + e.Message
                        : e is IOException ? text("Ошибка соединения с каналом обновлений.", "Update connection failed.") + Environment.NewLine + e.Message
                        : text("Не удалось проверить данные о последней версии. Подробности в журнале FZH.", "Could not verify the latest release data. See the FZH log for details."),
                        window.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Cleared first for the same reason as in the success path, so this close is
                    // not cancelled.
                    installing = false; window.DialogResult = false;
                }
            };
            // Only an explicit true result from the no-update path lets the program start; closing
            // the window without a result counts as false.
            return window.ShowDialog() == true;
        }

        /// <summary>Verifies the RSA-signed release envelope and version. Signing keeps feed/mirror
        /// untrusted; the installed assembly version prevents mirror rollback to an older signed package.</summary>
        internal static ReleaseInfo Verify(ReleaseFeed feed, string envelope, Version installed) {
            // The payload is decoded only after its signature checks out, so every field read
            // below comes from signed bytes.
            SignedRelease signed = Store.Decode<SignedRelease>(envelope);
            byte[] payload = Convert.FromBase64String(signed.Payload), signature = Convert.FromBase64String(signed.Signature);
            using (var rsa = new RSACryptoServiceProvider()) {
                // Keeps the imported public key from being stored in a machine or user key
                // container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(feed.Modulus), Exponent = Convert.FromBase64String(feed.Exponent) });
                // Keys under 2048 bits are rejected even when the signature matches; the SHA-256
                // hash is computed over the raw decoded payload bytes.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("Invalid update signature");
            }
            ReleaseInfo release = Store.Decode<ReleaseInfo>(Encoding.UTF8.GetString(payload));
            Version offered;
            // Rules: the version parses, Sha256 is exactly 64 hex digits, the package is an HTTPS
            // URL ending in .msi, and a mirror, if present, meets the same URL rules. Https throws
            // its own InvalidDataException for a bad URL.
            if (release == null || !Version.TryParse(release.Version, out offered) || release.Sha256 == null
                || !Regex.IsMatch(release.Sha256, "^[0-9a-fA-F]{64}$") || !Https(release.Package).AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(release.MirrorPackage) && !Https(release.MirrorPackage).AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Invalid release metadata");
            return offered > installed ? release : null;
        }

        /// <summary>Downloads and verifies the MSI without starting it. A temporary-file failure cannot leave a package.</summary>
        internal static string Download(ReleaseInfo release) {
            // Each download gets a fresh 32-hex-digit name, and CreateNew refuses to overwrite any
            // existing file.
            string directory = Path.Combine(Store.Folder, "updates");
            Directory.CreateDirectory(directory);
            string msi = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".msi");
            try {
                // FileShare.None keeps other processes from opening the file while it is written
                // and hashed.
                using (FileStream package = new FileStream(msi, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                    FetchWithMirror(release.Package, release.MirrorPackage, package, PackageLimit);
                    package.Position = 0;
                    using (SHA256 hash = SHA256.Create()) {
                        // BitConverter yields "AB-CD-…" in upper case; stripping hyphens leaves 64
                        // hex digits, compared without regard to case with the signed value.
                        string actual = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "");
                        if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new CryptographicException("Invalid update package checksum");
                    }
                    package.Flush(true);
                }
            } catch { if (File.Exists(msi)) File.Delete(msi); throw; }
            return msi;
        }

        /// <summary>
        /// Used both to validate (return value ignored) and to parse: the URL must be absolute, use
        /// https and carry no user name or password.
        /// </summary>
        private static Uri Https(string value) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
                throw new InvalidDataException("Updates require an HTTPS URL");
            return uri;
        }

        /// <summary>
        /// Carries curl's exit code so FetchWithMirror can decide on an IPv4 retry; as an
        /// IOException it is caught by TryTransfer and shown with the connection message.
        /// </summary>
        private sealed class CurlTransferException : IOException {
            internal int ExitCode { get; private set; }
            internal CurlTransferException(int exitCode, string status) : base("Windows HTTPS client failed, exit " + exitCode + (status.Length == 0 ? "" : ", HTTP " + status))
                { ExitCode = exitCode; }
        }

        private static void FetchWithMirror(string url, string mirror, Stream target, int limit) {
            // The primary URL is validated even when no mirror is given, and every endpoint is
            // validated before any network call.
            Https(url);
            // A mirror equal to the primary URL, ignoring case, is dropped so the same host is not
            // tried twice.
            string[] endpoints = string.IsNullOrEmpty(mirror) || string.Equals(url, mirror, StringComparison.OrdinalIgnoreCase) ? new[] { url } : new[] { url, mirror };
            foreach (string endpoint in endpoints) Https(endpoint);
            Exception lastError = null;
            foreach (string endpoint in endpoints) {
                // Order: the managed client on each endpoint, then curl on each endpoint. Only
                // WebException, IOException and Win32Exception move on to the next attempt;
                // anything else, such as a non-200 response, propagates at once.
                if (TryTransfer(() => Fetch(endpoint, target, limit), endpoint, target, ref lastError)) return;
            }
            string curl = Path.Combine(Environment.SystemDirectory, "curl.exe");
            if (File.Exists(curl)) {
                // GetProxy returns the address itself when Windows bypasses the proxy for it,
                // which is turned into no proxy.
                var proxyResolver = WebRequest.GetSystemWebProxy();
                foreach (string endpoint in endpoints) {
                    Uri address = Https(endpoint), proxy = proxyResolver.GetProxy(address);
                    if (proxy == address) proxy = null;
                    if (TryTransfer(() => FetchWithWindowsCurl(curl, address, proxy, target, limit, false), endpoint, target, ref lastError)) return;
                    var curlError = lastError as CurlTransferException;
                    // curl exit codes 5, 6 and 7 (proxy or host not resolved, connect failed) and
                    // 28 (timeout) get one more try forced onto IPv4.
                    if (curlError != null && (curlError.ExitCode >= 5 && curlError.ExitCode <= 7 || curlError.ExitCode == 28))
                        if (TryTransfer(() => FetchWithWindowsCurl(curl, address, proxy, target, limit, true), endpoint, target, ref lastError)) return;
                }
            }
            // Every endpoint either returned or stored its failure, so lastError is set here.
            throw lastError;
        }

        /// <summary>
        /// Returns false for retryable errors after disposing any error response and logging with
        /// the host name. The target is emptied and rewound, so a later attempt never appends to
        /// partial data; the target must therefore be seekable.
        /// </summary>
        private static bool TryTransfer(Action transfer, string url, Stream target, ref Exception failure) {
            try { transfer(); return true; }
            catch (Exception e) when (e is WebException || e is IOException || e is System.ComponentModel.Win32Exception) {
                var web = e as WebException;
                if (web != null && web.Response != null) web.Response.Dispose();
                Store.Log(new IOException(new Uri(url).Host + ": " + e.Message, e));
                target.SetLength(0);
                target.Position = 0;
                failure = e;
                return false;
            }
        }

        private static void FetchWithWindowsCurl(string curl, Uri address, Uri proxy, Stream target, int limit, bool ipv4) {
            // The URL is embedded in a quoted command line, so a double quote would end the
            // argument early.
            if (address.AbsoluteUri.IndexOf('"') >= 0) throw new InvalidDataException("Invalid update URL");
            string proxyArgument = "";
            if (proxy != null) {
                // Only an http or https proxy without credentials is passed on, reduced to scheme,
                // host and port.
                if (!proxy.IsAbsoluteUri || proxy.UserInfo.Length != 0 || (proxy.Scheme != Uri.UriSchemeHttp && proxy.Scheme != Uri.UriSchemeHttps))
                    throw new IOException("Windows returned an unsupported HTTPS proxy configuration");
                proxyArgument = "--proxy \"" + proxy.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) + "\" --noproxy \"\" ";
            }
            // --disable skips curl's config files, --proto =https permits only HTTPS, and --fail
            // turns HTTP errors into a nonzero exit. --write-out appends the HTTP status to
            // stderr, and "--" ends the options so the URL cannot be read as one. The time limit
            // is 12 s for the manifest and 60 s for packages.
            string arguments = "--disable --globoff --proto =https --connect-timeout 8 --max-time " +
                (limit == ManifestLimit ? "12" : "60") + " --fail --silent --show-error --max-filesize " + limit +
                " --write-out \"%{stderr}%{http_code}\" " + (ipv4 ? "--ipv4 " : "") + proxyArgument + "-- \"" + address.AbsoluteUri + "\"";
            using (var process = Process.Start(new ProcessStartInfo(curl, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                if (process == null) throw new IOException("Windows HTTPS client did not start");
                // stderr is drained asynchronously before stdout is read, so neither redirected
                // pipe can fill up and stall curl.
                var error = process.StandardError.ReadToEndAsync();
                try {
                    CopyLimited(process.StandardOutput.BaseStream, target, limit);
                    if (!process.WaitForExit(2000)) throw new IOException("Windows HTTPS client did not finish");
                    string status = error.GetAwaiter().GetResult().Trim();
                    // Success needs exit code 0 and a status ending in 200; the regex takes the
                    // trailing three digits for the message, or an empty string when there are
                    // none.
                    if (process.ExitCode != 0 || !status.EndsWith("200", StringComparison.Ordinal))
                        throw new CurlTransferException(process.ExitCode, System.Text.RegularExpressions.Regex.Match(status, @"\d{3}$").Value);
                } finally {
                    // A curl that outlives the read or the 2-second wait is killed.
                    // InvalidOperationException is swallowed for the case where it exits between
                    // the check and Kill.
                    if (!process.HasExited) try { process.Kill(); }
                        catch (InvalidOperationException) { }
                }
            }
        }

        private static void Fetch(string url, Stream target, int limit) {
            var request = (HttpWebRequest)WebRequest.Create(Https(url));
            // Redirects are off, so a 3xx response comes back as a non-200 status and is rejected
            // rather than followed to another host.
            request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 12000; request.KeepAlive = false;
            request.UserAgent = "FortniteZoneHelper/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream()) {
                // ContentLength is -1 when the server sends none, which passes this check;
                // CopyLimited still enforces the limit while reading.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException("Unexpected release server response");
                CopyLimited(stream, target, limit);
            }
        }

        /// <summary>
        /// Copies in 32 KiB chunks and counts before writing, so the chunk that crosses the limit
        /// is never written. With a limit of 65536, two full chunks reach exactly 65536 and pass;
        /// one more byte throws. The five-minute check runs only after each read returns, so a
        /// stalled read relies on the source's own timeouts.
        /// </summary>
        private static void CopyLimited(Stream source, Stream target, int limit) {
            byte[] buffer = new byte[32768]; int read, total = 0;
            var timeout = Stopwatch.StartNew();
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                total += read; if (total > limit || timeout.Elapsed.TotalMinutes > 5) throw new InvalidDataException("Update download limit exceeded");
                target.Write(buffer, 0, read);
            }
        }
    }

    internal static class Theme {
        /// <summary>
        /// Resource keys replace the system window, text and highlight brushes. In the Button and
        /// ComboBoxItem templates the later trigger wins when two apply, so the focus border beats
        /// the hover border and the selected background beats the highlighted one. PART_Popup is
        /// the name ComboBox looks up for its drop-down.
        /// </summary>
        public const string Resources = @"
<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <SolidColorBrush x:Key=""{x:Static SystemColors.WindowBrushKey}"" Color=""#112039""/>
  <SolidColorBrush x:Key=""{x:Static SystemColors.WindowTextBrushKey}"" Color=""#F2F4F7""/>
  <SolidColorBrush x:Key=""{x:Static SystemColors.HighlightBrushKey}"" Color=""#234671""/>
  <Style TargetType=""Button"">
    <Setter Property=""Padding"" Value=""12,7""/>
    <Setter Property=""MinHeight"" Value=""34""/>
    <Setter Property=""BorderBrush"" Value=""#36577D""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""Button"">
          <Border x:Name=""shell"" Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}""
                  BorderThickness=""{TemplateBinding BorderThickness}"" CornerRadius=""5"" Padding=""{TemplateBinding Padding}"">
            <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center"" RecognizesAccessKey=""True""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""shell"" Property=""BorderBrush"" Value=""#78AEEC""/></Trigger>
            <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""shell"" Property=""Opacity"" Value="".75""/></Trigger>
            <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""shell"" Property=""BorderBrush"" Value=""#F3CD67""/></Trigger>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""shell"" Property=""Opacity"" Value="".42""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""TextBox"">
    <Setter Property=""Background"" Value=""#0C1729""/><Setter Property=""Foreground"" Value=""#F2F4F7""/>
    <Setter Property=""CaretBrush"" Value=""#F2F4F7""/><Setter Property=""BorderBrush"" Value=""#36577D""/>
    <Setter Property=""BorderThickness"" Value=""1""/><Setter Property=""Padding"" Value=""7,5""/>
    <Setter Property=""MinHeight"" Value=""31""/>
  </Style>
  <Style TargetType=""ComboBox"">
    <Setter Property=""Foreground"" Value=""#F2F4F7""/><Setter Property=""Background"" Value=""#172B47""/>
    <Setter Property=""BorderBrush"" Value=""#36577D""/><Setter Property=""MinHeight"" Value=""32""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""ComboBox"">
          <Grid>
            <ToggleButton IsChecked=""{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}""
                          Focusable=""False"" ClickMode=""Press"">
              <ToggleButton.Template>
                <ControlTemplate TargetType=""ToggleButton"">
                  <Border Background=""#172B47"" BorderBrush=""#36577D"" BorderThickness=""1"" CornerRadius=""5"">
                    <Path Data=""M 0 0 L 4 4 L 8 0"" Stroke=""#8CC0FF"" StrokeThickness=""1.5""
                          HorizontalAlignment=""Right"" VerticalAlignment=""Center"" Margin=""0,0,9,0""/>
                  </Border>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter IsHitTestVisible=""False"" Margin=""8,4,24,4"" VerticalAlignment=""Center""
                  Content=""{TemplateBinding SelectionBoxItem}"" ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""/>
            <Popup x:Name=""PART_Popup"" IsOpen=""{TemplateBinding IsDropDownOpen}"" Placement=""Bottom""
                   AllowsTransparency=""True"" Focusable=""False"">
              <Border Background=""#172B47"" BorderBrush=""#36577D"" BorderThickness=""1"" CornerRadius=""5""
                      MinWidth=""{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}"" MaxHeight=""300"">
                <ScrollViewer><ItemsPresenter/></ScrollViewer>
              </Border>
            </Popup>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value="".48""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""ComboBoxItem"">
    <Setter Property=""Padding"" Value=""8,6""/><Setter Property=""Foreground"" Value=""#F2F4F7""/>
    <Setter Property=""Background"" Value=""Transparent""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""ComboBoxItem"">
          <Border x:Name=""item"" Background=""{TemplateBinding Background}"" Padding=""{TemplateBinding Padding}"">
            <ContentPresenter TextElement.Foreground=""{TemplateBinding Foreground}""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsHighlighted"" Value=""True""><Setter TargetName=""item"" Property=""Background"" Value=""#234671""/></Trigger>
            <Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""item"" Property=""Background"" Value=""#1E3B61""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""ProgressBar""><Setter Property=""Foreground"" Value=""#FF9A4D""/><Setter Property=""Background"" Value=""#213657""/></Style>
  <Style TargetType=""Expander""><Setter Property=""Foreground"" Value=""#F2F4F7""/></Style>
</ResourceDictionary>";
    }
}
