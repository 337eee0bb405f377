using System;
using UnityEngine;

namespace MorePlayers
{
    internal static class Scaling
    {
        // The game's cap.
        internal const int VanillaMaxPlayers = 4;

        // The highest player count seen during the current run.
        internal static int RealPlayerCount;

        /// <summary>
        /// Zero at 4 or fewer players, which turns every per-extra-player multiplier into 1.
        /// </summary>
        internal static int ExtraPlayers => Math.Max(0, RealPlayerCount - VanillaMaxPlayers);

        // Rounds value to an integer while keeping the average exact.
        internal static int RandomRound(float value)
        {
            var floor = Mathf.FloorToInt(value);
            return floor + (UnityEngine.Random.value < value - floor ? 1 : 0);
        }
    }
}
