using System;
using System.Threading;

namespace JalbeLio.LocalRuntime;

public interface IGameSession : IDisposable
{
    SelectedProcess Process { get; }
    LocalCapabilities Capabilities { get; }
    /// <summary>
    /// Omitting both arguments leaves includeAccountName false and the scan uncancellable.
    /// </summary>
    ReadOnlySnapshot ScanRecoveredPoe1TaiwanLayout(bool includeAccountName = false, CancellationToken cancellationToken = default);
    bool IsRunning();
}
