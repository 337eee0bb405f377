// Plays the hosts' part: loads the mod as BepInEx or MelonLoader does, then calls the game's methods
// in the order a session does and prints what the game then holds.
using System;
using System.Linq;
using System.Reflection;
using Il2CppFishySteamworks;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppSteamworks;
using MelonLoader;
using Mirror;
using MorePlayers;
using Ox1;
using UnityEngine;
using UnityEngine.UI;

// Runs one scripted session of the mod under either loader and prints what the game holds at each
// step. It returns 0 after a run and 1 after the usage text. The BepInEx run goes from the network
// manager through the online lobby, a Steam lobby, the hub label, difficulty, one enemy wave and
// four kinds of item yield. The MelonLoader run goes from the transport through Steam lobby
// members, the lobby screen and the invite button. An optional third argument changes the player
// cap partway through, so its effect on what already exists can be seen.
int? change = args.Length == 3 && int.TryParse(args[2], out var parsed) ? parsed : null;
// A third argument that is not a number leaves change null, and this check turns that into the
// usage text. So "bepinex 6" runs with no change, "bepinex 6 12" changes the cap to 12, and
// "bepinex 6 x" or "bepinex 0" print usage.
if (args.Length is < 2 or > 3 || !int.TryParse(args[1], out var count) || count < 1 || (args.Length == 3 && change == null))
    return Usage();
switch (args[0])
{
    case "bepinex":
        BepInExSession(count, change);
        return 0;
    case "melonloader":
        MelonLoaderSession(count, change);
        return 0;
    default:
        return Usage();
}

static int Usage()
{
    Console.Error.WriteLine("usage: example bepinex PLAYERS [NEW_MAX] | example melonloader MEMBERS [NEW_CAP]");
    return 1;
}

static void BepInExSession(int players, int? newMax)
{
    // BepInEx's chainloader adds each plugin to its manager object.
    var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    // Made after the plugin, so the maxConnections printed next is the value it holds with the
    // plugin loaded, which the tests expect to be the MaxPlayers setting (8 by default).
    var network = new GameObject("NetworkManager").AddComponent<StoneWardsNetworkManager>();
    Console.WriteLine($"Network manager awake: maxConnections {network.maxConnections}");

    OnlineLobbyManager.RequestCreateLobby();
    Console.WriteLine($"Online lobby created: {OnlineLobbyManager.LobbySlots} slots, lobby data MaxPlayers = {OnlineLobbyManager.LobbyData["MaxPlayers"]}");
    if (newMax is { } max)
    {
        // As a settings menu does: the same entry, bound again by its key.
        var setting = plugin.Config.Bind("General", "MaxPlayers", max);
        setting.Value = max;
        Console.WriteLine($"Settings menu: MaxPlayers set to {max}, kept as {setting.Value}; online lobby now {OnlineLobbyManager.MaxConnectedPlayers} players, {OnlineLobbyManager.LobbySlots} slots");
    }

    var lobby = new GameObject("SteamLobby").AddComponent<SteamLobby>();
    lobby.HostLobby();
    Console.WriteLine($"Hosted a Steam lobby for {lobby.memberLimit} players; server active: {NetworkServer.active}");
    Console.WriteLine($"Hub label with {players} players: {new GameObject("Hub").AddComponent<HubPlayersNameHolder>().Label(players)}");

    var difficulty = new GameObject("Difficulty").AddComponent<DifficultyManager>();
    difficulty.OnStartServer();
    // With 6 players this runs 6 and then 5, showing whether the factors fall when someone leaves.
    // With 1 player the zero is dropped and only 1 runs.
    foreach (var playerCount in new[] { players, players - 1 }.Where(n => n > 0).Distinct())
    {
        difficulty.SetPlayerCount(playerCount);
        Console.WriteLine($"Difficulty at {playerCount} players: combat factor {difficulty.NetworksyncPlayerFactor:0.##}, enemy strength {difficulty.enemyStrength:0.##}, forge cost x{difficulty.forgeCostMultiplier:0.##}");
    }

    var wave = new EnemyWaveDataSO { name = "Wave 1" };
    wave.Enemies.Add(new EnemySpawnEntry { enemyName = "Skeleton", countRange = new Vector2(4, 6) });
    wave.Enemies.Add(new EnemySpawnEntry { enemyName = "Necromancer", countRange = new Vector2(1, 1) });
    var enemies = new GameObject("Enemies").AddComponent<EnemyManager>();
    enemies.SpawnCurrentWave(wave);
    // Prints the spawned count for each enemy name beside the asset's own ranges, so a scaled
    // spawn can be told apart from a changed wave asset.
    Console.WriteLine($"Wave spawned: {string.Join(", ", enemies.spawned.Select(e => $"{e.Value} {e.Key}"))}; " +
                      $"the wave asset still reads {string.Join(", ", wave.Enemies.Select(e => $"{e.countRange.x}-{e.countRange.y}"))}");

    var items = new GameObject("Items").AddComponent<ItemManager>();
    var digging = new GameObject("Digging").AddComponent<DiggingManager>();
    // Clears the shared pickup list before each action and repeats the action ten times. Each
    // printed total then counts only that action's pickups, and random rounding of a fractional
    // yield shows as a total between ten times the floor and ten times the next whole.
    void Yield(string what, Action spawn)
    {
        items.spawned.Clear();
        for (var i = 0; i < 10; i++) spawn();
        Console.WriteLine($"{what} 10 times: {items.spawned.Count} pickups");
    }
    Yield("Mining", () => digging.ServerTrySpawnResource("Iron Ore", default));
    Yield("Opening a barrel", () => new GameObject("Barrel").AddComponent<ItemBarrel>());
    Yield("An enemy dropping loot", () => items.ServerInstantiateEnemyDrop(default));
    Yield("A player dropping an item", () => items.ServerInstantiatePickableItem("Apple", 1, default, false, false));
}

