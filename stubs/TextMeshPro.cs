// Stand-in for TextMeshPro's UI text, as Il2CppInterop exposes it to a MelonLoader mod.
namespace Il2CppTMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
