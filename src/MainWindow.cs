using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZoneHelper {
    /// <summary>
    /// The main window, built in code like the start-up dialogs. Its content is built anew from
    /// the preferences whenever the language or the selected profile changes, so every text and
    /// field always shows the current model.
    /// </summary>
    internal sealed class MainWindow : Window {
        readonly Preferences preferences;
        readonly DateTimeOffset license;
        readonly string uiTest;
        readonly StackPanel root = new StackPanel { Margin = new Thickness(16) };
        readonly OverlayWindow overlay;
        readonly Sounds sounds;
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // The cards on the overlay: each zone's index and the end of its display window on
        // Native.Now's clock.
        readonly List<KeyValuePair<int, double>> shown = new List<KeyValuePair<int, double>>();
        // Per hotkey slot: 0 registered, 1 not a key combination, 2 held by another slot or
        // program, 3 not registered by Apply.
        readonly int[] keyState = new int[3];
        Match match;
        Profile selected;
        Hotkeys hotkeys;
        Preview preview;
        double? resetSince, slept;
        bool alertFailed;
        TextBlock status;
        Button start, pause, reset, earlier, later;

        public MainWindow(Preferences preferences, Match match, DateTimeOffset license, string uiTest) {
            this.preferences = preferences; this.match = match; this.license = license; this.uiTest = uiTest;
            Resources.MergedDictionaries.Add((ResourceDictionary) XamlReader.Parse(Theme.Resources));
            Title = "Zone Helper";
            Width = 900; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var bounds = preferences.Bounds;
            if (bounds != null) { WindowStartupLocation = WindowStartupLocation.Manual; Left = bounds[0]; Top = bounds[1]; Width = bounds[2]; Height = bounds[3]; }
            if (preferences.Maximized) WindowState = WindowState.Maximized;
            if (preferences.Profiles.Count == 0) preferences.Profiles.Add(NewProfile());
            selected = preferences.Profiles.FirstOrDefault(p => p.Id == preferences.Selected) ?? preferences.Profiles[0];
            preferences.Selected = selected.Id;
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            overlay = new OverlayWindow();
            sounds = new Sounds(() => { alertFailed = true; Refresh(); });
            Build();
            // The first tick runs before anything can start a match, so only a match read back
            // after a restart is skipped by it.
            Tick();
            timer.Tick += delegate { Tick(); };
            timer.Start();
            SourceInitialized += delegate {
                hotkeys = new Hotkeys(HwndSource.FromHwnd(new WindowInteropHelper(this).Handle), Command);
                ApplyKeys(); Build();
            };
            Loaded += delegate {
                if (preferences.Guided) return;
                MessageBox.Show(this, string.Format(t("{0} начинает матч, {1} ставит его на паузу и продолжает, а {2}, удержанная секунду, сбрасывает его; клавиши работают и в игре. Перед каждой зоной поверх игры появляются карточки с заметками к ней; их место и вид задаются в разделе «Оверлей».",
                    "{0} starts a match, {1} pauses and resumes it, and {2}, held for a second, resets it; the keys work inside the game too. Before each zone, cards with its notes appear on top of the game; the Overlay section sets their place and look."),
                    selected.Keys[0], selected.Keys[1], selected.Keys[2]), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                preferences.Guided = true; Save();
            };
            if (uiTest != null) Loaded += delegate { UiTest(); };
            Closing += delegate {
                // RestoreBounds keeps the normal placement while the window is maximized; it is
                // empty before the window was shown, and an infinite bound would make Store.Valid
                // drop the whole settings file.
                var place = RestoreBounds;
                if (!place.IsEmpty) preferences.Bounds = new[] { place.Left, place.Top, place.Width, place.Height };
                preferences.Maximized = WindowState == WindowState.Maximized;
                if (preferences.Autosave) Save();
                timer.Stop(); WriteMatch();
                // Dismiss stops a fade first, whose timer would otherwise hide the closed overlay.
                hotkeys.Dispose(); overlay.Dismiss(true); overlay.Close(); sounds.Close();
            };
            // Program runs the application with OnExplicitShutdown, so the process ends only here.
            Closed += delegate { Application.Current.Shutdown(); };
        }

        string t(string ru, string en) => preferences.Language == "ru" ? ru : en;

        /// <summary>
        /// One pass over the main path with nobody at the keyboard, for --ui-test: each step waits
        /// on the dispatcher with a time limit, and its name tells where a failure happened. The
        /// result goes to the file that Program handed in, and the exit code says it too.
        /// </summary>
        async void UiTest() {
            var step = "first profile and hotkeys";
            try {
                await Until(() => preferences.Profiles.Count == 1 && preferences.Selected == preferences.Profiles[0].Id && hotkeys != null && keyState.All(state => state == 0));
                step = "start";
                // Zone 1 comes three seconds after the start, so its card is due at once.
                selected.BusSeconds = selected.FirstZoneDelay = 0;
                var zone = selected.Zones[0];
                zone.UseDefaultTiming = false; zone.Interval = 3; zone.Notes = new List<string> { "UI TEST" };
                Click(start);
                await Until(() => match.State == Match.Running);
                step = "overlay";
                await Until(() => overlay.IsVisible && shown.Any(card => card.Key == 0));
                var handle = new WindowInteropHelper(overlay).Handle;
                Native.ScreenRect rect; Native.GetWindowRect(handle, out rect);
                var bounds = Native.Screen(selected.Overlay.Screen).Bounds;
                if (rect.Right <= rect.Left || rect.Bottom <= rect.Top || rect.Left < bounds.Left || rect.Top < bounds.Top || rect.Right > bounds.Right || rect.Bottom > bounds.Bottom) throw new InvalidOperationException("The overlay is empty or outside its screen");
                // Clicks must go through the overlay to the game beneath it.
                if (Native.WindowFromPoint(new Native.ScreenPoint((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2)) == handle) throw new InvalidOperationException("The overlay takes clicks");
                step = "pause";
                Click(pause);
                await Until(() => match.State == Match.Paused);
                Click(pause);
                await Until(() => match.State == Match.Running);
                step = "reset";
                Click(reset);
                await Until(() => match.State == Match.Idle && !overlay.IsVisible);
                File.WriteAllText(uiTest, "PASS: profile, hotkeys, start, overlay, click-through, pause, reset");
                Application.Current.Shutdown(0);
            } catch (Exception error) {
                File.WriteAllText(uiTest, "FAIL at " + step + ": " + error);
                Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Waits on the dispatcher, never sleeping the UI thread, until the condition holds or ten
        /// seconds have passed.
        /// </summary>
        static async Task Until(Func<bool> condition) {
            var limit = DateTime.UtcNow.AddSeconds(10);
            while (!condition()) {
                if (DateTime.UtcNow > limit) throw new TimeoutException();
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Presses a button through its automation peer, as a user's click would.
        /// </summary>
        static void Click(Button button) => ((IInvokeProvider) new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();

        Profile NewProfile() {
            var profile = new Profile { Name = t("Профиль ", "Profile ") + (preferences.Profiles.Count + 1), BusSeconds = StormTiming.BusSeconds, FirstZoneDelay = StormTiming.FirstZoneDelay };
            foreach (var zone in profile.Zones) zone.UseDefaultTiming = true;
            return profile;
        }

        void Build() {
            root.Children.Clear();
            root.LayoutTransform = new ScaleTransform(preferences.Scale / 100.0, preferences.Scale / 100.0);
            root.Children.Add(Section(t("Матч", "Match"), MatchPanel()));
            root.Children.Add(Section(t("Профиль", "Profile"), ProfilePanel()));
            root.Children.Add(Section(t("Зоны", "Zones"), ZonePanel()));
            root.Children.Add(Section(t("Оверлей", "Overlay"), OverlayPanel()));
            root.Children.Add(Section(t("Сигнал", "Alert"), AlertPanel()));
            root.Children.Add(Section(t("Настройки", "Settings"), SettingsPanel()));
        }

        UIElement MatchPanel() {
            status = Caption("");
            start = Press(t("Старт", "Start"), () => Command(0));
            pause = Press("", () => Command(1));
            reset = Press(t("Сброс", "Reset"), Reset);
            earlier = Press(t("−1 с", "−1 s"), () => Correct(-1));
            later = Press(t("+1 с", "+1 s"), () => Correct(1));
            var keys = Row(Caption(t("Горячие клавиши:", "Hotkeys:")));
            var names = new[] { t("старт", "start"), t("пауза", "pause"), t("сброс (держать секунду)", "reset (hold a second)") };
            for (var slot = 0; slot < 3; slot++) { keys.Children.Add(Caption(names[slot])); keys.Children.Add(KeyField(slot)); }
            Refresh();
            return Rows(status, Row(start, pause, reset, earlier, later), keys);
        }

        /// <summary>
        /// A hotkey field is applied when it loses the focus, so a combination is not registered
        /// key by key while it is typed.
        /// </summary>
        UIElement KeyField(int slot) {
            var box = new TextBox { Text = selected.Keys[slot], MinWidth = 90, Margin = new Thickness(0, 0, 4, 6) };
            var note = Caption(KeyNote(slot));
            box.LostKeyboardFocus += delegate {
                try { keyState[slot] = hotkeys.Set(slot, box.Text) ? 0 : 2; } catch (FormatException) { keyState[slot] = 1; }
                if (keyState[slot] == 0) { selected.Keys[slot] = box.Text; Changed(); }
                note.Text = KeyNote(slot);
            };
            return Row(box, note);
        }

        string KeyNote(int slot) => new[] { "", t("не сочетание клавиш", "not a key combination"), t("занято другой командой или программой", "taken by another command or program"), t("не назначено", "not registered") }[keyState[slot]];

        void ApplyKeys() {
            var failures = hotkeys.Apply(selected.Keys);
            for (var slot = 0; slot < 3; slot++) keyState[slot] = failures.Contains(slot) ? 3 : 0;
        }

        /// <summary>
        /// The slot index is what Hotkeys hands in: 0 starts, 1 pauses or resumes, 2 resets once
        /// its combination has been held for a second (checked by Tick), so a slip of a finger in
        /// the game can't wipe the match.
        /// </summary>
        void Command(int slot) {
            var now = Native.Now;
            if (slot == 2) { resetSince = now; return; }
            if (slot == 0 && !match.Start(selected, now)) return;
            if (slot == 1) match.Pause(now);
            WriteMatch(); Refresh();
        }

        void Reset() {
            match = new Match(); shown.Clear(); overlay.Dismiss(true);
            WriteMatch(); Refresh();
        }

        void Correct(int delta) {
            match.Correct(delta, Native.Now);
            WriteMatch(); Refresh();
        }

        /// <summary>
        /// The profile the match was started from gives the overlay and the alert; the selected
        /// one stands in when it was deleted.
        /// </summary>
        Profile MatchProfile() => preferences.Profiles.FirstOrDefault(p => match.Profile != null && p.Id == match.Profile.Id) ?? selected;

        void Tick() {
            var now = Native.Now; var sleep = Native.SleepOffset;
            if (resetSince.HasValue && !hotkeys.Reset.Held) resetSince = null;
            else if (resetSince.HasValue && now - resetSince.Value >= 1) { resetSince = null; Reset(); }
            // SleepOffset is the difference of two clocks read one after the other, so it wobbles
            // by milliseconds from tick to tick; only a jump of over a second means the computer
            // slept, and the zones it passed meanwhile are not replayed.
            var skip = !slept.HasValue || sleep - slept.Value > 1; slept = sleep;
            var elapsed = match.Elapsed(now); var state = match.State;
            var added = match.Advance(now, skip);
            // A card stays until its display window ends: from Lead seconds before the zone's time
            // for Duration seconds.
            foreach (var index in added) shown.Add(new KeyValuePair<int, double>(index, now - elapsed + Math.Max(0, match.Times[index] - match.Profile.Zones[index].Lead) + match.Profile.Zones[index].Duration));
            shown.RemoveAll(card => card.Value < now);
            var profile = MatchProfile();
            if (added.Count > 0) { alertFailed = false; sounds.Play(profile.Audio, false); }
            if (added.Count > 0 || match.State != state) WriteMatch();
            if (shown.Count > 0) overlay.Render(profile.Overlay, shown.Select(card => new CardData(card.Key + 1, match.Times[card.Key] - elapsed, match.Profile.Zones[card.Key].Notes)).ToList(), shown.Max(card => card.Value));
            else if (now > overlay.End) overlay.Dismiss(false);
            Refresh();
        }

        void Refresh() {
            var elapsed = match.Elapsed(Native.Now);
            var state = match.State == Match.Running ? t("идёт", "running") : match.State == Match.Paused ? t("на паузе", "paused") : match.State == Match.Ended ? t("окончен", "ended") : t("не начат", "not started");
            var text = (match.Started ? match.Profile.Name : selected.Name) + " — " + state;
            if (match.Started) text += " — " + DisplayTime.Format(elapsed);
            var next = match.Started ? Array.FindIndex(match.Times, time => time > elapsed) : -1;
            if (next >= 0) text += " — " + t("зона ", "zone ") + (next + 1) + t(" через ", " in ") + DisplayTime.Format(match.Times[next] - elapsed);
            if (alertFailed) text += Environment.NewLine + t("Сигнал не удалось воспроизвести.", "The alert could not play.");
            status.Text = text;
            start.IsEnabled = !match.Started; reset.IsEnabled = match.Started;
            pause.IsEnabled = earlier.IsEnabled = later.IsEnabled = match.Active;
            pause.Content = match.State == Match.Paused ? t("Продолжить", "Resume") : t("Пауза", "Pause");
        }

        UIElement ProfilePanel() {
            var list = new ComboBox { ItemsSource = preferences.Profiles.Select(p => p.Name).ToList(), SelectedIndex = preferences.Profiles.IndexOf(selected), MinWidth = 220, Margin = new Thickness(0, 0, 8, 6) };
            list.SelectionChanged += delegate { Select(preferences.Profiles[list.SelectedIndex]); };
            var remove = Press(t("Удалить", "Delete"), () => { preferences.Profiles.Remove(selected); Select(preferences.Profiles[0]); });
            remove.IsEnabled = preferences.Profiles.Count > 1;
            var name = new TextBox { Text = selected.Name, MinWidth = 220, Margin = new Thickness(0, 0, 8, 6) };
            var rename = Press(t("Переименовать", "Rename"), () => { if (Try(p => p.Name = name.Text)) Build(); else Refused(name); });
            return Rows(Row(list, Press(t("Новый", "New"), () => { var profile = NewProfile(); preferences.Profiles.Add(profile); Select(profile); }), remove,
                Press(t("Импорт…", "Import…"), Import), Press(t("Экспорт…", "Export…"), Export)), Row(name, rename));
        }

        UIElement ZonePanel() {
            var grid = new Grid();
            for (var column = 0; column < 6; column++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (var row = 0; row < 13; row++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions[5].Width = new GridLength(1, GridUnitType.Star);
            var headers = new[] { t("Зона", "Zone"), t("По записи", "Recorded"), t("Интервал, с", "Interval, s"), t("Заранее, с", "Lead, s"), t("Показ, с", "Shown, s"), t("Заметки, по одной в строке", "Notes, one a line") };
            for (var column = 0; column < 6; column++) Cell(grid, Caption(headers[column]), 0, column);
            for (var index = 0; index < 12; index++) {
                var zone = selected.Zones[index]; var i = index;
                var interval = Field("", text => Try(p => p.Zones[i].Interval = int.Parse(text)));
                // The field is disabled while its text is set, so Field doesn't apply what is only
                // shown; while the recorded timing is on, it stays disabled.
                Action show = () => { interval.IsEnabled = false; interval.Text = (zone.UseDefaultTiming ? StormTiming.Interval(zone, i) : zone.Interval).ToString(); interval.IsEnabled = !zone.UseDefaultTiming; };
                show();
                Cell(grid, Caption((index + 1).ToString()), index + 1, 0);
                Cell(grid, Toggle("", zone.UseDefaultTiming, on => { Try(p => p.Zones[i].UseDefaultTiming = on); show(); }), index + 1, 1);
                Cell(grid, interval, index + 1, 2);
                Cell(grid, Field(zone.Lead.ToString(), text => Try(p => p.Zones[i].Lead = int.Parse(text))), index + 1, 3);
                Cell(grid, Field(zone.Duration.ToString(), text => Try(p => p.Zones[i].Duration = int.Parse(text))), index + 1, 4);
                var notes = Field(string.Join(Environment.NewLine, zone.Notes), text => Try(p => p.Zones[i].Notes = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList()));
                notes.AcceptsReturn = true; notes.TextWrapping = TextWrapping.Wrap;
                Cell(grid, notes, index + 1, 5);
            }
            return Rows(Row(Caption(t("Автобус, с", "Bus, s")), Field(selected.BusSeconds.ToString(), text => Try(p => p.BusSeconds = int.Parse(text))),
                Caption(t("До первой зоны, с", "Before the first zone, s")), Field(selected.FirstZoneDelay.ToString(), text => Try(p => p.FirstZoneDelay = int.Parse(text)))), grid);
        }

        UIElement SettingsPanel() {
            var save = Press(t("Сохранить", "Save"), Save);
            save.IsEnabled = !preferences.Autosave;
            var scales = new[] { "80", "90", "100", "110", "125", "150" };
            bool autostart = false;
            try { autostart = Native.Autostart; } catch (Exception error) { Store.Log(error); }
            return Rows(
                Row(Caption(t("Язык", "Language")), Choice(new[] { "ru", "en" }, new[] { "Русский", "English" }, preferences.Language, value => { preferences.Language = value; Changed(); Build(); }),
                    Caption(t("Масштаб, %", "Scale, %")), Choice(scales, scales, preferences.Scale.ToString(), value => { preferences.Scale = int.Parse(value); Changed(); Build(); })),
                // Switching Autosave is written either way, so the choice itself survives a restart.
                Row(Toggle(t("Автосохранение", "Autosave"), preferences.Autosave, on => { preferences.Autosave = on; save.IsEnabled = !on; Save(); }), save),
                Row(Toggle(t("Запускать вместе с Windows", "Start with Windows"), autostart, on => { try { Native.Autostart = on; } catch (Exception error) { Store.Log(error); } })),
                Row(Caption(t("Лицензия действует до ", "Licence valid until ") + license.ToLocalTime().ToString("g", CultureInfo.GetCultureInfo(preferences.Language)))));
        }

        /// <summary>
        /// Preview and Cards hold the selected profile's OverlayOptions object itself, so every
        /// change is made to it in place; the tick re-renders showing cards with it.
        /// </summary>
        UIElement OverlayPanel() {
            var options = selected.Overlay;
            preview = new Preview(options, () => { preview.InvalidateVisual(); Changed(); });
            var screens = new[] { "" }.Concat(System.Windows.Forms.Screen.AllScreens.Select(screen => screen.DeviceName)).ToArray();
            var labels = screens.Select(name => name == "" ? t("основной", "primary") : name).ToArray();
            return Rows(preview,
                Row(Caption(t("Экран", "Screen")), Choice(screens, labels, options.Screen, name => Try(p => p.Overlay.Screen = name)),
                    Caption(t("Отступ, px (−1 — авто)", "Margin, px (−1 automatic)")), Field(options.Margin.ToString(), text => Try(p => p.Overlay.Margin = int.Parse(text)))),
                Row(Caption(t("Фон", "Background")), Field(options.Background, text => Try(p => p.Overlay.Background = text)),
                    Caption(t("Текст", "Text")), Field(options.Foreground, text => Try(p => p.Overlay.Foreground = text)),
                    Caption(t("Свечение", "Glow")), Field(options.GlowColor, text => Try(p => p.Overlay.GlowColor = text))),
                Row(Caption(t("Непрозрачность фона, %", "Background opacity, %")), Field(options.BackgroundAlpha.ToString(), text => Try(p => p.Overlay.BackgroundAlpha = int.Parse(text))),
                    Caption(t("текста, %", "text, %")), Field(options.ForegroundAlpha.ToString(), text => Try(p => p.Overlay.ForegroundAlpha = int.Parse(text))),
                    Caption(t("Сила свечения, %", "Glow power, %")), Field(options.GlowPower.ToString(), text => Try(p => p.Overlay.GlowPower = int.Parse(text)))),
                Row(Toggle(t("Рамка", "Border"), options.Border, on => Try(p => p.Overlay.Border = on)), Toggle(t("Свечение", "Glow"), options.Glow, on => Try(p => p.Overlay.Glow = on)),
                    Toggle(t("Анимация", "Animation"), options.Animate, on => Try(p => p.Overlay.Animate = on)),
                    Caption(t("Длительность, мс", "Duration, ms")), Field(options.AnimationMs.ToString(), text => Try(p => p.Overlay.AnimationMs = int.Parse(text)))));
        }

        UIElement AlertPanel() {
            var audio = selected.Audio;
            // Custom is offered once a custom sound is set.
            var count = audio.CustomBase64 == null ? 3 : 4;
            return Rows(
                Row(Toggle(t("Включён", "Enabled"), audio.Enabled, on => Try(p => p.Audio.Enabled = on)),
                    Caption(t("Громкость, %", "Volume, %")), Field(audio.Volume.ToString(), text => Try(p => p.Audio.Volume = int.Parse(text))),
                    Caption(t("Звук", "Sound")), Choice(new[] { "Signal", "Chime", "Pulse", "Custom" }.Take(count).ToArray(), new[] { t("Сигнал", "Signal"), t("Колокольчик", "Chime"), t("Пульс", "Pulse"), audio.CustomName }.Take(count).ToArray(), audio.Preset, preset => Try(p => p.Audio.Preset = preset))),
                // Test plays even while the alert is off, as an audition.
                Row(Press(t("Выбрать файл…", "Choose a file…"), ChooseSound), Press(t("Проверить", "Test"), () => { alertFailed = false; sounds.Play(selected.Audio, true); })));
        }

        void ChooseSound() {
            var dialog = new OpenFileDialog { Filter = t("Звук", "Sound") + " (*.wav;*.mp3;*.wma;*.m4a)|*.wav;*.mp3;*.wma;*.m4a" };
            if (dialog.ShowDialog(this) != true) return;
            var refused = t("Нужен файл WAV, MP3, WMA или M4A не больше 12 МБ.", "Choose a WAV, MP3, WMA or M4A file of at most 12 MB.");
            try {
                // The size is checked before the file is read, so an oversized one is never loaded.
                if (new FileInfo(dialog.FileName).Length > Store.AudioLimit) { MessageBox.Show(this, refused, Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var name = Path.GetFileName(dialog.FileName); var data = Convert.ToBase64String(File.ReadAllBytes(dialog.FileName));
                if (Try(p => { p.Audio.CustomName = name; p.Audio.CustomBase64 = data; p.Audio.Preset = "Custom"; })) Build();
                else MessageBox.Show(this, refused, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            } catch (Exception error) {
                Store.Log(error);
                MessageBox.Show(this, t("Файл не читается.", "The file can't be read."), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void Select(Profile profile) {
            selected = profile; preferences.Selected = profile.Id;
            ApplyKeys(); Changed(); Build();
        }

        /// <summary>
        /// Applies a change to a copy of the selected profile first: settings.json must never hold
        /// a profile that Store.Valid refuses, or Store.Recover drops every profile at the next
        /// start.
        /// </summary>
        bool Try(Action<Profile> change) {
            var copy = Store.Clone(selected); change(copy);
            if (!Store.Valid(copy)) return false;
            change(selected); preview.InvalidateVisual(); Changed(); return true;
        }

        void Changed() { if (preferences.Autosave) Save(); }

        void Save() {
            try { Store.Write(Store.SettingsPath, preferences); } catch (Exception error) { Store.Log(error); }
        }

        void WriteMatch() {
            try { Store.Write(Store.MatchPath, match); } catch (Exception error) { Store.Log(error); }
        }

        void Import() {
            var dialog = new OpenFileDialog { Filter = t("Профиль", "Profile") + " (*.zoneprofile)|*.zoneprofile" };
            if (dialog.ShowDialog(this) != true) return;
            try {
                var profile = Store.Import(dialog.FileName);
                // A profile imported twice stays beside the first copy instead of sharing its Id.
                if (preferences.Profiles.Any(p => p.Id == profile.Id)) profile.Id = Guid.NewGuid().ToString("N");
                preferences.Profiles.Add(profile); Select(profile);
            } catch (Exception error) {
                Store.Log(error);
                MessageBox.Show(this, t("Файл не читается или изменён после экспорта.", "The file can't be read or was changed after export."), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void Export() {
            var dialog = new SaveFileDialog { Filter = t("Профиль", "Profile") + " (*.zoneprofile)|*.zoneprofile", DefaultExt = ".zoneprofile" };
            if (dialog.ShowDialog(this) != true) return;
            try { Store.Export(dialog.FileName, selected); } catch (Exception error) {
                Store.Log(error);
                MessageBox.Show(this, t("Не удалось записать файл.", "Could not write the file."), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        Expander Section(string header, UIElement content) => new Expander { Header = header, Content = content, IsExpanded = true, Margin = new Thickness(0, 0, 0, 14) };

        static StackPanel Rows(params UIElement[] rows) {
            var panel = new StackPanel { Margin = new Thickness(4, 8, 0, 0) };
            foreach (var row in rows) panel.Children.Add(row);
            return panel;
        }

        static WrapPanel Row(params UIElement[] items) {
            var panel = new WrapPanel();
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        static void Cell(Grid grid, UIElement element, int row, int column) {
            Grid.SetRow(element, row); Grid.SetColumn(element, column); grid.Children.Add(element);
        }

        static TextBlock Caption(string text) => new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) };

        static Button Press(string text, Action click) {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 6) };
            button.Click += delegate { click(); };
            return button;
        }

        /// <summary>
        /// The theme doesn't restyle CheckBox, whose default text is black, so it takes the
        /// theme's window text colour.
        /// </summary>
        static CheckBox Toggle(string text, bool value, Action<bool> changed) {
            var box = new CheckBox { Content = text, IsChecked = value, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 6) };
            box.SetResourceReference(Control.ForegroundProperty, SystemColors.WindowTextBrushKey);
            box.Click += delegate { changed(box.IsChecked == true); };
            return box;
        }

        static ComboBox Choice(string[] values, string[] labels, string value, Action<string> chosen) {
            var box = new ComboBox { ItemsSource = labels, SelectedIndex = Array.IndexOf(values, value), MinWidth = 80, Margin = new Thickness(0, 0, 12, 6) };
            box.SelectionChanged += delegate { chosen(values[box.SelectedIndex]); };
            return box;
        }

        /// <summary>
        /// A field that applies its text on every edit while it is enabled; apply returns false,
        /// or throws on text that isn't a number, when the value isn't kept.
        /// </summary>
        TextBox Field(string text, Func<string, bool> apply) {
            var box = new TextBox { Text = text, MinWidth = 64, Margin = new Thickness(0, 0, 8, 6) };
            box.TextChanged += delegate {
                if (!box.IsEnabled) return;
                bool kept;
                try { kept = apply(box.Text); } catch (FormatException) { kept = false; } catch (OverflowException) { kept = false; }
                if (kept) { box.ClearValue(Control.BorderBrushProperty); box.ToolTip = null; } else Refused(box);
            };
            return box;
        }

        void Refused(TextBox box) {
            box.BorderBrush = Brushes.OrangeRed;
            box.ToolTip = t("Не сохранено: недопустимое значение.", "Not saved: the value isn't allowed.");
        }
    }
}
