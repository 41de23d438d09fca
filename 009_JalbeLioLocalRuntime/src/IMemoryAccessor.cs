using System;

namespace JalbeLio.LocalRuntime;

internal interface IMemoryAccessor : IDisposable
{
    bool IsRunning();
    bool TryQuery(long address, out MemoryRegion region);
    /// <summary>
    /// A false result means the read failed, so check it before using buffer.
    /// </summary>
    bool TryRead(long address, byte[] buffer, int count);
}
