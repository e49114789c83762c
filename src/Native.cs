/*
 * Thin wrappers over Win32 and WinForms calls: hotkey registration, asynchronous key polling,
 * window placement, per-monitor DPI, a clock, and the per-user Run registry entry for autostart.
 * Now derives wall time from a monotonic tick count paired with the UTC clock when the class is
 * initialized, so later changes to the system clock do not move it.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZoneHelper {
    internal static class Native {
        public struct ScreenPoint { public int X, Y; public ScreenPoint(int x, int y) { X = x; Y = y; } }
        public struct ScreenRect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Paired with TicksAtStart when the class is first used; Now adds elapsed milliseconds, so
        /// 2,500 ticks later it is WallAtStart plus 2.5 seconds. Counts seconds from DateTime's
        /// zero point, not the Unix epoch.
        /// </summary>
        static readonly double WallAtStart = DateTime.UtcNow.Ticks / (double) TimeSpan.TicksPerSecond;
        static readonly ulong TicksAtStart = GetTickCount64();

        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        [DllImport("kernel32.dll")] static extern bool QueryUnbiasedInterruptTime(out ulong time);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)] public static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(ScreenPoint point, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(ScreenPoint point);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr window, out ScreenRect bounds);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);

        public static double Now => WallAtStart + (GetTickCount64() - TicksAtStart) / 1000.0;
        /// <summary>
        /// GetTickCount64 includes time asleep and the unbiased interrupt time (100 ns units) does
        /// not, so the difference in seconds approximates total suspended time; 0 if the query
        /// fails.
        /// </summary>
        public static double SleepOffset => QueryUnbiasedInterruptTime(out var time)
            ? GetTickCount64() / 1000.0 - time / 10000000.0 : 0;
        /// <summary>
        /// The high bit of GetAsyncKeyState is set while the key is down at the moment of the call.
        /// </summary>
        public static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
        /// <summary>
        /// Falls back to the primary screen when no screen has that device name, for example after
        /// a monitor is unplugged or for null.
        /// </summary>
        public static Screen Screen(string name) => System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == name) ?? System.Windows.Forms.Screen.PrimaryScreen;
        public static double MonitorScale(Screen screen) {
            var bounds = screen.Bounds;
            // Finds the monitor at the screen's centre (2 is MONITOR_DEFAULTTONEAREST) and reads
            // its effective DPI (type 0); 96 DPI is scale 1, so 144 gives 1.5, and any failure
            // returns 1.
            return GetDpiForMonitor(MonitorFromPoint(new ScreenPoint(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2), 2), 0, out var x, out _) == 0 ? x / 96.0 : 1;
        }
        public static bool Autostart {
            get {
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    return run != null && Equals(run.GetValue("FortniteZoneHelper"), StartupCommand);
            }
            set {
                using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                    if (value) run.SetValue("FortniteZoneHelper", StartupCommand);
                    else run.DeleteValue("FortniteZoneHelper", false);
                }
            }
        }
        static string StartupCommand => "\"" + System.Windows.Forms.Application.ExecutablePath + "\"";
}
}
