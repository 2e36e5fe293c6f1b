// Stand-in for Creature Level and Loot Control: present by its GUID only.
using BepInEx;

namespace CreatureLevelControl
{
    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "Creature Level and Loot Control", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
