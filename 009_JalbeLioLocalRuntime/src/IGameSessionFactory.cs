using System.Collections.Generic;

namespace JalbeLio.LocalRuntime;

public interface IGameSessionFactory
{
    IReadOnlyList<ProcessCandidate> ListCandidates();
    /// <summary>
    /// The returned session is IDisposable, so the caller owns it and must dispose it.
    /// </summary>
    IGameSession OpenSelected(ProcessCandidate candidate);
}
