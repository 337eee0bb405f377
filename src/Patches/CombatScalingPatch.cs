using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace MorePlayers.Patches
{
    // A new server run starts counting again, so the next SetPlayerCount call sets the real highest
    // count for this run.
    [HarmonyPatch(typeof(DifficultyManager), nameof(DifficultyManager.OnStartServer))]
    internal static class ResetPlayerCountPatch
    {
        private static void Prefix()
        {
            // Zero makes the SetPlayerCount prefix take the first count of the run as the new
            // highest.
            Scaling.RealPlayerCount = 0;
        }
    }

    [HarmonyPatch(typeof(DifficultyManager), nameof(DifficultyManager.SetPlayerCount))]
    internal static class DifficultyScalingPatch
    {
        private static readonly AccessTools.FieldRef<DifficultyManager, float> BaseCombatScaling =
            AccessTools.FieldRefAccess<DifficultyManager, float>("baseCombatScaling");
        private static readonly AccessTools.FieldRef<DifficultyManager, float> CombatScalingPerPlayer =
            AccessTools.FieldRefAccess<DifficultyManager, float>("combatScalingPerPlayer");
        private static readonly AccessTools.FieldRef<DifficultyManager, float> BaseForgeScaling =
            AccessTools.FieldRefAccess<DifficultyManager, float>("baseForgeScaling");
        private static readonly AccessTools.FieldRef<DifficultyManager, float> ForgeScalingPerPlayer =
            AccessTools.FieldRefAccess<DifficultyManager, float>("forgeScalingPerPlayer");
        private static readonly MethodInfo Recalculate =
            AccessTools.Method(typeof(DifficultyManager), "Recalculate");

        // Records the highest player count seen and, when the forge cost multiplier is raised, reports
        // a larger count so the forge cost grows accordingly.
        private static void Prefix(DifficultyManager __instance, ref int playerCount)
        {
            // Clients keep the game's own values; only the host counts players and rescales.
            if (!NetworkServer.active) return;

            // Keeps the highest count, so players leaving mid-run do not lower enemy or forge
            // scaling.
            if (playerCount > Scaling.RealPlayerCount)
                Scaling.RealPlayerCount = playerCount;

            // Runs after recording, so RealPlayerCount stays the true count even when the game is
            // shown a larger one. Past 4 the game is shown the highest count, so the forge cost
            // does not drop either.
            playerCount = ReportedForgeCount(__instance, Scaling.ExtraPlayers > 0 ? Scaling.RealPlayerCount : playerCount);
        }

        private static void Postfix(DifficultyManager __instance)
        {
            if (!NetworkServer.active || Scaling.ExtraPlayers == 0) return;

            // Recompute from RealPlayerCount so each player past 4 still adds their own share.
            var combat = (BaseCombatScaling(__instance) + CombatScalingPerPlayer(__instance) * Scaling.RealPlayerCount)
                         * Plugin.CombatDifficultyMultiplier.Value;
            // Skips the write and the Recalculate call when nothing changed, avoiding a needless
            // sync.
            if (Mathf.Approximately(__instance.NetworksyncPlayerFactor, combat)) return;

            __instance.NetworksyncPlayerFactor = combat;
            // Recalculate is private, so it is called through reflection after the synced factor
            // is set.
            Recalculate.Invoke(__instance, null);
        }

        // The count the game should see so the forge cost is scaled by the user's multiplier.
        // Applied in whole-player steps because SetPlayerCount is the only seam.
        private static int ReportedForgeCount(DifficultyManager manager, int playerCount)
        {
            var multiplier = Plugin.ForgeCostMultiplier.Value;
            // At 4 or fewer players, or a multiplier of 1, the game's count is passed through
            // unchanged.
            if (playerCount <= Scaling.VanillaMaxPlayers || multiplier <= 1f)
                return playerCount;

            var basePart = BaseForgeScaling(manager);
            var perPlayer = ForgeScalingPerPlayer(manager);
            // A zero or negative per-player cost would make the division below meaningless, so the
            // count is left alone.
            if (perPlayer <= 0f) return playerCount;

            var target = (basePart + perPlayer * playerCount) * multiplier;
            // Example: base 1, per player 0.1, 6 players, multiplier 2 gives target 3.2, count
            // (3.2 − 1) / 0.1 = 22; never below the real count.
            return Mathf.Max(playerCount, Mathf.RoundToInt((target - basePart) / perPlayer));
        }
    }
}
