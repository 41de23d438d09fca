/*
 * Holds one memory region's base address, size, state and protection values.
 */
namespace JalbeLio.LocalRuntime;

internal readonly record struct MemoryRegion(long Base, ulong Size, uint State, uint Protect);
