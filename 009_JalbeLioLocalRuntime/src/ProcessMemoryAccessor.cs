using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace JalbeLio.LocalRuntime;

/// <summary>
/// Read-only access to another Windows process: query regions and read bytes, nothing else.
/// </summary>
internal sealed class ProcessMemoryAccessor : IMemoryAccessor
{
    private const uint QueryInformation = 0x0400, VmRead = 0x0010, StillActive = 259;
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInformation
    {
        internal IntPtr BaseAddress, AllocationBase; internal uint AllocationProtect; internal IntPtr RegionSize;
        internal uint State, Protect, Type;
    }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReadProcessMemory(SafeProcessHandle process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr VirtualQueryEx(SafeProcessHandle process, IntPtr address, out BasicInformation info, IntPtr size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);

    private readonly SafeProcessHandle handle;
    /// <summary>
    /// The process creation time as a UTC FILETIME, read once when opened.
    /// </summary>
    internal long CreationFileTimeUtc { get; }

    private ProcessMemoryAccessor(SafeProcessHandle handle, long created) { this.handle = handle; CreationFileTimeUtc = created; }

    internal static ProcessMemoryAccessor Open(int pid)
    {
        var process = OpenProcess(QueryInformation | VmRead, false, pid);
        if (process.IsInvalid) { process.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error(), "無法以唯讀方式開啟選定的 POE"); }
        if (!GetProcessTimes(process, out long created, out _, out _, out _)) { process.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
        return new ProcessMemoryAccessor(process, created);
    }

    public bool IsRunning() => !handle.IsClosed && GetExitCodeProcess(handle, out uint code) && code == StillActive;

    public bool TryQuery(long address, out MemoryRegion region)
    {
        region = default;
        if (handle.IsClosed || VirtualQueryEx(handle, new IntPtr(address), out var info, new IntPtr(Marshal.SizeOf(typeof(BasicInformation)))) == IntPtr.Zero) return false;
        region = new MemoryRegion(info.BaseAddress.ToInt64(), (ulong)info.RegionSize.ToInt64(), info.State, info.Protect);
        return true;
    }

    public bool TryRead(long address, byte[] buffer, int count) =>
        !handle.IsClosed && count >= 0 && count <= buffer.Length &&
        ReadProcessMemory(handle, new IntPtr(address), buffer, new IntPtr(count), out var read) && read.ToInt64() == count;

    public void Dispose() { handle.Dispose(); }
}
