using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;

namespace MorePlayers.Patches;

// The lobby cap must be set on every layer of the stack: Steam records the lobby's member limit at
// creation, and the transport has its own client limit.

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
internal static class CreateLobbyPatch
{
    /// <summary>
    /// Steam fixes the member limit when the lobby is created, so it is overridden here. ApplyLive
    /// changes it later.
    /// </summary>
    private static void Prefix(ref int maxPlayers) => maxPlayers = Core.Cap;
}

// The member array must hold everyone present; grow it to the cap, or to the current member count
// when that is larger.
[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
internal static class UpdateLobbyMembersPatch
{
    private static void Prefix(SteamLobbyService __instance)
    {
        try
        {
            var want = Core.Cap;
            // A lobby ID of 0 means no lobby, so there are no members to count.
            if (__instance._lobbyID != 0UL)
            {
                // Taking the larger value keeps room when more members are present than the cap,
                // for example after the cap was lowered live.
                want = System.Math.Max(want, SteamMatchmaking.GetNumLobbyMembers(__instance._lobbySteamID));
            }

            var players = __instance._players;
            var have = players?.Length ?? 0;
            if (have >= want)
            {
                return;
            }

            // Existing IDs are copied in order, and the remaining slots stay default CSteamID.
            var grown = new Il2CppStructArray<CSteamID>(want);
            for (var i = 0; i < have; i++)
            {
                grown[i] = players[i];
            }

            __instance._players = grown;
        }
        catch (System.Exception e)
        {
            PlayerCap.LogFailureOnce(e);
        }
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OpenInviteUI))]
internal static class OpenInviteUIPatch
{
    /// <summary>
    /// Returning false skips the game's version, which checks against its own cap. On an exception,
    /// true falls back to it.
    /// </summary>
    private static bool Prefix(SteamLobbyService __instance)
    {
        try
        {
            var cap = Core.Cap;
            if (__instance._lobbyID == 0UL)
            {
                Core.Log.Msg("Not currently in a lobby, creating one...");
                // Creation is asynchronous, so _lobbySteamID is still the empty ID at this point;
                // the dialog opens on the next call, once the lobby exists.
                SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, cap);
                return false;
            }

            // Members are counted against our cap instead of the game's default.
            if (SteamMatchmaking.GetNumLobbyMembers(__instance._lobbySteamID) >= cap)
            {
                Core.Log.Warning("Lobby already at max capacity!");
                return false;
            }

            SteamFriends.ActivateGameOverlayInviteDialog(__instance._lobbySteamID);
            return false;
        }
        catch (System.Exception e)
        {
            PlayerCap.LogFailureOnce(e);
            return true;
        }
    }
}
