// Stand-in for FishySteamworks, the Steam transport of the MelonLoader side's game, as Il2CppInterop
// exposes it: its client limit and the start of its server or client side.
namespace Il2CppFishySteamworks
{
    public class FishySteamworks : UnityEngine.MonoBehaviour
    {
        // Clients the server side admits; the game ships it at its cap of 4.
        public ushort _maximumClients = 4;
        public bool serverStarted;
        public bool clientStarted;

        public void SetMaximumClients(int value) => _maximumClients = (ushort)System.Math.Clamp(value, 1, ushort.MaxValue);

        public bool StartConnection(bool server) => server ? serverStarted = true : clientStarted = true;
    }
}
