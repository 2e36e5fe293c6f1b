using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec;

/// <summary>
/// Some monsters become champions: a name of their own, one element with its look and hit,
/// a larger body, a map pin, and exactly one trophy as their drop.
/// </summary>
internal static class Champions
{
    internal enum Element { None, Fire, Frost, Lightning, Smoke, Spirit, Poison }

    /// <summary>
    /// Indexed by (int)Element, as are Titles and Colors, so all four must keep the same order;
    /// index 0 belongs to None.
    /// </summary>
    internal static readonly string[] ElementNames =
        { "", "fire", "frost", "lightning", "smoke", "spirit", "poison" };

    /// <summary>Kept on the creature's ZDO, saying which element it is.</summary>
    internal static readonly int Key = StringExtensionMethods.GetStableHashCode("BelvoTec_Champion");

    private const float BaseChance = 0.01f;

    /// <summary>Two champions are never made closer together than this.</summary>
    private const float Spacing = 250f;
    private const float Growth = 1.25f;
    private const float DungeonHeight = 4500f;
    internal const float ElementShare = 0.3f;   // of every blow dealt becomes the element

    private static GameObject holder;

    private const float RehueFrom = 0.25f;
    private const float RehueSaturation = 0.8f;

    private static readonly string[] Given =
    {
        "Ulfrik", "Hrafna", "Bjarni", "Sigrun", "Thorgrim", "Ragna", "Eirik", "Astrid",
        "Halvard", "Gunnhild", "Skarde", "Ingrid", "Vemund", "Thyra", "Orm", "Ylva",
        "Brand", "Svala", "Kolbein", "Hild", "Grimar", "Asa", "Steinar", "Jorunn"
    };

    private static readonly string[][] Titles =
    {
        new string[0],
        new[] { "Emberhand", "the Scorched", "Ashmaw", "Flamebeard", "the Kindler", "Cinderjaw" },
        new[] { "Frostborn", "the Rimecold", "Icefang", "Winterheart", "the Frozen", "Hoarbreath" },
        new[] { "Stormcaller", "the Thunderstruck", "Sparkfang", "Skyfire", "the Crackling", "Thundermaw" },
        new[] { "Smokecloak", "the Smothering", "Ashveil", "the Choking", "the Hazed", "Reekmantle" },
        new[] { "the Hollow", "Ghostfire", "the Grave-lit", "the Pale", "Soulburner", "the Unresting" },
        new[] { "Venomtongue", "the Blighted", "Rotfang", "Bilebrand", "the Festering", "Gallmaw" }
    };

    internal static readonly Color[] Colors =
    {
        Color.white,
        new Color(1f, 0.55f, 0.15f),
        new Color(0.55f, 0.85f, 1f),
        new Color(1f, 0.95f, 0.55f),
        new Color(0.7f, 0.7f, 0.7f),
        new Color(0.7f, 0.5f, 1f),
        new Color(0.45f, 0.95f, 0.3f)
    };

    internal static Element Get(Character c)
    {
        var zdo = Creatures.Zdo(c);
        // A creature never made a champion has no key and reads as 0, which is None.
        return zdo == null ? Element.None : (Element)zdo.GetInt(Key, 0);
    }

    internal static bool Is(Character c) => Get(c) != Element.None;

    internal static string NameOf(Character c) => Creatures.Zdo(c)?.GetString(ZDOVars.s_overrideHoverName, "") ?? "";

    /// <summary>Rolls whether a wild monster with a champion body becomes a champion; most is the highest star count of its band.</summary>
    internal static bool TryMake(Character c, int most)
    {
        // A band whose most is zero stars never gets a champion.
        if (!Plugin.ChampionsOn.Value || most <= 0) return false;
        var ai = c.GetComponent<BaseAI>() as MonsterAI;
        if (ai == null || ai.IsEventCreature()) return false;
        if (!ChampionBody.Has(c)) return false;
        if (Bands.IsMember(c)) return false;

        // Example: a setting of 100 gives 0.01, a one in a hundred roll; 50 gives half that.
        float chance = BaseChance * Plugin.ChampionChance.Value / 100f;
        if (Random.value >= chance) return false;

        // Spaced out as well as rare, so one camp does not hold two or three of them.
        foreach (var other in Character.GetAllCharacters())
        {
            // Only characters currently loaded are counted, so spacing holds among those alone.
            if (other != null && other != c && Is(other) && Vector3.Distance(other.transform.position, c.transform.position) < Spacing) return false;
        }

        Make(c, most, Element.None);
        return true;
    }

