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
