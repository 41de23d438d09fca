using System;

namespace Elvivia.Hideout;

internal sealed record VitalValues(int LifeCurrent,int LifeMaximum,int LifeReserved,int ManaCurrent,int ManaMaximum,int ManaReserved) {
  /// <summary>
  /// Null unless the player address is known and both resources pass. Life needs a maximum of at
  /// least 1, while mana may be 0.
  /// </summary>
  internal static VitalValues? From(JalbeLio.LocalRuntime.PlayerVitals? value) =>
    value is not null && value.PlayerAddress is not null
    && ValidResource(value.LifeCurrent,value.LifeMaximum,value.LifeReserved,minimumMaximum:1)
    && ValidResource(value.ManaCurrent,value.ManaMaximum,value.ManaReserved,minimumMaximum:0)
      ? new VitalValues(value.LifeCurrent.Value,value.LifeMaximum.Value,value.LifeReserved.Value,
          value.ManaCurrent.Value,value.ManaMaximum.Value,value.ManaReserved.Value)
      : null;

  internal bool IsValid => ValidResource(LifeCurrent,LifeMaximum,LifeReserved,minimumMaximum:1)
    && ValidResource(ManaCurrent,ManaMaximum,ManaReserved,minimumMaximum:0);

  /// <summary>
  /// Null parts fail the patterns. Current must fit the unreserved share: maximum 100 with 30
  /// reserved allows 0..70.
  /// </summary>
  private static bool ValidResource(int? current,int? maximum,int? reserved,int minimumMaximum) =>
    current is >= 0 && maximum is <= 1_000_000 && reserved is >= 0
    && maximum >= minimumMaximum && reserved <= maximum
    && current <= maximum - reserved;
}

internal sealed record HideoutObservation(DateTimeOffset CapturedUtc, bool? InGame, bool? IsHideout, string? AreaId, string? Error) {
  internal VitalValues? Vitals { get; init; }
  /// <summary>
  /// This text stays until Vitals are set.
  /// </summary>
  internal string VitalsError { get; init; } = "Life and mana have not been verified";
}

/// <summary>
/// One published record of the monitor: the process identity, what was last observed and why it
/// is or is not usable. Render gives the INI text that ElviviaApp's ReadonlyReader reads.
/// </summary>
internal sealed record HideoutState(long Sequence, int ProcessId, long ProcessStartUtcTicks, long UpdatedUtcTicks, long ObservedUtcTicks,
  string Status, string Reason, bool? InGame, string? AreaId, bool? IsHideout, VitalValues? Vitals, string VitalsError) {
  internal string Render() {
    static string Flag(bool? value) => value is null ? "" : value.Value ? "1" : "0";
    // Free text is kept on its own line, so a reason can never start a new key or section.
    static string Line(string? value) => (value ?? "").Replace("\r", " ").Replace("\n", " ");
    var text = "[State]\r\nProtocol=1\r\nSequence=" + Sequence + "\r\nProcessId=" + ProcessId + "\r\nProcessStartUtcTicks=" + ProcessStartUtcTicks +
      "\r\nUpdatedUtcTicks=" + UpdatedUtcTicks + "\r\nObservedUtcTicks=" + ObservedUtcTicks + "\r\nStatus=" + Status + "\r\nReason=" + Line(Reason) +
      "\r\nInGame=" + Flag(InGame) + "\r\nAreaId=" + Line(AreaId) + "\r\nIsHideout=" + Flag(IsHideout) + "\r\nVitalsValid=" + Flag(Vitals is not null) + "\r\n";
    if(Vitals is not null)
      text += "LifeCurrent=" + Vitals.LifeCurrent + "\r\nLifeMaximum=" + Vitals.LifeMaximum + "\r\nLifeReserved=" + Vitals.LifeReserved +
        "\r\nManaCurrent=" + Vitals.ManaCurrent + "\r\nManaMaximum=" + Vitals.ManaMaximum + "\r\nManaReserved=" + Vitals.ManaReserved + "\r\n";
    return text + "VitalsError=" + Line(VitalsError) + "\r\n";
  }
}

/// <summary>
/// Turns observations into published states, numbering each one.
/// </summary>
internal sealed class StateMachine {
  private long sequence;

  /// <summary>
  /// Ready needs a live monitor and an error-free in-game observation with a verified area and
  /// hideout flag; anything else is unverified with the reason, and a stopped monitor says why it
  /// stopped. Vitals are published only with a live observation that verified them.
  /// </summary>
  internal HideoutState Next(int pid, long processTicks, HideoutObservation? observation, DateTimeOffset nowUtc, bool alive, string reason) {
    sequence++;
    string status = "unverified";
    if(!alive) status = "stopped";
    else if(observation?.Error is { } error) reason = error;
    else if(observation is { InGame: false }) reason = "Not in game";
    else if(observation is { InGame: true, AreaId: not null, IsHideout: not null }) { status = "ready"; reason = ""; }
    var live = alive ? observation : null;
    var vitals = live?.Error is null && live?.Vitals is { IsValid: true } valid ? valid : null;
    return new HideoutState(sequence, pid, processTicks, nowUtc.UtcTicks, live?.CapturedUtc.UtcTicks ?? 0, status, reason,
      live?.InGame, status == "ready" ? live!.AreaId : null, status == "ready" ? live!.IsHideout : null, vitals,
      vitals is null ? live?.VitalsError ?? "Life and mana have not been verified" : "");
  }
}
