using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace JalbeLio.LocalRuntime;

/// <summary>
/// One opened game process, held by pid and creation time, read through a read-only accessor.
/// </summary>
public sealed partial class LocalGameSession : IGameSession
{
    private static readonly string[] GameNames = { "PathOfExile", "PathOfExileSteam" };
    private ReadOnlySnapshot? layout;
    internal IMemoryAccessor Memory { get; }
    public SelectedProcess Process { get; }
    public LocalCapabilities Capabilities => LocalCapabilities.Bundled;

    internal LocalGameSession(SelectedProcess process, IMemoryAccessor memory) { Process = process; Memory = memory; }

    /// <summary>
    /// Running game clients by process name, each with its start time; processes that end or
    /// refuse access while being listed are left out.
    /// </summary>
    public static IReadOnlyList<ProcessCandidate> ListCandidates()
    {
        var result = new List<ProcessCandidate>();
        foreach (var name in GameNames)
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
                using (process)
                {
                    try { result.Add(new ProcessCandidate(process.Id, process.ProcessName, process.StartTime.ToUniversalTime())); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
                }
        return result.OrderBy(c => c.ProcessId).ToList();
    }

    /// <summary>
    /// Opens the candidate only while the process under its pid is still the one listed.
    /// </summary>
    public static LocalGameSession OpenSelected(ProcessCandidate candidate)
    {
        var memory = ProcessMemoryAccessor.Open(candidate.ProcessId);
        try
        {
            ValidateIdentity(candidate, memory.CreationFileTimeUtc);
            using var process = System.Diagnostics.Process.GetProcessById(candidate.ProcessId);
            var module = process.MainModule ?? throw new InvalidOperationException("Selected POE has no main module");
            var selected = new SelectedProcess(candidate.ProcessId, module.FileName,
                DateTimeOffset.FromFileTime(memory.CreationFileTimeUtc).ToUniversalTime(),
                module.BaseAddress.ToInt64(), module.ModuleMemorySize);
            return new LocalGameSession(selected, memory);
        }
        catch { memory.Dispose(); throw; }
    }

    /// <summary>
    /// The process's creation time must equal the candidate's to the FILETIME tick (100 ns).
    /// </summary>
    public static void ValidateIdentity(ProcessCandidate candidate, long fileTimeUtc)
    {
        if (candidate.CreatedAtUtc.UtcDateTime.ToFileTimeUtc() != fileTimeUtc)
            throw new InvalidOperationException("Selected POE process identity changed");
    }

    public bool IsRunning() => Memory.IsRunning();

    public ReadOnlySnapshot ScanRecoveredPoe1TaiwanLayout(bool includeAccountName = false, CancellationToken cancellationToken = default)
    {
        var notes = new List<string> { "結構位置由特徵掃描取得；特徵與偏移尚未對照目前遊戲版本認證。" };
        var reader = new RecoveredWorldReader.Reader(Memory, cancellationToken);
        var game = PatternScanner.Scan(Memory, Process.ModuleBase, Process.ModuleSize, RecoveredLayout.GameGlobal, cancellationToken);
        long? global = PatternScanner.Target(Memory, game, RecoveredLayout.GameGlobal);
        if (global == null) notes.Add("遊戲狀態特徵：" + game.Detail);
        var account = new SignatureResult(RecoveredLayout.AccountName.Name, null, 0, false, 0, "未要求帳號名稱");
        long? accountObject = null; string? accountName = null;
        if (includeAccountName)
        {
            account = PatternScanner.Scan(Memory, Process.ModuleBase, Process.ModuleSize, RecoveredLayout.AccountName, cancellationToken);
            accountObject = PatternScanner.Target(Memory, account, RecoveredLayout.AccountName);
            accountName = reader.Unicode(reader.Pointer(accountObject, RecoveredLayout.AccountNameOffset, 2));
        }
        return layout = Follow(global, game, account, accountObject, accountName, notes, cancellationToken);
    }

    /// <summary>
    /// The structures under a game global. Every link must read as an aligned pointer in user
    /// space; one that fails leaves the rest null.
    /// </summary>
    private ReadOnlySnapshot Follow(long? global, SignatureResult game, SignatureResult account, long? accountObject, string? accountName,
        List<string> notes, CancellationToken token)
    {
        var reader = new RecoveredWorldReader.Reader(Memory, token);
        long? stateRoot = reader.Pointer(global, RecoveredLayout.StateRootOffset);
        long? inGame = reader.Pointer(stateRoot, RecoveredLayout.InGameStateOffset);
        long? ui = reader.Pointer(inGame, RecoveredLayout.GameUiRootOffset);
        long? loading = reader.Pointer(stateRoot, RecoveredLayout.LoadingStateOffset);
        return new ReadOnlySnapshot(Process, DateTimeOffset.UtcNow, game, account, global, stateRoot, inGame, ui,
            loading, accountObject, accountName, notes.AsReadOnly());
    }

    /// <summary>
    /// The last scanned layout, scanned again whenever it gave no in-game state.
    /// </summary>
    internal ReadOnlySnapshot Layout(CancellationToken token) =>
        layout is { InGameState: not null } ? layout : ScanRecoveredPoe1TaiwanLayout(false, token);

    /// <summary>
    /// The area, hideout and in-game state under the scanned layout.
    /// </summary>
    internal WorldSnapshot ReadWorld(CancellationToken token)
    {
        if (Layout(token).InGameState is not long state) throw new InvalidOperationException("POE 結構特徵尚未唯一核實。");
        var world = RecoveredWorldReader.Read(Memory, state, token);
        // An unreadable state means the layout may have moved: the next read scans again.
        if (world.ServerState == null) layout = null;
        return world;
    }

    /// <summary>
    /// Life and mana of the player entity that RecoveredWorldReader follows.
    /// </summary>
    internal PlayerVitals ReadPlayerVitals(CancellationToken token)
    {
        var reader = new RecoveredWorldReader.Reader(Memory, token);
        long? player = reader.Pointer(reader.Pointer(reader.Pointer(layout?.InGameState, 0x218), 0x980), 0x10);
        long? life = reader.Pointer(player, RecoveredLayout.LifeComponentOffset);
        int? Field(int resource, int offset) => reader.Int32(life, resource + offset);
        return new PlayerVitals(life == null ? null : player,
            Field(RecoveredLayout.LifeOffsets, RecoveredLayout.CurrentOffset), Field(RecoveredLayout.LifeOffsets, RecoveredLayout.MaximumOffset), Field(RecoveredLayout.LifeOffsets, RecoveredLayout.ReservedOffset),
            Field(RecoveredLayout.ManaOffsets, RecoveredLayout.CurrentOffset), Field(RecoveredLayout.ManaOffsets, RecoveredLayout.MaximumOffset), Field(RecoveredLayout.ManaOffsets, RecoveredLayout.ReservedOffset));
    }

    public void Dispose() { Memory.Dispose(); }
}
