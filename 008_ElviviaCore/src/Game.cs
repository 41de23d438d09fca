using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Elvivia.Core;

public sealed class PoeWindow {
    public IntPtr Hwnd;
    public uint Pid;
    public long Started;
    public string Title = "";
    public string Label => (Title == "" ? "Path of Exile" : Title) + " · PID " + Pid;
    public override string ToString() => Label;
}

public static class Game {
    public static bool IsPoeProcess(string name) =>
        name.Equals("PathOfExile.exe", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("PathOfExileSteam.exe", StringComparison.OrdinalIgnoreCase);

    public static List<PoeWindow> ListPoeWindows() {
        var found = new List<PoeWindow>();
        var names = new Dictionary<uint, string>();
        Win32.EnumWindows((hwnd, _) => {
            // Only visible windows with no owner are listed, so owned popups and dialogs of the
            // game process are skipped.
            if (!Win32.IsWindowVisible(hwnd) || Win32.GetWindow(hwnd, 4) != IntPtr.Zero) return true;
            Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            // A process usually has several top-level windows, so each PID's name is looked up
            // once per scan and cached.
            if (!names.TryGetValue(pid, out var n)) names[pid] = n = Win32.ProcessName(pid);
            if (!IsPoeProcess(n)) return true;
            long started = Win32.ProcessStartTicks(pid);
            if (started == 0) return true; // could query name but not start time: reject
            found.Add(new PoeWindow { Hwnd = hwnd, Pid = pid, Started = started,
                Title = Win32.WindowText(hwnd).Replace("\r", " ").Replace("\n", " ") });
            return true;
        }, IntPtr.Zero);
        return found;
    }

    public static bool IsValid(PoeWindow? w) {
        if (w == null || w.Hwnd == IntPtr.Zero || w.Pid == 0 || w.Started == 0) return false;
        try {
            if (!Win32.IsWindow(w.Hwnd)) return false;
            Win32.GetWindowThreadProcessId(w.Hwnd, out uint pid);
            // Identity is PID plus process start time. A recycled PID or handle belonging to a
            // newer process fails here even if it is also a game process.
            return pid == w.Pid && Win32.ProcessStartTicks(pid) == w.Started &&
                   IsPoeProcess(Win32.ProcessName(pid));
        } catch { return false; }
    }

    public static bool IsForeground(IntPtr hwnd) => hwnd != IntPtr.Zero && Win32.GetForegroundWindow() == hwnd;

    public static bool CursorInside(IntPtr hwnd) {
        if (!Win32.GetClientRect(hwnd, out var rc)) return false;
        Win32.POINT o = default;
        Win32.ClientToScreen(hwnd, ref o);
        Win32.GetCursorPos(out var p);
        // GetClientRect always reports origin 0,0, so Right and Bottom are the width and height.
        // With a client origin of (100,50) and size 800x600, X must be in [100,900) and Y in
        // [50,650).
        return p.X >= o.X && p.Y >= o.Y && p.X < o.X + rc.Right && p.Y < o.Y + rc.Bottom;
    }

    public static void Activate(IntPtr hwnd) {
        if (!RuntimeLicense.Allowed) return;
        // A minimized window is restored first; bringing it to the front alone leaves it iconic.
        if (Win32.IsIconic(hwnd)) Win32.ShowWindow(hwnd, 9); // SW_RESTORE
        Win32.SetForegroundWindow(hwnd);
    }
}

public sealed class Ini {
    public string Path { get; }
    public Ini(string path) { Path = path; }

    public string Read(string section, string key, string fallback = "") {
        var sb = new StringBuilder(4096);
        // The "\x01" default tells a missing key apart from a key stored as an empty string.
        // Values longer than the 4096-char buffer come back truncated.
        Win32.GetPrivateProfileString(section, key, "\x01", sb, (uint)sb.Capacity, Path);
        var s = sb.ToString();
        return s == "\x01" ? fallback : s;
    }

    public int ReadInt(string section, string key, int fallback) =>
        int.TryParse(Read(section, key, ""), out var v) ? v : fallback;

    public void Write(string section, string key, string value) {
        if (!Win32.WritePrivateProfileString(section, key, value, Path))
            throw new System.IO.IOException("無法寫入設定檔（" + Marshal.GetLastWin32Error() + "）");
    }