    /// <summary>Makes a champion outright; Element.None picks a random element.</summary>
    internal static void Make(Character c, int most, Element element) => MakeNow(c, most, element);

    private static void MakeNow(Character c, int most, Element element)
    {
        var zdo = Creatures.Zdo(c);
        if (zdo == null) return;

        // One star above the band's most, at least three, capped by the setting and by five.
        int stars = Mathf.Min(Mathf.Max(most + 1, 3), Mathf.Min(5, Plugin.CreatureMaxStars.Value));

        // A level that does not change is neither written nor told.
        if (c.GetLevel() != stars + 1) c.SetLevel(stars + 1);

        zdo.Set(Creatures.ModKey, 0, false);
        Creatures.Assign(c, Creatures.PickModifier(c, false));

        // The upper bound is exclusive, so this picks 1 to 6 and never None; it relies on
        // ElementNames having one entry per Element.
        if (element == Element.None) element = (Element)Random.Range(1, ElementNames.Length);
        string name = MakeName(element);

        // Written before Attach below, which returns at once unless Is(c) already sees the
        // element.
        zdo.Set(Key, (int)element, false);
        zdo.Set(ZDOVars.s_overrideHoverName, name);   // Character.GetHoverName, so the hover text says who this is
        var p = c.transform.position;
        Plugin.Log.LogInfo($"[Champion] {Utils.GetPrefabName(c.gameObject)} became {name} ({ElementNames[(int)element]}, {stars} stars, {Creatures.Get(c)}) in {Heightmap.FindBiome(p)} at ({p.x:0}, {p.z:0})");
        Bands.Make(c);
        // Started here, not only in the sweep, so the look shows at once.
        Attach(c, "made");
    }

    private static string MakeName(Element e)
        => Given[Random.Range(0, Given.Length)] + " " + Titles[(int)e][Random.Range(0, Titles[(int)e].Length)];

    /// <summary>
    /// An element the way the game's own damage works: a damage type, so the resistances do their work.
    /// </summary>
    internal static void OnHit(HitData hit)
    {
        var attacker = hit.GetAttacker();
        if (!attacker) return;
        var element = Get(attacker);
        // Smoke returns before the physical is shrunk, so a smoke champion's blows stay as they
        // were.
        if (element == Element.None || element == Element.Smoke) return;

        float total = hit.m_damage.GetTotalPhysicalDamage();
        if (total <= 0f) return;

        // The physical a hit had shrinks to let the element in, so blows keep their weight rather
        // than turning into something stronger on top.
        const float physicalKept = 0.7f;
        // Example: 100 physical becomes 70 physical and 30 of the element, so the sum before
        // resistances is still 100.
        float extra = total * ElementShare;
        hit.m_damage.m_blunt *= physicalKept;
        hit.m_damage.m_slash *= physicalKept;
        hit.m_damage.m_pierce *= physicalKept;

        switch (element)
        {
            case Element.Fire: hit.m_damage.m_fire += extra; break;
            case Element.Frost: hit.m_damage.m_frost += extra; break;
            case Element.Lightning: hit.m_damage.m_lightning += extra; break;
            case Element.Spirit: hit.m_damage.m_spirit += extra; break;
            case Element.Poison: hit.m_damage.m_poison += extra; break;
        }
    }

    /// <summary>
    /// Resistant to its own element: a fire champion shrugs fire off and takes cold for it,
    /// and a frost champion the other way round.
    /// </summary>
    private static void Resist(Character c, Element element)
    {
        switch (element)
        {
            case Element.Fire:
                c.m_damageModifiers.m_fire = HitData.DamageModifier.Resistant;
                c.m_damageModifiers.m_frost = HitData.DamageModifier.Weak;
                break;
            case Element.Frost:
                c.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
                c.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
                break;
            case Element.Lightning:
                c.m_damageModifiers.m_lightning = HitData.DamageModifier.Resistant;
                break;
            case Element.Spirit:
                c.m_damageModifiers.m_spirit = HitData.DamageModifier.Resistant;
                break;
            case Element.Poison:
                c.m_damageModifiers.m_poison = HitData.DamageModifier.Resistant;
                break;
        }
    }

