/*
 * Immutable records that carry local runtime data: which features are available, the processes
 * found, the chosen process with its module base and size, and the outcome of each named signature
 * scan.
 */
using System;

namespace JalbeLio.LocalRuntime;

public sealed record LocalCapabilities(
    bool OfflineConfigurationAvailable,
    bool ReadOnlyProcessInspectionAvailable,
    bool RecoveredAddressScannerAvailable,
    bool AutomationAvailable,
    string AutomationStatus)
{
    /// <summary>
    /// A shared default in which every feature except automation is on; AutomationStatus gives the
    /// reason shown to the user.
    /// </summary>
    public static LocalCapabilities Bundled { get; } = new(
        OfflineConfigurationAvailable: true,
        ReadOnlyProcessInspectionAvailable: true,
        RecoveredAddressScannerAvailable: true,
        AutomationAvailable: false,
        AutomationStatus: "自動化尚待逐項審核，未啟用。");
}

public sealed record ProcessCandidate(
    int ProcessId,
    string ProcessName,
    DateTimeOffset CreatedAtUtc);

public sealed record SelectedProcess(
    int ProcessId,
    string ImagePath,
    DateTimeOffset CreationTimeUtc,
    long ModuleBase,
    int ModuleSize);

/// <summary>
/// UniqueAddress is nullable, so a result can carry a match count and read-failure details without
/// a single address.
/// </summary>
public sealed record SignatureResult(
    string Name,
    long? UniqueAddress,
    int Matches,
    bool ReadFailure,
    long SkippedBytes,
    string Detail);
