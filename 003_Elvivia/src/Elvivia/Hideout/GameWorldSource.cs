using System;
using System.Threading;
using JalbeLio.LocalRuntime;

namespace Elvivia.Hideout;

/// <summary>
/// One read of the game world per Poll; disposing it releases the game session.
/// </summary>
internal interface IWorldSource : IDisposable {
  HideoutObservation Poll(CancellationToken token);
}

/// <summary>
/// Area, hideout and in-game flags through RecoveredWorldReader, and life and mana while in game.
/// </summary>
internal sealed class GameWorldSource : IWorldSource {
  private readonly LocalGameSession session;
  internal GameWorldSource(LocalGameSession session) { this.session = session; }

  public HideoutObservation Poll(CancellationToken token) {
    var captured = DateTimeOffset.UtcNow;
    var world = session.ReadWorld(token);
    var observation = new HideoutObservation(captured, world.IsInGame, world.IsHideout, world.AreaId, null);
    var vitals = world.IsInGame == true ? VitalValues.From(session.ReadPlayerVitals(token)) : null;
    return vitals is null ? observation : observation with { Vitals = vitals, VitalsError = "" };
  }

  public void Dispose() { session.Dispose(); }
}