static void MelonLoaderSession(int members, int? newCap)
{
    // MelonLoader makes the mod type that the assembly's MelonInfo names.
    var info = typeof(Core).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
    ((MelonMod)Activator.CreateInstance(info.SystemType)!).OnInitializeMelon();

    var transport = new GameObject("Transport").AddComponent<FishySteamworks>();
    // Started as a server: the tests expect only a server start to raise the client limit, while a
    // client start keeps 4.
    transport.StartConnection(server: true);
    Console.WriteLine($"Transport server started: up to {transport._maximumClients} clients");

    var lobby = new GameObject("Lobby").AddComponent<Lobby>();
    var service = lobby._lobbyService;
    // Asks for 4 members; the limit printed next shows what the lobby actually ends up with.
    service.CreateLobby(4);
    var id = service._lobbySteamID;
    Console.WriteLine($"Steam lobby {id} created with a member limit of {SteamMatchmaking.GetLobbyMemberLimit(id)}");
    // Each friend gets the host's Steam id plus its number, so no friend repeats the host's id.
    // JoinLobby returns false once the member limit is reached.
    for (var friend = 1; friend < members; friend++)
        if (!SteamMatchmaking.JoinLobby(id, new CSteamID(SteamMatchmaking.LocalUser.m_SteamID + (ulong)friend)))
            Console.WriteLine($"Steam refused friend {friend}: the lobby is full");
    service.UpdateLobbyMembers();
    Console.WriteLine($"Lobby members: {lobby.PlayerCount}; the member list holds {service._players.Length} entries");

    var screen = new GameObject("LobbyInterface").AddComponent<LobbyInterface>();
    PrintScreen(screen);
    // Prints either that the invite overlay opens or that the lobby is full, depending on the
    // member count against the cap.
    service.OpenInviteUI();

    if (newCap is { } cap)
    {
        // As a settings menu does: the entry found by its category and identifier.
        MelonPreferences.GetEntry<int>(Core.ModName, "MaxPlayers")!.Value = cap;
        // The tests expect the Steam limit to follow any change, but the transport limit only to
        // rise, so lowering the cap keeps room for clients already allowed.
        Console.WriteLine($"Steam member limit now {SteamMatchmaking.GetLobbyMemberLimit(id)}; transport up to {transport._maximumClients} clients");
        PrintScreen(screen);
    }
}

static void PrintScreen(LobbyInterface screen)
{
    // Reads the grid from the first tile's parent, which needs at least one tile and takes every
    // tile to share that parent.
    var grid = screen.PlayerSlots[0].parent.GetComponent<GridLayoutGroup>();
    var shown = Enumerable.Range(0, screen.PlayerSlots.Length).Count(i => screen.PlayerSlots[i].gameObject.activeSelf);
    var columns = grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? $"{grid.constraintCount} columns" : "the game's own columns";
    Console.WriteLine($"Lobby screen \"{screen.LobbyTitle.text}\": {shown} of {screen.PlayerSlots.Length} tiles shown, " +
                      $"{columns} of {grid.cellSize.x:0.#}px tiles, invite button {(screen.InviteButton.gameObject.activeSelf ? "shown" : "hidden")}");
}
