using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MorePlayers.Patches;

// The lobby UI carries a fixed set of player portrait entries sized for the game's 4-player cap.
// Missing entries are added as deactivated copies of the last existing entry, and the grid is reflowed
// to fit them.
internal static class LobbySlots
{
    // Fewest columns the grid uses; tiles shrink from this width on.
    private const int CellsPerRow = 5;

    // Rows the cells are spread over when working out the column count.
    private const int MaxRows = 3;

    private static bool _haveBase;
    private static Vector2 _baseCellSize;
    private static Vector2 _baseSpacing;
    private static int _basePaddingLeft;

    internal static void Ensure(LobbyInterface ui)
    {
        var slots = ui.PlayerSlots;
        if (slots == null || slots.Length == 0)
        {
            return;
        }

        // Growing only ever adds entries; lowering the cap leaves the extra tiles in place.
        var have = slots.Length;
        var want = Core.Cap;
        if (have < want)
        {
            // The last existing entry is the template.
            var template = slots[have - 1];
            var grown = new Il2CppReferenceArray<RectTransform>(want);
            for (var i = 0; i < have; i++)
            {
                grown[i] = slots[i];
            }
            for (var i = have; i < want; i++)
            {
                // Copies share the template's parent, so they join the same grid, and stay hidden
                // until the game fills them.
                var copy = Object.Instantiate(template.gameObject, template.parent);
                copy.name = $"Entry ({i})";
                copy.SetActive(false);
                grown[i] = copy.GetComponent<RectTransform>();
            }
            ui.PlayerSlots = grown;
            have = want;
        }

        // Up to 4 the game's own layout fits. The extra cell counted here is presumably the invite
        // tile sharing the grid.
        if (have > 4)
        {
            // This uses the original array's parent; the copies were given the same parent, so it
            // is the same grid.
            Layout(slots[0].parent.GetComponent<GridLayoutGroup>(), have + 1);
        }
    }

    // Tiles are scaled from the grid's original values, captured the first time we get here.
    private static void Layout(GridLayoutGroup grid, int cells)
    {
        if (grid == null)
        {
            return;
        }

        // Later calls rescale from these first values, not from already-shrunk ones, so repeated
        // calls never compound the scaling.
        if (!_haveBase)
        {
            _baseCellSize = grid.cellSize;
            _baseSpacing = grid.spacing;
            _basePaddingLeft = grid.padding.left;
            _haveBase = true;
        }

        // Ceiling division of cells over 3 rows, never below 5 columns. For example, 9 cells gives
        // 5 columns at scale 1, and 21 cells gives 7 columns at scale 5/7.
        var capacity = System.Math.Max(CellsPerRow, (cells + MaxRows - 1) / MaxRows);
        var scale = (float)CellsPerRow / capacity;

        grid.cellSize = _baseCellSize * scale;
        // Only horizontal spacing shrinks; rows keep their original gap.
        grid.spacing = new Vector2(_baseSpacing.x * scale, _baseSpacing.y);
        grid.padding.left = Mathf.RoundToInt(_basePaddingLeft * scale);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = capacity;
        LayoutRebuilder.MarkLayoutForRebuild(grid.GetComponent<RectTransform>());
    }
}

// Add the extra tiles when the lobby screen starts, then refresh it.
[HarmonyPatch(typeof(LobbyInterface), "Start")]
internal static class LobbyInterfaceStartPatch
{
    private static void Postfix(LobbyInterface __instance)
    {
        try
        {
            LobbySlots.Ensure(__instance);
            __instance.UpdateUI();
        }
        catch (System.Exception e)
        {
            PlayerCap.LogFailureOnce(e);
        }
    }
}

// The title ends with the lobby's capacity ("/4)"); show ours whenever the game rewrites it.
[HarmonyPatch(typeof(LobbyInterface), "UpdateUI")]
internal static class UpdateUIPatch
{
    /// <summary>
    /// Only a trailing "/digits)" is replaced, so a title without it is left unchanged.
    /// </summary>
    private static readonly Regex LimitSuffix = new(@"/\d+\)$");

    private static void Postfix(LobbyInterface __instance)
    {
        try
        {
            var title = __instance.LobbyTitle;
            if (title != null)
            {
                // The game rewrites the title on every refresh, so this runs after each UpdateUI.
                title.text = LimitSuffix.Replace(title.text ?? "", $"/{Core.Cap})");
            }

            InviteButton.Update(__instance);
        }
        catch (System.Exception e)
        {
            PlayerCap.LogFailureOnce(e);
        }
    }
}

// Show the invite button only to the host while the lobby is below our cap.
[HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.UpdateButtons))]
internal static class UpdateButtonsPatch
{
    private static void Postfix(LobbyInterface __instance)
    {
        try
        {
            InviteButton.Update(__instance);
        }
        catch (System.Exception e)
        {
            PlayerCap.LogFailureOnce(e);
        }
    }
}

internal static class InviteButton
{
    internal static void Update(LobbyInterface ui)
    {
        var lobby = ui.Lobby;
        if (lobby == null || ui.InviteButton == null)
        {
            return;
        }

        // The invite button is hidden for non-hosts and whenever the lobby is full by our cap.
        ui.InviteButton.gameObject.SetActive(lobby.IsHost && lobby.PlayerCount < Core.Cap);
    }
}
