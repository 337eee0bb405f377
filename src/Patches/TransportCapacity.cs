using HarmonyLib;
using Il2CppFishySteamworks;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppSteamworks;
using UnityEngine;

namespace MorePlayers.Patches;

internal static class PlayerCap
{
    private static bool _loggedFailure;

    // Applies a changed cap to the running lobby, transport and lobby screen.
    internal static void ApplyLive()
    {
        try
        {
            var cap = Core.Cap;

            // ApplyLive can run from the settings menu at any time, so each object may be absent,
            // and each one is handled independently.
            var lobby = Object.FindObjectOfType<Lobby>();
            var service = lobby?._lobbyService?.TryCast<SteamLobbyService>();
            // Only the host may change the Steam member limit, and only once a lobby exists.
            if (service != null && lobby.IsHost && service._lobbyID != 0UL)
            {
                SteamMatchmaking.SetLobbyMemberLimit(service._lobbySteamID, cap);
            }

            var transport = Object.FindObjectOfType<FishySteamworks>();
            // SetMaximumClients runs only when the limit was actually raised. The limit is never
            // lowered, so reducing the cap leaves the transport's higher limit in place.
            if (transport != null && RaiseTransportLimit(transport))
            {
                transport.SetMaximumClients(cap);
            }

            var ui = Object.FindObjectOfType<LobbyInterface>();
            if (ui != null)
            {
                LobbySlots.Ensure(ui);
                ui.UpdateUI();
            }

            Core.Log.Msg($"Max players: {cap}");
        }
        catch (System.Exception e)
        {
            LogFailureOnce(e);
        }
    }

    // True when the transport's limit was below the cap and has been raised to it.
    internal static bool RaiseTransportLimit(FishySteamworks transport)
    {
        var cap = Core.Cap;
        if (transport._maximumClients >= cap)
        {
            return false;
        }

        // The ushort cast is safe because Cap is at most 250.
        transport._maximumClients = (ushort)cap;
        return true;
    }

    // Only the first failure is logged so a changed game member doesn't flood the log.
    internal static void LogFailureOnce(System.Exception e)
    {
        // This is shared across all patches, so after the first failure, later different failures
        // are silent too.
        if (_loggedFailure)
        {
            return;
        }
        _loggedFailure = true;
        Core.Log.Error($"Couldn't apply the player cap, likely a game update; it may stay at the game's default. {e}");
    }
}

// Raise the transport's client limit before the server starts.
[HarmonyPatch(typeof(FishySteamworks), nameof(FishySteamworks.StartConnection))]
internal static class StartConnectionPatch
{
    private static void Prefix(FishySteamworks __instance, bool server)
    {
        // The client limit only matters on the server side. Client connections are left alone.
        if (!server)
        {
            return;
        }

        try
        {
            PlayerCap.RaiseTransportLimit(__instance);
        }
        catch (System.Exception e)
        {
            PlayerCap.LogFailureOnce(e);
        }
    }
}
