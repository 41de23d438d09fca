using System;
using System.Collections.Generic;
using System.Text;
using JalbeLio.LocalRuntime;

/// <summary>
/// Memory a test lays out byte by byte; only what was written can be read.
/// </summary>
sealed class LaidOutMemory : IMemoryAccessor
{
    readonly Dictionary<long, byte> data = new Dictionary<long, byte>();
    internal void Set(long address, byte[] bytes) { for (int i = 0; i < bytes.Length; i++) data[address + i] = bytes[i]; }
    internal void Pointer(long address, long value) => Set(address, BitConverter.GetBytes(value));
    internal void Int32(long address, int value) => Set(address, BitConverter.GetBytes(value));
    internal void Text(long address, string value) => Set(address, Encoding.Unicode.GetBytes(value + "\0"));
    public bool IsRunning() => true;
    public bool TryQuery(long address, out MemoryRegion region) { region = default; return false; }
    public bool TryRead(long address, byte[] buffer, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // A module scan reads past the laid-out bytes; those read as zero inside the module.
            if (!data.TryGetValue(address + i, out buffer[i]) && !(address + i >= ModuleBase && address + i < ModuleBase + ModuleSize)) return false;
        }
        return true;
    }
    internal const long ModuleBase = 0x140000000, ModuleSize = 0x30000;
    public void Dispose() { }
}
