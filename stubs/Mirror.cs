// Stand-in for Mirror, the networking library of the BepInEx side's game: whether this process runs
// the server, and the network manager with its connection cap.
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton = null!;

        public int maxConnections = 100;

        public virtual void Awake() => singleton = this;

        public void StartHost() => NetworkServer.active = true;

        public void StopHost() => NetworkServer.active = false;
    }
}
