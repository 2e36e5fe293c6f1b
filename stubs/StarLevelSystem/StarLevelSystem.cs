// Stand-in for StarLevelSystem: present by its GUID only.
using BepInEx;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
