// Stand-in for the game: the world around the player. The ground is flat at m_groundHeight, biomes come from Heightmap tiles placed in the scene (Meadows elsewhere), global keys are a set.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_started;

    private void Awake() => instance = this;
    private void Start() => m_started = true;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel, m_groundHeight;
    public readonly HashSet<string> m_globalKeys = new();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    /// <summary>
    /// The point is ignored and true is always returned, unlike the game, which samples the terrain
    /// under the point and can fail where no terrain is loaded.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }
}

// A square tile of land of one biome, m_width wide, centred on its object.
public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256 }

    private static readonly List<Heightmap> s_heightmaps = new();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h && Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    public static Biome FindBiome(Vector3 point) => FindHeightmap(point) is { } h ? h.m_biome : Biome.Meadows;
}

public class EffectArea : MonoBehaviour
{
    [System.Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64 }

    private static readonly List<EffectArea> s_areas = new();
    public Type m_type;
    public float m_radius = 10f;

    private void Awake() => s_areas.Add(this);
    private void OnDestroy() => s_areas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_areas.Find(a => a && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius);
}
