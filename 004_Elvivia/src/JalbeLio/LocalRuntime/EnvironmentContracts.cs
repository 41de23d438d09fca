using System;
using System.Collections.Generic;
using System.Threading;

namespace JalbeLio.LocalRuntime;

/// <summary>
/// A session is opened only from a candidate returned by ListCandidates.
/// </summary>
public interface IGameSessionFactory
{
    IReadOnlyList<ProcessCandidate> ListCandidates();
    /// <summary>
    /// The returned session is IDisposable, so the caller owns it and must dispose it.
    /// </summary>
    IGameSession OpenSelected(ProcessCandidate candidate);
}

public interface IGameSession : IDisposable
{
    SelectedProcess Process { get; }
    LocalCapabilities Capabilities { get; }

    bool IsRunning();
    /// <summary>
    /// The account name is left out unless it is requested. The scan accepts cancellation.
    /// Omitting both arguments leaves includeAccountName false and the scan uncancellable.
    /// </summary>
    ReadOnlySnapshot ScanRecoveredPoe1TaiwanLayout(
        bool includeAccountName = false,
        CancellationToken cancellationToken = default);
}

internal interface IMemoryAccessor : IDisposable
{
    bool IsRunning();
    bool TryQuery(long address, out MemoryRegion region);
    /// <summary>
    /// Fills the first count bytes of buffer. A false result means the read failed, so check it
    /// before using buffer; on false the caller discards the buffer.
    /// </summary>
    bool TryRead(long address, byte[] buffer, int count);
}