    /// All-or-nothing multi-key write: all keys land in a staging copy, which is
    /// then swapped into place (ReplaceFile on NTFS) - a crash or lock-out
    /// mid-save leaves the last consistent file, never a mix of old and new values.
    public void WriteBatch(System.Collections.Generic.IEnumerable<(string Section, string Key, string Value)> items, string tag = "all-settings") {
        // The tag is part of the staging name, so batches with different tags do not share a temp
        // file.
        string tmp = Path + "." + tag + ".tmp";
        try {
            // Copying the current file keeps keys this batch does not touch. With no current file,
            // a temp left by an earlier failed run is removed so its values cannot leak in.
            if (System.IO.File.Exists(Path)) System.IO.File.Copy(Path, tmp, true);
            else if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);
            foreach (var (section, key, value) in items)
                if (!Win32.WritePrivateProfileString(section, key, value, tmp))
                    throw new System.IO.IOException("無法寫入設定檔");
            // File.Move cannot overwrite, so Replace is used whenever the target already exists.
            if (System.IO.File.Exists(Path)) System.IO.File.Replace(tmp, Path, null);
            else System.IO.File.Move(tmp, Path);
        } catch {
            try { System.IO.File.Delete(tmp); } catch { }
            // The bare rethrow keeps the original exception after the staging file has been
            // discarded.
            throw;
        }
    }
}

/// SendInput-based output: keys are sent as scancode events and mouse buttons
/// as mouse input events.
public static class Keys {
    const uint KEYEVENTF_EXTENDEDKEY = 1u;
    const uint KEYEVENTF_KEYUP = 2u;
    const uint KEYEVENTF_SCANCODE = 8u;

