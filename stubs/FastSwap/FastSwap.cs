// Stand-in for the FastSwap mod: present by its GUID only.
using BepInEx;

namespace FastSwap
{
    [BepInPlugin("com.skarif.fastswap", "FastSwap", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
