// Stand-in for the game the BepInEx side patches: its own behaviour at its cap of 4 players, in the
// classes and members the patches touch.
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class StoneWardsNetworkManager : NetworkManager
{
    public override void Awake()
    {
        maxConnections = 4;
        base.Awake();
    }
}

public class SteamLobby : MonoBehaviour
{
    // Players the hosted Steam lobby admits.
    public int memberLimit;

    public void HostLobby()
    {
        memberLimit = NetworkManager.singleton.maxConnections;
        NetworkManager.singleton.StartHost();
    }
}

public class HubPlayersNameHolder : MonoBehaviour
{
    private int maxPlayerCount;

    private void Start() => InitUI();

    private void InitUI() => maxPlayerCount = NetworkServer.active ? 4 : 1;

    // The hub's "players/ceiling" label.
    public string Label(int players) => $"{players}/{maxPlayerCount}";
}

public class DifficultyManager : MonoBehaviour
{
    private float baseCombatScaling = 0.75f;
    private float combatScalingPerPlayer = 0.25f;
    private float baseForgeScaling = 1f;
    private float forgeScalingPerPlayer = 0.1f;

    // The combat factor, synced to every client.
    public float NetworksyncPlayerFactor { get; set; } = 1f;

    // What Recalculate applied to the enemies, and what the forge's costs are multiplied by.
    public float enemyStrength = 1f;
    public float forgeCostMultiplier = 1f;

    // A new run starts with the host alone.
    public void OnStartServer() => SetPlayerCount(1);

    public void SetPlayerCount(int playerCount)
    {
        // Enemies scale up to the game's own cap of 4 players; the forge cost has no such bound.
        NetworksyncPlayerFactor = baseCombatScaling + combatScalingPerPlayer * Mathf.Min(playerCount, 4);
        forgeCostMultiplier = baseForgeScaling + forgeScalingPerPlayer * playerCount;
        Recalculate();
    }

    private void Recalculate() => enemyStrength = NetworksyncPlayerFactor;
}

[System.Serializable]
public struct EnemySpawnEntry
{
    public string enemyName;
    public Vector2 countRange;
}

public class EnemyWaveDataSO : ScriptableObject
{
    public List<EnemySpawnEntry> Enemies = new();
}

public class EnemyManager : MonoBehaviour
{
    // How many of each enemy the last wave spawned.
    public readonly Dictionary<string, int> spawned = new();

    public void SpawnCurrentWave(EnemyWaveDataSO _Wave)
    {
        spawned.Clear();
        foreach (var entry in _Wave.Enemies)
            spawned[entry.enemyName] = Random.Range((int)entry.countRange.x, (int)entry.countRange.y + 1);
    }
}

public class PickableItem : MonoBehaviour
{
    public string itemID = "";
    public int count;
}

public class ItemManager : MonoBehaviour
{
    // Every pickup spawned, in order.
    public readonly List<PickableItem> spawned = new();

    public PickableItem ServerInstantiatePickableItem(string _ItemID, int _Count, Vector3 _Position, bool forceShow, bool disableVfx)
    {
        var item = new GameObject(_ItemID).AddComponent<PickableItem>();
        item.itemID = _ItemID;
        item.count = _Count;
        item.transform.position = _Position;
        // Dropped facing any way.
        item.transform.rotation = new Quaternion(0f, Random.value, 0f, 1f);
        spawned.Add(item);
        return item;
    }

    public PickableItem ServerInstantiateEnemyDrop(Vector3 _Position) =>
        ServerInstantiatePickableItem("Bone", 1, _Position, false, false);
}

public class DiggingManager : MonoBehaviour
{
    public void ServerTrySpawnResource(string resourceID, Vector3 position) =>
        FindObjectOfType<ItemManager>()!.ServerInstantiatePickableItem(resourceID, 1, position, true, false);
}

public class ItemBarrel : MonoBehaviour
{
    public string lootID = "Coin";

    private void Start() => ServerInit();

    private void ServerInit() =>
        FindObjectOfType<ItemManager>()!.ServerInstantiatePickableItem(lootID, 3, transform.position, false, false);
}
