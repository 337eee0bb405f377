using HarmonyLib;
using Mirror;
using UnityEngine;

namespace MorePlayers.Patches
{
    // Every enemy entry in a wave has its own countRange. The wave asset is shared data, so a clone
    // of it is scaled and spawned from instead. Entries with a count of at most 1 are left alone.
    [HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnCurrentWave))]
    internal static class EnemyCountPatch
    {
        // Keeping the last clone lets us destroy it instead of leaving a pile of ScriptableObjects behind.
        private static EnemyWaveDataSO? _lastClone;

        private static void Prefix(ref EnemyWaveDataSO _Wave)
        {
            // A null wave or enemy list is passed to the game untouched.
            if (!NetworkServer.active || _Wave == null || _Wave.Enemies == null) return;

            var multiplier = 1f + Plugin.EnemyCountPerExtraPlayer.Value * Scaling.ExtraPlayers;
            if (multiplier <= 1f) return;

            // Edits go to the clone so the shared wave asset keeps its authored counts for later
            // runs.
            var clone = Object.Instantiate(_Wave);
            var enemies = clone.Enemies;
            for (var i = 0; i < enemies.Count; i++)
            {
                var entry = enemies[i];
                // A range whose top is at most 1 stays as authored.
                if (entry.countRange.y <= 1f) continue; // boss spawns and other one-offs

                var low = Scaling.RandomRound(entry.countRange.x * multiplier);
                // Separate random rounding could put high under low, so high is clamped to at
                // least low.
                var high = Mathf.Max(low, Scaling.RandomRound(entry.countRange.y * multiplier));
                entry.countRange = new Vector2(low, high);
                // Entries are written back by index, which assumes a struct copy must be
                // reassigned to stick.
                enemies[i] = entry;
            }

            // Only one clone is alive at a time; the previous wave's clone is destroyed when the
            // next is made.
            if (_lastClone != null) Object.Destroy(_lastClone);
            _lastClone = clone;
            _Wave = clone;
        }
    }
}
