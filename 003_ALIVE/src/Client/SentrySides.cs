using ALIVE.Server;
using UnityEngine;

namespace ALIVE.Client;

/// <summary>The rule of who a sentry fights, in one place: a living, untamed body that is no player and no sentry, and not of the
/// players', the animals', a player's spawn or a training dummy's side; dvergr only once they are angry.</summary>
internal static class SentrySides {
  internal static bool Hostile(Character c, System.Func<Character, bool> isSentry) {
    // isSentry is only called for a living, untamed non-player, and it must not be null.
    if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() || isSentry(c)) return false;
    switch (c.GetFaction()) {
      case Character.Faction.Players: case Character.Faction.AnimalsVeg:
      case Character.Faction.PlayerSpawned: case Character.Faction.TrainingDummy: return false;
      case Character.Faction.Dverger:
        var ai = c.GetBaseAI();
        // A dvergr with no AI is never hostile.
        return ai != null && ai.IsAggravated();
      // Any faction not listed above counts as hostile.
      default: return true;
    }
  }
}
