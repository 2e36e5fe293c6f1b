// Stand-in for the game's start-up: the scene the host builds (the vanilla content under a never-active holder, the
// managers on a root that is still inactive), its start (the managers wake: ZNet, ZNetScene, ObjectDB, then the rest),
// and spawning the local player and creatures.
using TMPro;
using UnityEngine;

public static class GameHost
{
    public static GameObject Holder { get; private set; }
    public static GameObject Root { get; private set; }

    public static void BuildScene()
    {
        Holder = new GameObject("Content");
        Holder.SetActive(false);
        Host.AssetRoot = Holder;
        Object.DontDestroyOnLoad(Holder);
        Content.Build(Holder.transform);

        Root = new GameObject("Main");
        Root.SetActive(false);
        Object.DontDestroyOnLoad(Root);
        // Awake runs in the order the components were added.
        Root.AddComponent<ZNet>();
        Root.AddComponent<ZNetScene>().m_prefabs.AddRange(Content.Prefabs);
        ObjectDB db = Root.AddComponent<ObjectDB>();
        db.m_items.AddRange(Content.Items);
        db.m_recipes.AddRange(Content.Recipes);
        db.m_StatusEffects.AddRange(Content.StatusEffects);
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<Game>();
        Root.AddComponent<AudioMan>().m_ambientMixer = new UnityEngine.Audio.AudioMixerGroup("Ambient");
        Root.AddComponent<Hud>();
        Root.AddComponent<MessageHud>();
        Root.AddComponent<Minimap>();
        Root.AddComponent<InventoryGui>();
        Root.AddComponent<Tutorial>();
        EnemyHud huds = Root.AddComponent<EnemyHud>();
        huds.m_hudRoot = Ui(Root.transform, "EnemyHuds");
        Transform templates = Ui(Root.transform, "HudTemplates").transform;
        huds.m_baseHud = HudTemplate(templates, "BaseHud", false);
        huds.m_baseHudBoss = HudTemplate(templates, "BaseHudBoss", true);
        GameObject camera = Child(Root.transform, "GameCamera");
        camera.tag = "MainCamera";
        camera.transform.localPosition = new Vector3(0f, 2f, -4f);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
    }

    public static void StartUp() => Root.SetActive(true);

    public static Player SpawnPlayer(Vector3 position)
    {
        Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    public static GameObject Spawn(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        return prefab ? Object.Instantiate(prefab, position, Quaternion.identity) : null;
    }

    private static GameObject Child(Transform parent, string name)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Ui(Transform parent, string name)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    // A creature's hud: its name, health bar, star rows (level_2 with one star, level_3 with two) and alert mark; a
    // boss's has only its name and bar. Kept inactive: EnemyHud shows copies.
    private static GameObject HudTemplate(Transform parent, string name, bool boss)
    {
        GameObject hud = Ui(parent, name);
        hud.SetActive(false);
        Ui(hud.transform, "Name").AddComponent<TextMeshProUGUI>();
        Ui(hud.transform, "Health");
        if (boss) return hud;
        for (int level = 2; level <= 3; level++)
        {
            GameObject row = Ui(hud.transform, "level_" + level);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -20f);
            row.SetActive(false);
            for (int i = 0; i < level - 1; i++)
                ((RectTransform)Ui(row.transform, i == 0 ? "star" : "star (" + i + ")").transform).anchoredPosition = new Vector2(12f * i - 6f * (level - 2), 0f);
        }
        Ui(hud.transform, "Alerted").SetActive(false);
        return hud;
    }
}
