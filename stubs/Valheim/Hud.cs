// Stand-in for the game: the HUDs and screens (creature huds, messages, map pins, crafting, camera, tutorials) and the localization table. Nothing is drawn: each keeps what it would show.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui, m_healthRoot;
        public RectTransform m_level2, m_level3, m_alerted;
        public TextMeshProUGUI m_name;
    }

    public static EnemyHud instance;
    public GameObject m_hudRoot, m_baseHud, m_baseHudBoss;
    public float m_maxShowDistance = 10f, m_maxShowDistanceBoss = 100f;
    private Vector3 m_refPoint;
    private readonly Dictionary<Character, HudData> m_huds = new();

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_refPoint = player.transform.position;
        foreach (Character c in Character.GetAllCharacters())
            if (TestShow(c, true)) ShowHud(c, false);
        UpdateHuds(player, Time.deltaTime);
    }

    public bool TestShow(Character c, bool isVisible)
    {
        if (!c || c.IsPlayer() || c.IsDead()) return false;
        float max = c.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance;
        return (c.transform.position - m_refPoint).sqrMagnitude < max * max;
    }

    // A boss gets the boss bar (no star rows, no alert mark), others the creature bar: its name, health, star rows and alert mark.
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject original = c.IsBoss() ? m_baseHudBoss : m_baseHud;
        if (!original) return;
        HudData hud = new() { m_character = c, m_ai = c.GetBaseAI(), m_gui = Instantiate(original, m_hudRoot ? m_hudRoot.transform : transform) };
        hud.m_gui.SetActive(true);
        Transform t = hud.m_gui.transform;
        hud.m_healthRoot = t.Find("Health") is { } health ? health.gameObject : null;
        hud.m_level2 = t.Find("level_2") as RectTransform;
        hud.m_level3 = t.Find("level_3") as RectTransform;
        hud.m_alerted = t.Find("Alerted") as RectTransform;
        hud.m_name = t.Find("Name") is { } name ? name.GetComponent<TextMeshProUGUI>() : null;
        if (hud.m_name) hud.m_name.text = c.GetHoverName();
        m_huds.Add(c, hud);
    }

    public void UpdateHuds(Player player, float dt)
    {
        List<Character> gone = new();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            HudData hud = pair.Value;
            Character c = hud.m_character;
            if (!c || !TestShow(c, true))
            {
                gone.Add(pair.Key);
                continue;
            }
            if (hud.m_healthRoot) hud.m_healthRoot.transform.localScale = new Vector3(c.GetHealthPercentage(), 1f, 1f);
            bool alerted = hud.m_ai && hud.m_ai.IsAlerted();
            int level = c.GetLevel();
            if (hud.m_alerted) hud.m_alerted.gameObject.SetActive(!c.IsBoss() && alerted);
            if (hud.m_level2) hud.m_level2.gameObject.SetActive(!c.IsBoss() && level == 2);
            if (hud.m_level3) hud.m_level3.gameObject.SetActive(!c.IsBoss() && level == 3);
        }
        foreach (Character c in gone) RemoveCharacterHud(c);
    }

    public void RemoveCharacterHud(Character character)
    {
        if (!m_huds.TryGetValue(character, out HudData hud)) return;
        if (hud.m_gui) Destroy(hud.m_gui);
        m_huds.Remove(character);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public int m_staminaFlashes;
    public float m_bowDrawPercentage;

    private void Awake() => instance = this;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player) UpdateCrosshair(player, player.GetAttackDrawPercentage());
    }

    public void UpdateCrosshair(Player player, float bowDrawPercentage) => m_bowDrawPercentage = bowDrawPercentage;
    public void StaminaBarEmptyFlash() => m_staminaFlashes++;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    // Every message shown, localized.
    public readonly List<string> m_messages = new();

    private void Awake() => instance = this;

    /// <summary>
    /// The message type, amount and icon are ignored here, and the text is only stored. The game
    /// shows top-left messages in a stacking list with their amount and icon, and centre messages
    /// in the middle of the screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_messages.Add(Localization.instance.Localize(text));
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save, m_checked;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new();

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new() { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// The crafting screen: the recipes listed for the local player, and the one being crafted, done after m_craftDuration.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_craftDuration = 2f, m_craftTimer;
    public Recipe m_craftRecipe, m_selectedRecipe;
    public readonly List<Recipe> m_availableRecipes = new();

    private void Awake() => instance = this;

    public void UpdateCraftingPanel()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        List<Recipe> recipes = new();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        m_availableRecipes.AddRange(recipes);
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_selectedRecipe || !player.HaveRequirements(m_selectedRecipe, 1)) return;
        m_craftRecipe = m_selectedRecipe;
        m_craftTimer = 0f;
    }

    private void Update()
    {
        if (!m_craftRecipe) return;
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer < m_craftDuration) return;
        Recipe recipe = m_craftRecipe;
        m_craftRecipe = null;
        Player player = Player.m_localPlayer;
        if (!player || !recipe.m_item || !player.HaveRequirements(recipe, 1)) return;
        player.ConsumeResources(recipe.m_resources, 1);
        ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
        item.m_stack = recipe.m_amount;
        item.m_dropPrefab = recipe.m_item.gameObject;
        if (!player.GetInventory().AddItem(item)) ItemDrop.DropItem(item, 0, player.transform.position + player.transform.forward, Quaternion.identity);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f, m_shake;
    public Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponentInChildren<Camera>();
    }

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    public void UpdateCamera(float dt)
    {
        if (m_camera) m_camera.fieldOfView = m_fov;
        m_shake = Mathf.Max(0f, m_shake - dt);
    }

    // A shake felt by the local player, weaker with distance, none past the range.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player player = Player.m_localPlayer;
        float distance = player ? Vector3.Distance(player.transform.position, point) : float.MaxValue;
        if (distance < range) m_shake = Mathf.Max(m_shake, strength * (1f - distance / range));
    }
}

public class Tutorial : MonoBehaviour
{
    public class TutorialText
    {
        public string m_name = "", m_topic = "", m_label = "", m_text = "";
    }

    public static Tutorial instance;
    public List<TutorialText> m_texts = new();
    // The tutorials the raven has shown, by name.
    public readonly List<string> m_shown = new();

    private void Awake() => instance = this;

    public void ShowText(string name, bool force)
    {
        if (m_texts.Exists(t => t.m_name == name)) m_shown.Add(name);
    }
}

// Words by token: "$item_x" in a text becomes the word added for "item_x".
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private readonly Dictionary<string, string> m_words = new();

    public void AddWord(string key, string text) => m_words[key] = text;
    /// <summary>
    /// This stub always gives "English", and nothing can change it. The game's Localization gives
    /// whichever language the player has picked in the settings.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}
