using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client
{
    // Who a sentry counts as hostile.
    internal static class SentrySides
    {
        // Not the dead, players, tamed characters or sentries; not the players'
        // own factions, spawned helpers or training dummies. A dverger only while
        // it is aggravated. Everyone else is.
        internal static bool Hostile(Character c, System.Func<Character, bool> isSentry)
        {
            // The caller's sentry test runs only after the cheaper checks.
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() || isSentry(c))
            {
                return false;
            }

            switch (c.GetFaction())
            {
                case Character.Faction.Players:
                case Character.Faction.AnimalsVeg:
                case Character.Faction.PlayerSpawned:
                case Character.Faction.TrainingDummy:
                    return false;
                // A dverger with no AI is never hostile.
                case Character.Faction.Dverger:
                {
                    BaseAI brain = c.GetBaseAI();
                    return brain != null && brain.IsAggravated();
                }
            }
            // Any other faction, including ones not listed, counts as hostile.
            return true;
        }
    }
}