    /// <summary>Puts the look on a champion that does not have it yet; a second one is never made.</summary>
    internal static void Attach(Character c, string how = "sweep")
    {
        if (!Creatures.On || !Is(c) || c.GetComponent<Look>()) return;
        c.gameObject.AddComponent<Look>().Begin(how);
    }

    private static readonly Dictionary<Element, GameObject> templates = new();

    /// <summary>
    /// The game's own status-effect looks, copied from their start effects and kept inactive as templates.
    /// Smoke uses Smoked, Lightning and Frost their own, the rest Burning.
    /// </summary>
    internal static GameObject Template(Element element)
    {
        if (templates.TryGetValue(element, out var ready)) return ready;
        // A null is stored before the lookup, so an element whose look is not found is not
        // searched for again: its warning is logged once and later calls return null.
        templates[element] = null;

        string gameName = element switch
        {
            Element.Smoke => "Smoked",
            Element.Lightning => "Lightning",
            Element.Frost => "Frost",
            _ => "Burning",
        };
        // Only a start effect that carries particles is taken.
        var variant = element is Element.Poison or Element.Spirit ? 2 : 0;
        var statusEffect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(gameName.GetStableHashCode()) : null;
        var source = statusEffect?.m_startEffects?.m_effectPrefabs?.FirstOrDefault(d =>
            d != null && d.m_enabled && d.m_prefab
            && (d.m_variant < 0 || d.m_variant == variant)
            && d.m_prefab.GetComponentInChildren<ParticleSystem>(true));
        if (source == null)
        {
            Plugin.Log.LogWarning($"[Champion] the game's {gameName} look wasn't found; {ElementNames[(int)element]} champions show none.");
            return null;
        }

        if (!holder)
        {
            holder = new GameObject("BelvoTec_ChampionLooks");
            // The holder is inactive, so the templates under it never play; an Instantiate of a
            // template outside it keeps the template's own active state and plays.
            holder.SetActive(false);
            // Kept across scene loads, since the static dictionary below would otherwise hand out
            // destroyed templates.
            Object.DontDestroyOnLoad(holder);
        }

        var copy = Object.Instantiate(source.m_prefab, holder.transform);
        copy.name = "BelvoTec_Champion_" + ElementNames[(int)element];

        // Stripped down to one look: no network ID to clash with anyone, no timer to kill it, and no noise.
        foreach (var sync in copy.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(sync);
        foreach (var net in copy.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(net);
        foreach (var timed in copy.GetComponentsInChildren<TimedDestruction>(true)) Object.DestroyImmediate(timed);
        foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true))
        {
            // Audio on the root is left alone, since destroying the root would destroy the
            // template itself; a child that carries audio is removed whole.
            if (audio && audio.gameObject != copy) Object.DestroyImmediate(audio.gameObject);
        }

        // A spirit champion's look is repainted to its own hue.
        string rehueSummary = element == Element.Spirit ? ", " + Rehue(copy, ChampionBody.HueOf(element)) : "";

        templates[element] = copy;
        return copy;
    }

