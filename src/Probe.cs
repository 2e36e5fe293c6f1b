/*
 * Writes two text reports about weapon and effect prefabs to the BepInEx root folder the first
 * time the Harmony postfix on Player.OnSpawned runs for the local player. The postfix walks the
 * fixed Items list and, for each prefab, DumpItem prints the shared item values, both attacks
 * through DumpAttack, and the whole transform hierarchy through DumpTree, which calls DumpMaterial
 * for each renderer material. AoeReport then builds a second report of attacks that spawn prefabs,
 * frost-looking Aoe prefabs and frost-like status effects, using DumpAoe for each prefab it finds.
 * F, V, C, Effects and Dmg format values into the shared StringBuilder. The static done flag and
 * SeenMaterials set keep their contents for the process lifetime, so the dump happens once and
 * each material's properties are printed in full only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelvoTec;

// Read-only dump of weapon prefabs: their values, attacks, projectiles and every visual child.
// Runs once on the local player's spawn; Prepare() returns false, so the patch is disabled.
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class Probe
{
    // Weapons whose data is dumped.
    private static readonly string[] Items =
    {
        "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "Battleaxe",
        "SpearFlint", "SpearBronze", "SpearElderbark", "SpearWolfFang",
        "MaceSilver", "KnifeSilver", "MaceIron",
        "AxeBlackMetal", "AxeJotunBane", "SpearCarapace", "SwordMistwalker", "KnifeSkollAndHati",
    };

    /// <summary>
    /// Never reset, so respawns later in the same session leave the logs alone.
    /// </summary>
    private static bool done;
    /// <summary>
    /// Keys combine the material name with its instance id, and the set is shared by every item, so
    /// a material used by two weapons is listed in full only under the first weapon that reaches
    /// it.
    /// </summary>
    private static readonly HashSet<string> SeenMaterials = new();

    private static bool Prepare() => false;

    /// <summary>
    /// Uses at most three decimals, drops trailing zeros and always writes a dot as the separator
    /// whatever the locale: 1.23456 becomes "1.235" and 2 becomes "2".
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static string V(Vector3 v) => $"({F(v.x)},{F(v.y)},{F(v.z)})";
    private static string C(Color c) => $"({F(c.r)},{F(c.g)},{F(c.b)},{F(c.a)})";

    static void Postfix(Player __instance)
    {
        var db = ObjectDB.instance;
        // Leaves without doing anything if the dump already ran, if the spawned player is not the
        // local one, or if ObjectDB is missing or cannot yet return AxeStone, which is taken as
        // the sign that its item list is filled.
        if (done || __instance != Player.m_localPlayer || !db || !db.GetItemPrefab("AxeStone")) return;
        // Set before the try block, so a dump that throws is not retried on the next spawn.
        done = true;

        var sb = new StringBuilder();
        // An exception anywhere in the loop stops the remaining items, but the text gathered so
        // far is still written, followed by the error.
        try
        {
            foreach (var name in Items)
            {
                var go = db.GetItemPrefab(name);
                // Missing names are reported in place and the loop moves on to the next name.
                if (!go) { sb.AppendLine($"## {name}: not found"); continue; }
                DumpItem(sb, go);
            }
            // Passing true makes inactive children count too; destroyed or null entries in m_items
            // are filtered out first.
            var withScaler = db.m_items.Where(i => i && i.GetComponentInChildren<ParticleIntensityScaler>(true))
                .Select(i => i.name).ToList();
            sb.AppendLine($"## Items with ParticleIntensityScaler: {withScaler.Count}: {string.Join(", ", withScaler)}");
        }
        catch (Exception e)
        {
            sb.AppendLine($"PROBE ERROR {e}");
        }
        // Overwrites the previous log rather than appending to it.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "BelvoTec-probe.log"), sb.ToString());

        // Has its own try, so a failure here is only logged as a warning and does not affect the
        // first file, which is already written.
        try { File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "BelvoTec-probe-aoe.log"), AoeReport(db)); }
        catch (Exception e) { Plugin.Log.LogWarning($"AoE probe: {e}"); }

        Plugin.Log.LogInfo("Probe written to BelvoTec-probe.log");
    }

    private static void DumpItem(StringBuilder sb, GameObject go)
    {
        // Assumes the prefab has an ItemDrop; without one this throws and lands in the catch of
        // Postfix.
        var s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        // Localize turns the stored name token into the display name for the current language.
        sb.AppendLine($"## {go.name}: {Localization.instance.Localize(s.m_name)} type {s.m_itemType} anim {s.m_animationState} skill {s.m_skillType} attachOverride {s.m_attachOverride} " +
                      $"maxQuality {s.m_maxQuality} weight {F(s.m_weight)} equipDuration {F(s.m_equipDuration)} durability {F(s.m_maxDurability)}+{F(s.m_durabilityPerLevel)} " +
                      $"blockPower {F(s.m_blockPower)} parry {F(s.m_timedBlockBonus)} attackForce {F(s.m_attackForce)} backstab {F(s.m_backstabBonus)} toolTier {s.m_toolTier}");
        sb.AppendLine($"   damages {Dmg(s.m_damages)} perLevel {Dmg(s.m_damagesPerLevel)} " +
                      $"attackStatus {(s.m_attackStatusEffect ? s.m_attackStatusEffect.name : "-")} equipStatus {(s.m_equipStatusEffect ? s.m_equipStatusEffect.name : "-")}");
        sb.AppendLine($"   hit effects {Effects(s.m_hitEffect)} | blocked {Effects(s.m_blockEffect)} | trigger {Effects(s.m_triggerEffect)} | trail {Effects(s.m_trailStartEffect)}");
        DumpAttack(sb, "primary", s.m_attack);
        DumpAttack(sb, "secondary", s.m_secondaryAttack);
        // The hierarchy starts at the prefab root with the same three-space indent as the lines
        // above it.
        DumpTree(sb, go.transform, "   ");
    }

    /// Where the area effects on frost weapons come from: does anything fire AoE on trigger,
    /// and does any Aoe prefab apply a frost status directly?
    private static string AoeReport(ObjectDB db)
    {
        var sb = new StringBuilder();

        sb.AppendLine("## Attacks that spawn something on trigger or on hit");
        foreach (var go in db.m_items)
        {
            // Entries that are null, lack an ItemDrop or have no shared data are skipped.
            var st = go ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (st == null) continue;
            // Pairing each attack with a label lets primary and secondary go through the same
            // checks and output.
            foreach (var (label, atk) in new[] { ("primary", st.m_attack), ("secondary", st.m_secondaryAttack) })
            {
                // Only attacks with at least one spawn prefab are reported.
                if (atk == null || (!atk.m_spawnOnTrigger && !atk.m_spawnOnHit)) continue;
                sb.AppendLine($"{go.name} {label} '{atk.m_attackAnimation}' type {atk.m_attackType}: " +
                    $"onTrigger {(atk.m_spawnOnTrigger ? atk.m_spawnOnTrigger.name : "-")} " +
                    $"onHit {(atk.m_spawnOnHit ? atk.m_spawnOnHit.name : "-")} " +
                    $"chance {F(atk.m_spawnOnHitChance)} range {F(atk.m_attackRange)} height {F(atk.m_attackHeight)} offset {F(atk.m_attackOffset)}");
                if (atk.m_spawnOnTrigger) DumpAoe(sb, atk.m_spawnOnTrigger, "   ");
                if (atk.m_spawnOnHit) DumpAoe(sb, atk.m_spawnOnHit, "   ");
            }
        }

        sb.AppendLine("## Aoe prefabs with frost damage, a frost status, or an icy name");
        // Scans every networked prefab, not only items, since area effects are usually separate
        // prefabs.
        foreach (var go in ZNetScene.instance.m_prefabs)
        {
            if (!go) continue;
            var aoe = go.GetComponentInChildren<Aoe>(true);
            var n = go.name.ToLowerInvariant();
            // Matches on the lowercased name, so a prefab called "vfx_Frost_Hit" counts as icy
            // through "frost".
            bool icy = n.Contains("ice") || n.Contains("frost") || n.Contains("freez") || n.Contains("snow") || n.Contains("cold");
            // A prefab is dumped when it carries an Aoe and has positive frost damage, a status
            // name containing "frost" (a null status is treated as empty), or an icy name;
            // continue keeps it from also reaching the effect branch below.
            if (aoe && (aoe.m_damage.m_frost > 0f || (aoe.m_statusEffect ?? "").ToLowerInvariant().Contains("frost") || icy))
            { DumpAoe(sb, go, ""); continue; }
            // Icy effect prefabs without a qualifying Aoe get only the distinct type names of
            // their components.
            if (icy && (n.StartsWith("fx_") || n.StartsWith("vfx_")))
                sb.AppendLine($"effect {go.name}: {string.Join(", ", go.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct())}");
        }

        sb.AppendLine("## Frost-like status effects");
        foreach (var se in db.m_StatusEffects)
        {
            if (!se) continue;
            // Uses the same substrings as the prefab check, without "ice" and "snow".
            if (!se.name.ToLowerInvariant().Contains("frost") && !se.name.ToLowerInvariant().Contains("freez") && !se.name.ToLowerInvariant().Contains("cold")) continue;
            sb.AppendLine($"{se.name} ({se.GetType().Name}) ttl {F(se.m_ttl)} '{Localization.instance.Localize(se.m_name)}'");
        }
        return sb.ToString();
    }

    private static void DumpAoe(StringBuilder sb, GameObject go, string pad)
    {
        // Searches inactive children too, since the Aoe need not sit on the root.
        var aoe = go.GetComponentInChildren<Aoe>(true);
        sb.Append($"{pad}{go.name}");
        // Without an Aoe only the name is written, followed by any particles and lights.
        if (aoe) sb.Append($": Aoe radius {F(aoe.m_radius)} useAttack {aoe.m_useAttackSettings} dmg {Dmg(aoe.m_damage)} status '{aoe.m_statusEffect}' "
            + $"enemy {aoe.m_hitEnemy} friendly {aoe.m_hitFriendly} owner {aoe.m_hitOwner} props {aoe.m_hitProps} terrain {aoe.m_hitTerrain} "
            + $"ttl {F(aoe.m_ttl)} delay {F(aoe.m_activationDelay)} interval {F(aoe.m_hitInterval)} onGround {aoe.m_placeOnGround} attach {aoe.m_attachToCaster} "
            + $"hitFx {Effects(aoe.m_hitEffects)} initFx {Effects(aoe.m_initiateEffect)}");
        sb.AppendLine();
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // A particle system without its own renderer, or whose renderer has no material,
            // prints "-" for the material.
            sb.AppendLine($"{pad}   particles {ps.name}: max {ps.main.maxParticles} life {F(ps.main.startLifetime.constantMax)} size {F(ps.main.startSize.constantMax)} color {C(ps.main.startColor.color)} material {(r && r.sharedMaterial ? r.sharedMaterial.name + "/" + r.sharedMaterial.shader.name : "-")}");
        }
        foreach (var light in go.GetComponentsInChildren<Light>(true))
            sb.AppendLine($"{pad}   light {light.name} {C(light.color)} {F(light.intensity)} range {F(light.range)}");
    }

    /// <summary>
    /// Gives "-" when the list or its array is null and an empty string when no entry has a prefab;
    /// entries without a prefab are skipped.
    /// </summary>
    private static string Effects(EffectList list) => list?.m_effectPrefabs == null
        ? "-" : string.Join(",", list.m_effectPrefabs.Where(e => e?.m_prefab).Select(e => e.m_prefab.name));

    private static string Dmg(HitData.DamageTypes d)
    {
        // Lists all ten damage types in a fixed order, zeros included, so lines can be compared
        // column by column.
        return $"blunt {F(d.m_blunt)} slash {F(d.m_slash)} pierce {F(d.m_pierce)} chop {F(d.m_chop)} pickaxe {F(d.m_pickaxe)} " +
               $"fire {F(d.m_fire)} frost {F(d.m_frost)} lightning {F(d.m_lightning)} poison {F(d.m_poison)} spirit {F(d.m_spirit)}";
    }

    private static void DumpAttack(StringBuilder sb, string label, Attack a)
    {
        // A missing attack still gets a line, so every item shows both a primary and a secondary
        // entry.
        if (a == null) { sb.AppendLine($"   {label}: none"); return; }
        // Velocity and accuracy are each written as two values joined by a dash, in the order the
        // fields appear here.
        sb.AppendLine($"   {label}: type {a.m_attackType} anim '{a.m_attackAnimation}' random {a.m_attackRandomAnimations} chain {a.m_attackChainLevels} " +
                      $"stamina {F(a.m_attackStamina)} eitr {F(a.m_attackEitr)} " +
                      $"dmg x{F(a.m_damageMultiplier)} force x{F(a.m_forceMultiplier)} stagger x{F(a.m_staggerMultiplier)} lastChain x{F(a.m_lastChainDamageMultiplier)} " +
                      $"range {F(a.m_attackRange)} height {F(a.m_attackHeight)} " +
                      $"angle {F(a.m_attackAngle)} ray {F(a.m_attackRayWidth)} speed {F(a.m_speedFactor)}/{F(a.m_speedFactorRotation)} consume {a.m_consumeItem} special {a.m_specialHitType}/{a.m_specialHitSkill} " +
                      $"projectile {(a.m_attackProjectile ? a.m_attackProjectile.name : "-")} vel {F(a.m_projectileVelMin)}-{F(a.m_projectileVel)} acc {F(a.m_projectileAccuracy)}-{F(a.m_projectileAccuracyMin)} " +
                      $"launch {F(a.m_launchAngle)} startFx {Effects(a.m_startEffect)} hitFx {Effects(a.m_hitEffect)} trigFx {Effects(a.m_triggerEffect)}");
        // The projectile prefab gets its own hierarchy dump, indented one level deeper than the
        // attack line.
        if (a.m_attackProjectile)
        {
            var p = a.m_attackProjectile.GetComponent<Projectile>();
            // Projectile is looked up only on the root of the projectile prefab.
            if (p)
                sb.AppendLine($"      projectile {p.name}: gravity {F(p.m_gravity)} drag {F(p.m_drag)} ttl {F(p.m_ttl)} rayRadius {F(p.m_rayRadius)} spin {F(p.m_rotateVisual)}/{F(p.m_rotateVisualY)}/{F(p.m_rotateVisualZ)} respawnItem {p.m_respawnItemOnHit} stayStatic {p.m_stayAfterHitStatic} stayDynamic {p.m_stayAfterHitDynamic} attachBone {p.m_attachToClosestBone} visual {(p.m_visual ? p.m_visual.name : "-")} hitFx {Effects(p.m_hitEffects)}");
            DumpTree(sb, a.m_attackProjectile.transform, "      ");
        }
    }

    private static void DumpTree(StringBuilder sb, Transform t, string pad)
    {
        // Transform is left out because every node has one; null entries, such as components whose
        // script cannot load, are filtered out.
        var components = t.GetComponents<Component>().Where(c => c && c is not Transform).Select(c => c.GetType().Name);
        // activeSelf shows only the node's own flag, not whether a parent disables it; OFF is
        // uppercase so it stands out.
        sb.AppendLine($"{pad}- {t.name} [{(t.gameObject.activeSelf ? "on" : "OFF")}] pos {V(t.localPosition)} rot {V(t.localEulerAngles)} scale {V(t.localScale)} layer {LayerMask.LayerToName(t.gameObject.layer)}: {string.Join(", ", components)}");

        foreach (var r in t.GetComponents<Renderer>())
        {
            // Skinned renderers keep their mesh themselves; other renderers are read through a
            // MeshFilter, and those without one print no mesh line.
            var mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            // Triangle count is index count over three, e.g. 36 indices give 12; it is read only
            // when the mesh is CPU-readable, otherwise "?" is printed.
            if (mesh)
                sb.AppendLine($"{pad}    mesh {mesh.name} verts {mesh.vertexCount} tris {(mesh.isReadable ? (mesh.triangles.Length / 3).ToString() : "?")} bounds {V(mesh.bounds.center)} size {V(mesh.bounds.size)} readable {mesh.isReadable}");
            sb.AppendLine($"{pad}    renderer shadows {r.shadowCastingMode} enabled {r.enabled}");
            // sharedMaterials is used because reading materials would create per-renderer copies.
            foreach (var m in r.sharedMaterials)
                DumpMaterial(sb, m, pad + "    ");
        }

        var light = t.GetComponent<Light>();
        if (light)
            sb.AppendLine($"{pad}    light {light.type} color {C(light.color)} intensity {F(light.intensity)} range {F(light.range)} shadows {light.shadows} bounce {F(light.bounceIntensity)} enabled {light.enabled}");

        var ps = t.GetComponent<ParticleSystem>();
        if (ps)
        {
            var main = ps.main; var emission = ps.emission; var shape = ps.shape;
            // Each curve prints its constant and min-max values side by side, since the mode in
            // use is not checked.
            sb.AppendLine($"{pad}    particles startColor {C(main.startColor.color)}/{C(main.startColor.colorMin)}-{C(main.startColor.colorMax)} mode {main.startColor.mode} size {F(main.startSize.constant)}/{F(main.startSize.constantMin)}-{F(main.startSize.constantMax)} " +
                          $"life {F(main.startLifetime.constant)}/{F(main.startLifetime.constantMin)}-{F(main.startLifetime.constantMax)} speed {F(main.startSpeed.constant)} max {main.maxParticles} space {main.simulationSpace} gravity {F(main.gravityModifier.constant)} " +
                          $"rate {F(emission.rateOverTime.constant)}/{F(emission.rateOverTime.constantMax)} dist {F(emission.rateOverDistance.constant)} shape {(shape.enabled ? shape.shapeType.ToString() : "off")} meshRenderer {(shape.meshRenderer ? shape.meshRenderer.name : "-")} skinned {(shape.skinnedMeshRenderer ? shape.skinnedMeshRenderer.name : "-")} mesh {(shape.mesh ? shape.mesh.name : "-")} radius {F(shape.radius)}");
        }

        var scaler = t.GetComponent<ParticleIntensityScaler>();
        if (scaler)
            sb.AppendLine($"{pad}    intensityScaler maxQuality {scaler.maxQuality} perLevel {F(scaler.itemDropLevelMultiplier)} lights {scaler.scaleLights} lightMax {F(scaler.lightIntensityMax)} colorMax {F(scaler.intensityColorMax)} emission {scaler.scaleEmission} size {scaler.scaleSize} alpha {scaler.scaleAlpha}");

        // Recurses depth-first; indent grows by two spaces per level, so nesting in the output
        // mirrors the hierarchy.
        foreach (Transform child in t)
            DumpTree(sb, child, pad + "  ");
    }

    // Every shader property is dumped with its value, not just a list of names.
    private static void DumpMaterial(StringBuilder sb, Material m, string pad)
    {
        // Empty material slots still get a line, so slot positions stay visible.
        if (!m)
        {
            sb.AppendLine($"{pad}material null");
            return;
        }
        // Add returns false for a key already in the set, and the repeat gets a one-line mention
        // instead of a full dump.
        if (!SeenMaterials.Add(m.name + m.GetInstanceID()))
        {
            sb.AppendLine($"{pad}material {m.name} (again)");
            return;
        }
        var shader = m.shader;
        sb.AppendLine($"{pad}material {m.name} shader {shader.name} queue {m.renderQueue} keywords [{string.Join(" ", m.shaderKeywords)}]");
        var props = new List<string>();
        // Walks the shader's declared properties by index and reads each value from the material
        // by name.
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            var n = shader.GetPropertyName(i);
            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Color: props.Add($"{n}={C(m.GetColor(n))}"); break;
                // Vectors use Vector4's own string form rather than F, so their number format
                // differs from the other values.
                case ShaderPropertyType.Vector: props.Add($"{n}={m.GetVector(n)}"); break;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range: props.Add($"{n}={F(m.GetFloat(n))}"); break;
                // Textures show name and pixel size, or "-" when the slot is empty.
                case ShaderPropertyType.Texture:
                    var tex = m.GetTexture(n);
                    props.Add($"{n}={(tex ? $"{tex.name}:{tex.width}x{tex.height}" : "-")}"); break;
            }
        }
        // All properties of one material go on a single indented line.
        sb.AppendLine($"{pad}  {string.Join(" ", props)}");
    }
}
