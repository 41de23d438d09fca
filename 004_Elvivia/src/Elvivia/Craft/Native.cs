using System;
using System.Runtime.InteropServices;

namespace Elvivia.Craft;

/// <summary>
/// The Windows input and window calls of the craft loop.
/// </summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)] internal struct Point { internal int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseInput { internal int Dx, Dy; internal uint Data, Flags, Time; internal IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyInput { internal ushort Key, Scan; internal uint Flags, Time; internal IntPtr Extra; }
    [StructLayout(LayoutKind.Explicit)] private struct Input { [FieldOffset(0)] internal uint Type; [FieldOffset(8)] internal MouseInput Mouse; [FieldOffset(8)] internal KeyInput Key; }
    private const uint InputMouse = 0, InputKeyboard = 1, KeyUp = 0x0002;
    internal const uint LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010;

    [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")] private static extern IntPtr SetThreadDpiAwareness(IntPtr context);
    [DllImport("user32.dll")] internal static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(IntPtr window, ref Point point);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// Per-monitor awareness for this thread, so client pixels map to screen pixels one to one.
    /// Systems older than Windows 10 1607 lack the call and keep the process setting.
    /// </summary>
    internal static bool SetThreadDpiAwarenessContext(IntPtr context)
    {
        try { return SetThreadDpiAwareness(context) != IntPtr.Zero; }
        catch (EntryPointNotFoundException) { return false; }
        catch (DllNotFoundException) { return false; }
    }

    internal static void Mouse(uint flags) => Send(new Input { Type = InputMouse, Mouse = new MouseInput { Flags = flags } });
    internal static void Key(ushort key, bool down) => Send(new Input { Type = InputKeyboard, Key = new KeyInput { Key = key, Flags = down ? 0 : KeyUp } });

    private static void Send(Input input)
    {
        if (SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input))) != 1) throw new InvalidOperationException("無法送出輸入，已停止。");
    }
}