    static readonly Dictionary<string, int> named = new(StringComparer.OrdinalIgnoreCase) {
        ["Space"] = 0x20, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Escape"] = 0x1B, ["Esc"] = 0x1B,
        ["Backspace"] = 0x08, ["BS"] = 0x08, ["Insert"] = 0x2D, ["Ins"] = 0x2D, ["Delete"] = 0x2E,
        ["Del"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23, ["PgUp"] = 0x21, ["PgDn"] = 0x22,
        ["Up"] = 0x26, ["Down"] = 0x28, ["Left"] = 0x25, ["Right"] = 0x27, ["CapsLock"] = 0x14,
        ["ScrollLock"] = 0x91, ["NumLock"] = 0x90, ["Pause"] = 0x13, ["PrintScreen"] = 0x2C,
        ["AppsKey"] = 0x5D, ["NumpadMult"] = 0x6A, ["NumpadAdd"] = 0x6B, ["NumpadSub"] = 0x6D,
        ["NumpadDot"] = 0x6E, ["NumpadDiv"] = 0x6F,
    };

    /// <summary>
    /// This order decides which alias Name returns for a shared code: Escape rather than Esc,
    /// Delete rather than Del.
    /// </summary>
    static readonly string[] preferred = {
        "Space", "Tab", "Enter", "Escape", "Backspace", "Insert", "Delete", "Home", "End", "PgUp",
        "PgDn", "Up", "Down", "Left", "Right", "CapsLock", "ScrollLock", "NumLock", "Pause",
        "PrintScreen", "AppsKey", "NumpadMult", "NumpadAdd", "NumpadSub", "NumpadDot", "NumpadDiv",
    };

    /// <summary>
    /// These need KEYEVENTF_EXTENDEDKEY when sent by scancode. Without it, Insert, Home, the arrows
    /// and the rest arrive as their numpad twins.
    /// </summary>
    static readonly HashSet<int> extended = new() {
        0x2D, 0x2E, 0x24, 0x23, 0x21, 0x22, 0x26, 0x28, 0x25, 0x27, 0x6F, 0x5D, 0x2C,
    };

    public static int Vk(string name) {
        if (string.IsNullOrEmpty(name)) return 0;
        if (name.Length == 1) {
            char c = char.ToUpperInvariant(name[0]);
            // For letters and digits the virtual-key code equals the uppercase character, so "a"
            // gives 0x41.
            return (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') ? c : 0;
        }

        if (named.TryGetValue(name, out int vk)) return vk;
        // F1..F24 map to 0x70..0x87, e.g. "F5" gives 0x74. "F0" and "F25" yield 0. A bare "F" was
        // already taken as the letter above.
        if (name[0] is 'F' or 'f' && int.TryParse(name.Substring(1), out int f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        // Numpad0..Numpad9 map to 0x60..0x69, e.g. "Numpad7" gives 0x67. NumpadAdd and the other
        // operator keys were resolved by the table above.
        if (name.StartsWith("Numpad", StringComparison.OrdinalIgnoreCase) && name.Length == 7 && char.IsDigit(name[6]))
            return 0x60 + (name[6] - '0');
        return 0;
    }

    public static string Name(int vk) {
        if (vk is >= 0x41 and <= 0x5A) return ((char)vk).ToString();
        if (vk is >= 0x30 and <= 0x39) return ((char)vk).ToString();
        // Inverse of the F-key mapping: 0x74 gives "F5".
        if (vk is >= 0x70 and <= 0x87) return "F" + (vk - 0x6F);
        if (vk is >= 0x60 and <= 0x69) return "Numpad" + (vk - 0x60);
        foreach (string n in preferred)
            if (named[n] == vk) return n;
        // An empty result means the code has no name; Canonical and the hook treat that as "no
        // key".
        return "";
    }

    /// Canonical "^!+base"; throws if invalid.
    public static string Canonical(string raw, bool allowModifiers = false) {
        raw = (raw ?? "").Trim();
        if (raw == "") {
            if (allowModifiers) return "";
            throw new ArgumentException("輸出請使用單一按鍵");
        }

        int i = 0;
        while (i < raw.Length && "^!+".IndexOf(raw[i]) >= 0) i++;
        string mods = raw.Substring(0, i);
        string baseKey = raw.Substring(i);
        // Only letters and digits are accepted as the base, so symbol keys cannot be configured.
        if (baseKey == "" || !baseKey.All(char.IsLetterOrDigit))
            throw new ArgumentException("按鍵格式無效：" + raw);
        if (!allowModifiers && mods != "") throw new ArgumentException("輸出請使用單一按鍵：" + raw);
        foreach (char m in "^!+")
            if (mods.Count(c => c == m) > 1) throw new ArgumentException("重複的修飾鍵：" + raw);
        int vk = Vk(baseKey);
        if (vk == 0) throw new ArgumentException("無法辨識鍵盤按鍵：" + raw);
        // Round-tripping through Vk and Name normalizes aliases and case, and modifiers are
        // re-emitted in ^!+ order. For example, "+^A" becomes "^+a" and "esc" becomes "Escape".
        string n = Name(vk);
        if (n.Length == 1) n = n.ToLowerInvariant();
        return (mods.Contains('^') ? "^" : "") + (mods.Contains('!') ? "!" : "") + (mods.Contains('+') ? "+" : "") + n;
    }

    public sealed class Parsed {
        public bool Ctrl, Alt, Shift;
        public string Base = "";
        public int Vk;
    }

    /// <summary>
    /// No validation is done here; an unknown base leaves Vk at 0.
    /// </summary>
    public static Parsed Parse(string key) {
        var p = new Parsed();
        int i = 0;
        while (i < key.Length && "^!+".IndexOf(key[i]) >= 0) {
            if (key[i] == '^') p.Ctrl = true;
            else if (key[i] == '!') p.Alt = true;
            else p.Shift = true;
            i++;
        }

        p.Base = key.Substring(i);
        p.Vk = Vk(p.Base);
        return p;
    }

    public static string Display(string key) {
        if (string.IsNullOrEmpty(key)) return "";
        var p = Parse(key);
        // "^+a" displays as "Ctrl+Shift+A".
        string b = p.Base.Length == 1 ? p.Base.ToUpperInvariant() : p.Base;
        return (p.Ctrl ? "Ctrl+" : "") + (p.Alt ? "Alt+" : "") + (p.Shift ? "Shift+" : "") + b;
    }

    public static bool KeyEvent(int vk, bool down) {
        uint scan = Win32.MapVirtualKey((uint)vk, 0);
        // A key with no scancode mapping is not sent at all.
        if (scan == 0) return false;
        var input = new Win32.INPUT { type = Win32.INPUT_KEYBOARD };
        input.u.ki = new Win32.KEYBDINPUT {
            wVk = 0,
            wScan = (ushort)scan,
            dwFlags = KEYEVENTF_SCANCODE | (down ? 0u : KEYEVENTF_KEYUP) |
                      (extended.Contains(vk) ? KEYEVENTF_EXTENDEDKEY : 0u),
        };
        // SendInput returns the number of events inserted, so 1 means the event was accepted.
        return Win32.SendInput(1, new[] { input }, Marshal.SizeOf<Win32.INPUT>()) == 1;
    }

    public static bool MouseEvent(MouseButton button, bool down) {
        uint flags = button switch {
            MouseButton.Left => down ? Win32.MOUSEEVENTF_LEFTDOWN : Win32.MOUSEEVENTF_LEFTUP,
            MouseButton.Right => down ? Win32.MOUSEEVENTF_RIGHTDOWN : Win32.MOUSEEVENTF_RIGHTUP,
            _ => down ? Win32.MOUSEEVENTF_MIDDLEDOWN : Win32.MOUSEEVENTF_MIDDLEUP,
        };
        var input = new Win32.INPUT { type = Win32.INPUT_MOUSE };
        input.u.mi = new Win32.MOUSEINPUT { dwFlags = flags };
        return Win32.SendInput(1, new[] { input }, Marshal.SizeOf<Win32.INPUT>()) == 1;
    }
}

/// Captures all physical keyboard/mouse input (even while a different window,
/// e.g. the game, is focused) and fires global hotkeys without the configure
/// window being focused.
public sealed class InputHook : IDisposable {
    /// <summary>
    /// The delegates are kept in fields so they stay alive while the native hooks call into them.
    /// </summary>
    readonly Win32.HookProc keyProc, mouseProc;
    IntPtr keyHook, mouseHook;
    /// <summary>
    /// Indexed by virtual-key code. Mouse buttons use 1, 2 and 4 (VK_LBUTTON, VK_RBUTTON,
    /// VK_MBUTTON).
    /// </summary>
    readonly bool[] physical = new bool[256];
    readonly Dictionary<string, Action> hotkeys = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<int> swallowUp = new();
    public event Action<int>? PhysicalKeyDown;
    /// Raw key events: vk, isDown, isUp, isInjected (any integrity level), isExtended.
    public event Action<int, bool, bool, bool, bool>? RawKey;
    public event Action? PhysicalMouseMove;
    /// <summary>
    /// Hotkeys stay inert until the owner supplies a predicate.
    /// </summary>
    public Func<bool> HotkeysAllowed = () => false;

    public InputHook() {
        keyProc = KeyCallback;
        mouseProc = MouseCallback;
        IntPtr m = Win32.GetModuleHandle(null);
        keyHook = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, keyProc, m, 0);
        mouseHook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, mouseProc, m, 0);
        // Failure is only logged. A missing hook leaves its part of the state permanently up and
        // its hotkeys silent.
        if (keyHook == IntPtr.Zero || mouseHook == IntPtr.Zero)
            Log.Warn("按鍵", $"無法安裝鍵盤／滑鼠攔截（錯誤 {Marshal.GetLastWin32Error()}），快捷鍵可能失效");
    }

    public bool IsDown(int vk) => vk > 0 && vk < 256 && physical[vk];
    public bool IsDown(MouseButton b) => physical[b == MouseButton.Right ? 2 : b == MouseButton.Left ? 1 : 4];
    public bool AnyModifierDown =>
        physical[0xA0] || physical[0xA1] || physical[0xA2] || physical[0xA3] ||
        physical[0xA4] || physical[0xA5] || physical[0x5B] || physical[0x5C];

    public void SetHotkeys(IEnumerable<(string Key, Action Action)> items) {
        hotkeys.Clear();
        foreach (var (key, act) in items) {
            if (string.IsNullOrEmpty(key)) continue;
            // Keys are canonicalized so they match the combo string built in KeyCallback. A
            // duplicate key keeps the last action.
            hotkeys[Keys.Canonical(key, allowModifiers: true)] = act;
        }
    }

    /// Wait (bounded) until the physical key and all modifiers are up.
    public async System.Threading.Tasks.Task WaitRelease(string key) {
        var p = Keys.Parse(key);
        // The wait is capped at 150 × 20 ms, about 3 s, then returns even if keys are still held.
        for (int i = 0; i < 150 && (IsDown(p.Vk) || AnyModifierDown); i++)
            await System.Threading.Tasks.Task.Delay(20);
    }

    nint KeyCallback(int code, nint wParam, nint lParam) {
        if (code >= 0) {
            var k = Marshal.PtrToStructure<Win32.KBDLLHOOKSTRUCT>(lParam);
            int msg = (int)wParam;
            bool down = msg is Win32.WM_KEYDOWN or Win32.WM_SYSKEYDOWN;
            bool up = msg is Win32.WM_KEYUP or Win32.WM_SYSKEYUP;
            bool injected = (k.flags & Win32.LLKHF_INJECTED) != 0;
            int vk = unchecked((int)k.vkCode);
            // Subscriber exceptions are swallowed so the hook always returns. Code past this point
            // must not throw into the system hook chain.
            try { RawKey?.Invoke(vk, down, up, (k.flags & (Win32.LLKHF_INJECTED | Win32.LLKHF_LOWER_IL_INJECTED)) != 0, (k.flags & Win32.LLKHF_EXTENDED) != 0); } catch { }

            // Track physical keyboard state only.
            if (!injected && vk < 256) {
                if (down) physical[vk] = true;
                if (up) physical[vk] = false;
                // generic modifier flags track the sided ones
                if (vk is 0xA0 or 0xA1) physical[0x10] = physical[0xA0] || physical[0xA1];
                if (vk is 0xA2 or 0xA3) physical[0x11] = physical[0xA2] || physical[0xA3];
                if (vk is 0xA4 or 0xA5) physical[0x12] = physical[0xA4] || physical[0xA5];
            }

            // Returning nonzero blocks the event. This drops only the release whose press was
            // swallowed as a hotkey.
            if (!injected && up && swallowUp.Remove(vk)) return (IntPtr)1;

            if (!injected && down) {
                try { PhysicalKeyDown?.Invoke(vk); } catch { }

                if (hotkeys.Count > 0) {
                    string bk = Keys.Name(vk);
                    // Hotkeys are stored canonical: single letters and digits lowercase.
                    if (bk.Length == 1) bk = bk.ToLowerInvariant();
                    if (bk != "") {
                        // Only the sided Ctrl, Alt and Shift codes count. The Win keys are
                        // ignored, so Win+A still matches "a".
                        bool c = physical[0xA2] || physical[0xA3], al = physical[0xA4] || physical[0xA5], s = physical[0xA1] || physical[0xA0];
                        string combo = (c ? "^" : "") + (al ? "!" : "") + (s ? "+" : "") + bk;
                        if (hotkeys.TryGetValue(combo, out var act)) {
                            bool allowed = false;
                            try { allowed = HotkeysAllowed(); } catch { }
                            if (allowed) {
                                // Swallow it so it does not leak to the game, and
                                // its key-up too so the game never sees a stray release.
                                swallowUp.Add(vk);
                                // The action is queued to the UI thread so the hook returns
                                // without waiting on it. With no Application, the key is still
                                // swallowed.
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(act);
                                return (IntPtr)1;
                            }
                        }
                    }
                }
            }
        }
        return Win32.CallNextHookEx(keyHook, code, wParam, lParam);
    }

    nint MouseCallback(int code, nint wParam, nint lParam) {
        if (code >= 0) {
            var m = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(lParam);
            // Injected mouse events, including this program's own clicks, never change the tracked
            // button state.
            bool injected = (m.flags & Win32.LLMHF_INJECTED) != 0;
            if (!injected) {
                switch ((int)wParam) {
                    case Win32.WM_LBUTTONDOWN: physical[1] = true; break;
                    case Win32.WM_LBUTTONUP: physical[1] = false; break;
                    case Win32.WM_RBUTTONDOWN: physical[2] = true; break;
                    case Win32.WM_RBUTTONUP: physical[2] = false; break;
                    case Win32.WM_MBUTTONDOWN: physical[4] = true; break;
                    case Win32.WM_MBUTTONUP: physical[4] = false; break;
                    case Win32.WM_MOUSEMOVE:
                        try { PhysicalMouseMove?.Invoke(); } catch { }
                        break;
                }
            }
        }
        return Win32.CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    public void Dispose() {
        if (keyHook != IntPtr.Zero) Win32.UnhookWindowsHookEx(keyHook);
        if (mouseHook != IntPtr.Zero) Win32.UnhookWindowsHookEx(mouseHook);
        // Zeroing the handles makes a second Dispose a no-op.
        keyHook = mouseHook = IntPtr.Zero;
    }
}

public sealed class LicenseStatus
{
    public bool Valid;
    public string Name = "";
    public string Remaining = "";
    public string Message = "";
    public string Type = "";
    public string ExpiresDate = "";
    public string Warning = "";
    public string StatusText
    {
        get
        {
            string s = Name;
            // Lifetime plans never show an expiry.
            if (Type != "lifetime" && ExpiresDate != "") s += $"（到期 {ExpiresDate}）";
            if (Warning != "") s += (s != "" ? "；" : "") + Warning;
            return s != "" ? s : Message;
        }
    }
    public static LicenseStatus Current()
    {
        var s = RuntimeLicense.Snapshot;
        if (s == null) return new LicenseStatus { Message = "雲端授權尚未驗證" };
        string plan = s.Plan == "trial" ? "24 小時試用" : s.Plan == "week" ? "週卡" :
            s.Plan == "month" ? "月卡" : s.Plan == "quarter" ? "季卡" :
            s.Plan == "lifetime" ? "終身使用" : "雲端授權";
        // Valid needs both the snapshot and the runtime gate to allow use.
        var result = new LicenseStatus { Valid = s.Allowed && RuntimeLicense.Allowed, Name = plan, Type = s.Plan, Message = s.Message };
        result.ExpiresDate = s.LicenseExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
        // The message is shown as a warning unless the licence is both allowed and in the Active
        // phase.
        result.Warning = s.Allowed && s.Phase == Elvivia.CloudLicense.LicensePhase.Active ? "" : s.Message;
        return result;
    }
}
