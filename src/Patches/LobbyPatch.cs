using HarmonyLib;
using Mirror;
using UnityEngine;

namespace MorePlayers.Patches
{
    // Raises maxConnections once the network manager has woken up.
    [HarmonyPatch(typeof(StoneWardsNetworkManager), "Awake")]
    internal static class RaiseMaxConnectionsPatch
    {
        private static void Postfix(StoneWardsNetworkManager __instance)
        {
            Apply(__instance);
        }

        internal static void Apply(NetworkManager manager)
        {
            if (manager == null) return;

            // Set straight from config, so the value shown here is the session's connection cap
            // including the host.
            manager.maxConnections = Plugin.MaxPlayers.Value;
        }
    }

    // If a host re-hosts without restarting their game, Awake does not run again and the lobby would
    // try to open at the old value. This covers that case.
    [HarmonyPatch(typeof(SteamLobby), nameof(SteamLobby.HostLobby))]
    internal static class RefreshBeforeHostPatch
    {
        private static void Prefix()
        {
            RaiseMaxConnectionsPatch.Apply(NetworkManager.singleton);
        }
    }

    // Sets the ceiling the hub's player-count label counts up to.
    [HarmonyPatch(typeof(HubPlayersNameHolder), "InitUI")]
    internal static class HubPlayerCountLabelPatch
    {
        private static void Postfix(ref int ___maxPlayerCount)
        {
            // Only raises a ceiling above 1, leaving single-player labels as they are.
            if (___maxPlayerCount > 1)
                ___maxPlayerCount = NetworkManager.singleton.maxConnections;
        }
    }
}
