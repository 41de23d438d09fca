/*
 * Defines the immutable result of one read-only capture from a chosen process, plus a factory that
 * hands process listing and opening straight to LocalGameSession's static methods.
 */
using System;
using System.Collections.Generic;

namespace JalbeLio.LocalRuntime;

public sealed record ReadOnlySnapshot(
    SelectedProcess Process,
    DateTimeOffset CapturedAtUtc,
    SignatureResult GameSignature,
    SignatureResult AccountSignature,
    long? GameGlobalAddress,
    long? StateRoot,
    long? InGameState,
    long? GameUiRoot,
    long? LoadingStatePointer,
    long? AccountObjectAddress,
    string? AccountName,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Both flags are fixed to false, so no snapshot ever reports a validated layout or enabled
    /// automation.
    /// </summary>
    public bool GameLayoutValidated => false;
    public bool AutomationEnabled => false;
}

public sealed class LocalGameSessionFactory : IGameSessionFactory
{
    public IReadOnlyList<ProcessCandidate> ListCandidates() => LocalGameSession.ListCandidates();
    public IGameSession OpenSelected(ProcessCandidate candidate) => LocalGameSession.OpenSelected(candidate);
}
