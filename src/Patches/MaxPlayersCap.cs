/*
 * Sets the game's lobby player cap to the configured value, calling the property setter and the
 * owner-side command through reflection. Two Harmony prefixes run this just before a lobby is
 * created, and the request path also writes the resulting cap into lobby data. Exceptions from
 * missing members or failed calls are caught and logged only once.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Ox1;

namespace MorePlayers.Patches
{
    internal static class MaxPlayersCap
    {
        /// <summary>
        /// Null when the property has no setter, in which case ApplyCore throws and the caller logs
        /// it once.
        /// </summary>
        private static readonly MethodInfo Setter = AccessTools.PropertySetter(typeof(OnlineLobbyManager), "MaxConnectedPlayers");
        private static readonly MethodInfo SetMaxPlayersCommand = AccessTools.Method(typeof(OnlineLobbyManager), "SetMaxPlayersCommand", new[] { typeof(int) });
        private static bool _loggedFailure;

        internal static void Apply()
        {
            try { ApplyCore(); } catch (Exception e) { LogFailureOnce(e); }
        }

        internal static void ApplyLive()
        {
            try { ApplyLiveCore(); } catch (Exception e) { LogFailureOnce(e); }
        }

        internal static void ApplyWithLobbyData()
        {
            try { ApplyCore(); SetLobbyMaxPlayers(); } catch (Exception e) { LogFailureOnce(e); }
        }

        /// <summary>
        /// Kept out of line so that a failure to resolve game members while compiling this method
        /// is raised at the call inside the caller's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyCore()
        {
            int desired = Plugin.MaxPlayers.Value;
            // When the cap already matches, this skips the reflection call and the log line.
            if (OnlineLobbyManager.MaxConnectedPlayers == desired) return;
            if (Setter == null) throw new MissingMemberException("OnlineLobbyManager", "MaxConnectedPlayers setter");
            Setter.Invoke(null, new object[] { desired });
            Plugin.Log.LogInfo($"Max players: {desired}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyLiveCore()
        {
            // Only the lobby owner runs the command; other players just set their local value.
            if (!OnlineLobbyManager.IsLobbyOwner) { ApplyCore(); return; }
            if (SetMaxPlayersCommand == null) throw new MissingMemberException("OnlineLobbyManager", "SetMaxPlayersCommand");
            SetMaxPlayersCommand.Invoke(null, new object[] { Plugin.MaxPlayers.Value });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetLobbyMaxPlayers()
        {
            // The cap is read back after ApplyCore, so lobby data holds the actual value even when
            // ApplyCore returned early.
            OnlineLobbyManager.SetLobbyData("MaxPlayers", OnlineLobbyManager.MaxConnectedPlayers.ToString());
        }

        private static void LogFailureOnce(Exception e)
        {
            // The flag is static and never reset, so later failures are not logged.
            if (_loggedFailure) return;
            _loggedFailure = true;
            Plugin.Log.LogError($"Couldn't set the player cap, likely a game update; it may stay at the game's default. {e}");
        }
    }

    [HarmonyPatch(typeof(OnlineLobbyManager), "CreateLobby")]
    internal static class ApplyBeforeCreateLobbyPatch
    {
        private static void Prefix() => MaxPlayersCap.Apply();
    }

    [HarmonyPatch(typeof(OnlineLobbyManager), "RequestCreateLobby")]
    internal static class ApplyBeforeRequestCreateLobbyPatch
    {
        private static void Prefix() => MaxPlayersCap.ApplyWithLobbyData();
    }
}