    /// <summary>
    /// Repaints every colour in a copied look towards a hue, keeping how bright each part was and
    /// capping its saturation, and returns a summary of what it changed. Pale and dark colours are left alone.
    /// </summary>
    internal static string Rehue(GameObject copy, float hue)
    {
        int colours = 0;

        Color Turn(Color c)
        {
            Color.RGBToHSV(c, out float hc, out float sc, out float vc);
            // Example: pure white has saturation 0 and is left as it is; an orange at saturation
            // 0.9 comes back at 0.8 in the new hue.
            if (sc < RehueFrom || vc < 0.05f) return c;
            // HDR is on so a value above one, as in a glowing colour, is kept rather than clamped.
            var turned = Color.HSVToRGB(hue, Mathf.Min(sc, RehueSaturation), vc, true);
            // Alpha does not survive the trip through HSV, so it is put back.
            turned.a = c.a;
            colours++;
            return turned;
        }

        Gradient TurnGradient(Gradient g)
        {
            if (g == null) return null;
            // The keys array is a copy, so a new gradient is built from the turned keys; alpha
            // keys are reused unchanged.
            var keys = g.colorKeys;
            for (int k = 0; k < keys.Length; k++) keys[k].color = Turn(keys[k].color);
            var turned = new Gradient { mode = g.mode };
            turned.SetKeys(keys, g.alphaKeys);
            return turned;
        }

        // Handled by mode: each mode keeps its colours in different fields.
        ParticleSystem.MinMaxGradient TurnAll(ParticleSystem.MinMaxGradient g) => g.mode switch
        {
            ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(Turn(g.color)),
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(Turn(g.colorMin), Turn(g.colorMax)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(TurnGradient(g.gradient)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(TurnGradient(g.gradientMin), TurnGradient(g.gradientMax)),
            _ => new ParticleSystem.MinMaxGradient(TurnGradient(g.gradient)) { mode = g.mode },
        };

        int lights = 0, cloned = 0;
        // Shared materials are never repainted in place: a repainted copy is handed to the renderers
        // of this look only, made once however many of them use it.
        var copies = new Dictionary<Material, Material>();

        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Module structs write straight through to the particle system, so nothing is assigned
            // back.
            var main = ps.main;
            main.startColor = TurnAll(main.startColor);

            var overTime = ps.colorOverLifetime;
            if (overTime.enabled) overTime.color = TurnAll(overTime.color);
        }

        foreach (var renderer in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            var mats = renderer.sharedMaterials;
            bool changed = false;
            for (int m = 0; m < mats.Length; m++)
            {
                var source = mats[m];
                if (!source) continue;

                if (!copies.TryGetValue(source, out var recoloured))
                {
                    recoloured = null;
                    bool copied = false;
                    foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                    {
                        if (!source.HasProperty(prop)) continue;
                        var before = source.GetColor(prop);
                        // The colour counter doubles as a change test, so these material colours
                        // are counted in the summary too.
                        int countBefore = colours;
                        var after = Turn(before);
                        // Only where the repaint actually moved this colour.
                        if (colours == countBefore) continue;
                        if (!copied) { recoloured = new Material(source); cloned++; copied = true; }
                        recoloured.SetColor(prop, after);
                    }
                    // A material with nothing to repaint is stored as null, so other renderers
                    // sharing it skip it without checking again.
                    copies[source] = recoloured;
                }
                if (!recoloured) continue;
                mats[m] = recoloured;
                changed = true;
            }
            // The array read from sharedMaterials is a copy and only takes effect once assigned
            // back.
            if (changed) renderer.sharedMaterials = mats;
        }

        foreach (var light in copy.GetComponentsInChildren<Light>(true))
        {
            int before = colours;
            light.color = Turn(light.color);
            if (colours != before) lights++;
        }

        return $"{colours} colours turned to hue {hue * 360f:0} ({lights} lights, {cloned} materials copied)";
    }

    private static Sprite TrophyIcon(Character c)
    {
        var drops = c.GetComponent<CharacterDrop>()?.m_drops;
        if (drops == null) return null;
        foreach (var d in drops)
        {
            var item = d?.m_prefab ? d.m_prefab.GetComponent<ItemDrop>() : null;
            if (item && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return item.m_itemData.GetIcon();
        }
        return null;
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverName))]
    internal static class TameableName
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (!Creatures.On) return;
            // Tameable.GetHoverName reads its own text, never the creature's, so a champion would
            // lose its name there. A tamed one that was given a name of its own keeps that one.
            var owner = __instance.GetComponent<Character>();
            if (!owner || !Is(owner)) return;
            // Tags are stripped first, so a tamed name made of tags alone still counts as empty.
            if (owner.IsTamed() && StringExtensionMethods.RemoveRichTextTags(__instance.GetText()).Length > 0) return;
            string name = NameOf(owner);
            if (name.Length > 0) __result = name;
        }
    }

    /// <summary>
    /// A champion drops exactly one trophy: every trophy in the drop list is removed and one is
    /// put back, taken from the list or else from the creature's own drop table.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class Loot
    {
        // Last, so every other patch's trophies are counted too.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (!Creatures.On || __result == null) return;
            var owner = __instance.GetComponent<Character>();
            if (!owner || !Is(owner)) return;

            GameObject trophy = null;
            // Walked backwards so RemoveAt does not skip the entry after it; the trophy kept is
            // the last one in the list.
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                if (!IsTrophy(__result[i].Key)) continue;
                if (!trophy) trophy = __result[i].Key;
                __result.RemoveAt(i);
            }
            // Taken from the table without its drop chance, so a champion whose table holds a
            // trophy always drops one; with none anywhere, no trophy is added.
            if (!trophy) trophy = __instance.m_drops?.FirstOrDefault(d => d != null && IsTrophy(d.m_prefab))?.m_prefab;

            // The amount is always one, whatever stack the list held.
            if (trophy) __result.Add(new KeyValuePair<GameObject, int>(trophy, 1));
        }

        private static bool IsTrophy(GameObject prefab)
        {
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return item && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Death
    {
        /// <summary>
        /// The log runs on every client that runs OnDeath; the burst below is sent only once, by
        /// the owner.
        /// </summary>
        private static void Prefix(Character __instance) => PrefixNow(__instance);
        private static void PrefixNow(Character __instance)
        {
            if (!Creatures.On || !Is(__instance)) return;
            var element = Get(__instance);
            ChampionBody.Dying = element;
            var p = __instance.transform.position;
            Plugin.Log.LogInfo($"[Champion] {Champions.NameOf(__instance)} ({Utils.GetPrefabName(__instance.gameObject)}, {Champions.ElementNames[(int)element]}) died at ({p.x:0}, {p.z:0})");
            var view = Creatures.View(__instance);
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            // Only the owner sends the burst, and only for a wild champion.
            if (!__instance.IsTamed()) ChampionFx.SendBurst(__instance, element);
        }

        /// <summary>
        /// A finalizer runs even when OnDeath throws, so Dying is never left set.
        /// </summary>
        private static void Finalizer() => ChampionBody.Dying = Element.None;
    }

    /// <summary>
    /// One champion's look, following it and gone the moment it is: its resistance, size, map pin,
    /// warnings to the local player and the element effect on its body and on its club.
    /// </summary>
    internal class Look : MonoBehaviour
    {
        Character character;
        // The element effect on the body or the hand.
        GameObject effect;
        // The element effect at the end of the club.
        GameObject endEffect;
        /// <summary>
        /// Starts at zero, so the first Grow always applies; a scale equal to this is taken as
        /// already grown.
        /// </summary>
        Vector3 lastSet;   // the size this set last, so a size that differs from it means somebody has put it back.
        float growth = Growth;
        float next;
        bool alerted;
        bool warned;
        Minimap.PinData pin;

        internal void Begin(string how) => BeginNow(how);
        void BeginNow(string how)
        {
            character = GetComponent<Character>();
            // Resistances live on this instance, not the ZDO, so they are set again each time a
            // look begins.
            Resist(character, Get(character));
            // From the synced record, so a champion that comes back into view, or whose host changes, picks up where it was.
            alerted = Creatures.Zdo(character)?.GetBool(ZDOVars.s_alert, false) ?? false;
            ChampionBody.Wear(character, Get(character));
            ChampionBody.EnsureClubSet(character);
            growth = Growth;
            Grow();
            Tick();
            next = Time.time + 0.5f;
        }

        void Grow()
        {
            // Only while above the dungeon height.
            var p = transform.position;
            // Example: a scale of 1 becomes 1.25. Below the dungeon height the size is left as it
            // is.
            if (p.y < DungeonHeight && transform.localScale != lastSet)
            { transform.localScale *= growth; lastSet = transform.localScale; }
        }

        void Update()
        {
            if (!character) return;
            Grow();
            // Followed rather than left where the mark went up.
            if (pin != null) pin.m_pos = transform.position;
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            Tick();
        }

        void Tick()
        {
            var element = Get(character);
            // Destroying the component runs OnDestroy, which takes down the pin and both effects.
            if (element == Element.None || !Creatures.On) { Destroy(this); return; }

            // Alert is read from the synced record, whoever owns the creature.
            var zdo = Creatures.Zdo(character);
            // The field alerted holds the previous tick's value, so the notice below fires only
            // when alert turns on.
            bool alertedNow = zdo?.GetBool(ZDOVars.s_alert, false) == true;
            // A warning from further off, before the champion has noticed anyone.
            if (Player.m_localPlayer && !character.IsTamed() && !character.IsDead())
            {
                float distance = Vector3.Distance(Player.m_localPlayer.transform.position, transform.position);
                // Warned within 90, reset only past 110, so a player standing near 90 is not
                // warned over and over.
                if (!warned && !alertedNow && distance < 90f) { warned = true; ChampionFx.Warn(character, element); }
                // A wider reset than the reach, so a player at the edge is not warned again and again.
                else if (warned && distance > 110f) warned = false;
            }

            if (alertedNow && !alerted && !character.IsTamed() && !character.IsDead()
                && Player.m_localPlayer
                && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 40.0f)
            { ChampionFx.Notice(character, element); }
            alerted = alertedNow;

            // The pin is kept only for a living, wild champion; death or taming removes it.
            Mark(!character.IsDead() && !character.IsTamed());
            ChampionBody.Refresh();
            ChampionBody.KeepClub(character);
            bool wantEffects = Plugin.ChampionEffects.Value
                && !character.IsDead() && !ChampionFx.Headless;
            if (wantEffects && !effect && !ChampionBody.LookOnClubOnly(character))
            {
                GameObject template = Template(element);
                if (template)
                {
                    // On the palm where there is one, else at the centre of the body.
                    Transform palm = ChampionBody.Palm(character);
                    // Example: radius 1 gives a body effect of size 2, or 0.44 on a palm; the club
                    // end below gets 0.22.
                    float size = character.GetRadius() * 2f
                        * (palm ? ChampionBody.PalmShare : 1f);
                    effect = Instantiate(template,
                        palm ? palm.position : character.GetCenterPoint(),
                        palm ? palm.rotation : transform.rotation);
                    effect.transform.localScale = new Vector3(size, size, size);
                    // The size was set before parenting and world position is kept, so the
                    // effect's world size does not scale with the grown body.
                    effect.transform.SetParent(palm ? palm : transform, true);
                }
            }
            else if (!wantEffects && effect) Destroy(effect);

            Transform clubEnd = ChampionBody.ClubEnd(character);
            // A smaller copy at the end of the club, on the same switch.
            if (wantEffects && clubEnd && !endEffect)
            {
                GameObject template = Template(element);
                if (template)
                {
                    float size = character.GetRadius() * 2f * ChampionBody.ClubEndShare;
                    endEffect = Instantiate(template, clubEnd.position, clubEnd.rotation);
                    endEffect.transform.localScale = new Vector3(size, size, size);
                    endEffect.transform.SetParent(clubEnd, true);
                }
            }
            else if (!wantEffects || !clubEnd)
            {
                // Removed when effects are turned off or the club end is gone.
                if (endEffect) Destroy(endEffect);
            }
        }

        void Mark(bool want)
        {
            if (!Minimap.instance) return;
            if (!want) { if (pin != null) { Minimap.instance.RemovePin(pin); pin = null; } return; }
            if (pin != null) return;

            var who = NameOf(character);
            pin = Minimap.instance.AddPin(transform.position, Minimap.PinType.Boss,
                Localization.instance.Localize(string.IsNullOrEmpty(who) ? character.m_name : who), false, false);
            // With no trophy in the drop table the pin keeps the boss icon.
            var icon = TrophyIcon(character);
            if (icon) pin.m_icon = icon;
        }

        void OnDestroy()
        {
            if (pin != null && Minimap.instance) Minimap.instance.RemovePin(pin);
            pin = null;
            if (effect) Destroy(effect);
            if (endEffect) Destroy(endEffect);
            ChampionBody.Undress(gameObject);
        }
    }

}
