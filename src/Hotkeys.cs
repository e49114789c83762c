/*
 * Parses text such as "Ctrl+Shift+F8" into a virtual-key code and modifier set, and registers up
 * to three such bindings as system-wide hotkeys on one window. Hotkeys hooks the window's message
 * loop, registers slot n under id 100+n, and calls the command with the slot index when a hotkey
 * message arrives. Apply clears all three slots before setting them, so bindings that swap keys
 * between slots do not clash with each other. Binding.Held polls the live keyboard state,
 * separately from any registered hotkey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Interop;

namespace ZoneHelper {
    internal sealed class Binding {
        public int KeyCode { get; private set; }
        public ModifierKeys Modifiers { get; private set; }
        /// <summary>
        /// Returns null for blank text, meaning no hotkey; the last '+'-separated part is the key
        /// and every earlier part must be Ctrl, Alt or Shift in any letter case, otherwise
        /// FormatException.
        /// </summary>
        public static Binding Parse(string text) {
            if (String.IsNullOrWhiteSpace(text)) return null;
            var parts = text.Split('+');
            Key key;
            // Enum.TryParse also takes a number as the enum's value, so "Ctrl+1" would bind Key.Cancel;
            // only a key's name is taken.
            if (!Enum.GetNames(typeof(Key)).Contains(parts[parts.Length - 1].Trim(), StringComparer.OrdinalIgnoreCase) || !Enum.TryParse(parts[parts.Length - 1], true, out key)) throw new FormatException("Invalid hotkey");
            ModifierKeys modifiers = ModifierKeys.None;
            foreach (var part in parts.Take(parts.Length - 1))
                switch (part.ToUpperInvariant()) {
                    case "CTRL": modifiers |= ModifierKeys.Control; break;
                    case "ALT": modifiers |= ModifierKeys.Alt; break;
                    case "SHIFT": modifiers |= ModifierKeys.Shift; break;
                    default: throw new FormatException("Unsupported modifier");
                }
            var code = KeyInterop.VirtualKeyFromKey(key);
            // Rejects no virtual key (0), 123 (F12), Shift, Control and Alt (16 to 18) with their
            // left and right forms (160 to 165), and the Windows keys (91, 92).
            if (code == 0 || code == 123 || (code >= 16 && code <= 18) || (code >= 160 && code <= 165) || code == 91 || code == 92) throw new FormatException("Reserved hotkey");
            return new Binding { KeyCode = code, Modifiers = modifiers };
        }
        /// <summary>
        /// True only while the key and each required modifier are down right now (0x10 Shift, 0x11
        /// Control, 0x12 Alt); extra held modifiers do not make it false.
        /// </summary>
        public bool Held => Native.Down(KeyCode) && ((Modifiers & ModifierKeys.Control) == 0 || Native.Down(0x11))
            && ((Modifiers & ModifierKeys.Alt) == 0 || Native.Down(0x12)) && ((Modifiers & ModifierKeys.Shift) == 0 || Native.Down(0x10));
    }

    internal sealed class Hotkeys : IDisposable {
        readonly HwndSource source;
        readonly Action<int> command;
        /// <summary>
        /// Slot-indexed: active holds the registered binding and values the text it came from; slot
        /// 2 is exposed as Reset.
        /// </summary>
        readonly Binding[] active = new Binding[3];
        readonly string[] values = new string[3];
        public Hotkeys(HwndSource source, Action<int> command) {
            this.source = source;
            this.command = command;
            source.AddHook(Receive);
        }
        public Binding Reset => active[2];
        /// <summary>
        /// Returns true if the slot ends up holding the binding for text (or cleared, for blank
        /// text), false if another slot already uses the same combination or Windows refuses it;
        /// after a refusal it re-registers the previous binding and empties the slot if that also
        /// fails. Parse runs first, so malformed text throws before anything changes.
        /// </summary>
        public bool Set(int index, string text) {
            var binding = Binding.Parse(text);
            // Same text as the current registration is a no-op, so reapplying unchanged settings
            // does not unregister and re-register.
            if (String.Equals(values[index], text, StringComparison.OrdinalIgnoreCase) && active[index] != null) return true;
            if (binding != null && active.Any(b => b != null && !ReferenceEquals(b, active[index]) && b.KeyCode == binding.KeyCode && b.Modifiers == binding.Modifiers)) return false;
            if (active[index] != null) Native.UnregisterHotKey(source.Handle, 100 + index);
            if (binding != null && !Register(index, binding)) {
                if (active[index] != null && !Register(index, active[index])) active[index] = null;
                return false;
            }
            active[index] = binding;
            values[index] = text;
            return true;
        }
        public List<int> Apply(string[] keys) {
            // Clearing every slot first frees all combinations, so the duplicate check only sees
            // slots already set in this pass; swapping "F8" and "F9" between slots 0 and 1 would
            // otherwise fail on slot 0.
            for (var index = 0; index < 3; index++) Set(index, "");
            var failures = new List<int>();
            for (var index = 0; index < 3; index++)
                try { if (!Set(index, keys[index])) failures.Add(index); }
                catch (Exception error) { Store.Log(error); failures.Add(index); }
            return failures;
        }
        /// <summary>
        /// 0x4000 is MOD_NOREPEAT, so holding the keys fires once; WPF's Alt, Control and Shift
        /// values (1, 2, 4) equal the Win32 MOD_ flags, so the cast passes them through.
        /// </summary>
        bool Register(int index, Binding binding) => Native.RegisterHotKey(source.Handle, 100 + index, 0x4000 | (uint) binding.Modifiers, (uint) binding.KeyCode);
        IntPtr Receive(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
            int index = unchecked((int) wParam.ToInt64()) - 100;
            // 786 is WM_HOTKEY; wParam carries the id given to RegisterHotKey, so subtracting 100
            // recovers the slot. Other messages pass through unhandled.
            if (message == 786 && index >= 0 && index < 3) { command(index); handled = true; }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Skips unregistering once the window source is disposed and its handle is gone.
        /// </summary>
        public void Dispose() {
            if (source.IsDisposed) return;
            for (int index = 0; index < 3; index++) Native.UnregisterHotKey(source.Handle, 100 + index);
            source.RemoveHook(Receive);
        }
    }
}
