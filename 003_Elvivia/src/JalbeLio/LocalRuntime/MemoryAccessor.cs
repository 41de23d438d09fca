namespace JalbeLio.LocalRuntime;

internal readonly record struct MemoryRegion(long Base, ulong Size, uint State, uint Protect);

internal interface IMemoryAccessor
{
    /// <summary>
    /// Fills the first count bytes of buffer; on false the caller discards the buffer.
    /// </summary>
    bool TryRead(long address, byte[] buffer, int count);
}
