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
    IGameSession OpenSelected(ProcessCandidate candidate);
}

public interface IGameSession : IDisposable
{
    SelectedProcess Process { get; }
    LocalCapabilities Capabilities { get; }

    bool IsRunning();
    /// <summary>
    /// The account name is left out unless it is requested. The scan accepts cancellation.
    /// </summary>
    ReadOnlySnapshot ScanRecoveredPoe1TaiwanLayout(
        bool includeAccountName = false,
        CancellationToken cancellationToken = default);
}

internal interface IMemoryAccessor : IDisposable
{
    bool IsRunning();
    bool TryQuery(long address, out MemoryRegion region);
    bool TryRead(long address, byte[] buffer, int count);
}
