/*
 * Adds extra copies of server-side pickups from mining, barrels and enemy deaths, with more extras
 * for each player past 4. Mining and barrel code raises a depth counter on entry, and the
 * pickable-item postfix adds extras only while that counter is above zero. Enemy drops get extras
 * whenever one spawns. Each extra is made by calling the same ItemManager method again.
 */
using System;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace MorePlayers.Patches
{
    // Mining, enemy drops and barrels spawn their pickups server side. The extras route through the
    // postfix again, so the guard below stops those going around the loop, and the yield that has
    // already happened is untouched.
    internal static class ResourceYield
    {
        /// <summary>
        /// A counter rather than a flag, so nested scopes leave the mark in place until the
        /// outermost one exits.
        /// </summary>
        internal static int ScopeDepth;
        private static bool _spawningExtra;

        internal static void SpawnExtras(Action spawn)
        {
            if (_spawningExtra || !NetworkServer.active) return;

            var multiplier = 1f + Plugin.ResourceYieldPerExtraPlayer.Value * Scaling.ExtraPlayers;
            if (multiplier <= 1f) return;

            // Example: 8 players at 0.15 give a multiplier of 1.6, so 0.6 rounds to one extra 60%
            // of the time and to none otherwise.
            var count = Scaling.RandomRound(multiplier - 1f);
            // Set before the loop and cleared in finally, so an exception thrown by spawn cannot
            // leave extras switched off for the rest of the session.
            _spawningExtra = true;
            try
            {
                for (var i = 0; i < count; i++)
                    spawn();
            }
            finally
            {
                _spawningExtra = false;
            }
        }
    }

    [HarmonyPatch(typeof(DiggingManager), nameof(DiggingManager.ServerTrySpawnResource))]
    internal static class MiningScopePatch
    {
        private static void Prefix() => ResourceYield.ScopeDepth++;
        /// <summary>
        /// A finalizer runs even when the original method throws, which keeps ScopeDepth balanced.
        /// </summary>
        private static void Finalizer() => ResourceYield.ScopeDepth--;
    }

    [HarmonyPatch(typeof(ItemBarrel), "ServerInit")]
    internal static class BarrelScopePatch
    {
        private static void Prefix() => ResourceYield.ScopeDepth++;
        private static void Finalizer() => ResourceYield.ScopeDepth--;
    }

    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.ServerInstantiatePickableItem))]
    internal static class PickableYieldPatch
    {
        private static void Postfix(ItemManager __instance, PickableItem __result,
            string _ItemID, int _Count, Vector3 _Position, bool forceShow, bool disableVfx)
        {
            if (ResourceYield.ScopeDepth == 0 || __result == null) return;

            // Extras face the same way as the original pickup.
            var rotation = __result.transform.rotation;
            ResourceYield.SpawnExtras(() =>
            {
                var extra = __instance.ServerInstantiatePickableItem(_ItemID, _Count, _Position, forceShow, disableVfx);
                if (extra != null) extra.transform.rotation = rotation;
            });
        }
    }

    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.ServerInstantiateEnemyDrop))]
    internal static class EnemyDropYieldPatch
    {
        private static void Postfix(ItemManager __instance, PickableItem __result, Vector3 _Position)
        {
            // Not scope-gated: every enemy drop that actually spawned qualifies.
            if (__result == null) return;
            ResourceYield.SpawnExtras(() => __instance.ServerInstantiateEnemyDrop(_Position));
        }
    }
}
