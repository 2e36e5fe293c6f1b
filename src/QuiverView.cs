/*
 * Builds a model of the worn quiver, with its loaded arrows, on every client's copy of a player.
 * Every quarter second the owning local player writes tier, placement, size, arrow item and arrow
 * count to the player's zdo. Each client reads those values with the worn gear's hashes into a
 * key, and rebuilds the model only when that key changes. The build places the quiver against the
 * rest pose, pushes it clear of the body and gear, and parents it to a bone so it follows
 * animation. A per-name dye entry then nudges the built pose, and it is rechecked every frame for
 * the local player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelvoTec
{
    // Makes a quiver show, with the carried arrows in it.
    // The owner writes what it wears to its zdo, and every client builds the model from that.
    // The body is skinned and animated. So the quiver is worked out against the rest pose,
    // from the two bones near where it sits, and hung on one of them so it follows the pose.
    internal class QuiverView : MonoBehaviour
    {
        /// <summary>
        /// Built quivers are named with this prefix through Name, and that name is what dye entries
        /// are looked up by.
        /// </summary>
        internal const string NamePrefix = "potato_quiver:";
        /// <summary>
        /// Seconds between full passes of Update.
        /// </summary>
        private const float Every = 0.25f;
        // The length of an arrow, as a share of the quiver's height.
        private const float ArrowLength = 1.3f;
        // How far the arrows stick out of the quiver and spread from its middle, as a share of its size.
        private const float StickOut = 0.35f;
        // The room left between the quiver and the body.
        private const float Gap = 0.01f;
        /// <summary>
        /// The push found by Fit is clamped to this range, so a quiver moves out at most 0.06 and
        /// in at most 0.08.
        /// </summary>
        private const float MostOut = 0.06f;
        private const float MostIn = 0.08f;
        /// <summary>
        /// Largest swing of the quiver's bottom, in degrees.
        /// </summary>
        private const float MostSwing = 25f;
        /// <summary>
        /// The zdo keys that the owner writes and every client reads.
        /// </summary>
        private static readonly int KeyTier = StringExtensionMethods.GetStableHashCode("potato_quiver");
        private static readonly int KeyArrow = StringExtensionMethods.GetStableHashCode("potato_quiver_arrow");
        private static readonly int KeyCount = StringExtensionMethods.GetStableHashCode("potato_quiver_count");
        private static readonly int KeyPlace = StringExtensionMethods.GetStableHashCode("potato_quiver_place");
        private static readonly int KeySize = StringExtensionMethods.GetStableHashCode("potato_quiver_size");
        /// <summary>
        /// This string holds a list of name=entry parts split by ';'.
        /// </summary>
        private static readonly int DyeKey = StringExtensionMethods.GetStableHashCode("PotatoDye.Holster");
        /// <summary>
        /// These read VisEquipment's lists of worn gear instances by field name, so Fit can fit
        /// around the gear's meshes.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestParts = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegParts = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> BeltParts = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_utilityItemInstances");
        /// <summary>
        /// Hashes of the worn chest, leg and belt items, joined into the rebuild key.
        /// </summary>
        internal static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        internal static readonly AccessTools.FieldRef<VisEquipment, int> LegHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        internal static readonly AccessTools.FieldRef<VisEquipment, int> BeltHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");
        /// <summary>
        /// Arrow shapes cached by item hash, misses included.
        /// </summary>
        private static readonly Dictionary<int, ArrowShape> shapes = new Dictionary<int, ArrowShape>();
        /// <summary>
        /// For example, a tier prefab "Q" on the back gives NamePrefix + "Q.Back".
        /// </summary>
        internal static string Name(Quivers.Tier t, QuiverPlace place) { return NamePrefix + t.Prefab + "." + place; }
        private Player player;
        private ZNetView nview;
        /// <summary>
        /// The Time.time of the next full pass.
        /// </summary>
        private float next;
        /// <summary>
        /// The root of the built quiver, or null when nothing is shown.
        /// </summary>
        private GameObject shown;
        /// <summary>
        /// The local pose set by Build, kept so each dye move starts from it and moves do not add
        /// up.
        /// </summary>
        private Vector3 builtPos;
        private Quaternion builtTurn;
        /// <summary>
        /// The key of the built quiver, where "" means none is shown.
        /// </summary>
        private string shownKey = "";
        /// <summary>
        /// The dye entry now applied, so that an unchanged entry is skipped.
        /// </summary>
        private string shownDye = "";
        private string arrowsSeen = "";
        private void Awake()
        {
            player = GetComponent<Player>(); nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// This stops a removed component from leaving its quiver hanging on a bone.
        /// </summary>
        private void OnDestroy() { if (shown) Destroy(shown); }

        /// <summary>
        /// Between passes only the dye is refreshed, while a full pass writes, reads the zdo and
        /// rebuilds when needed.
        /// </summary>
        private void Update()
        {
            if (!nview || !nview.IsValid()) return;
            // The dye can be moved about by the local player, so it is checked every frame for them.
            if (Time.time < next) { if (shown && player == Player.m_localPlayer) ApplyDye(nview.GetZDO()); return; }
            next = Time.time + Every;
            var zdo = nview.GetZDO();
            // Only the owning local player writes, and every other copy only reads.
            if (player == Player.m_localPlayer && nview.IsOwner()) Write(zdo);
            // A stored 0 becomes -1, meaning no quiver.
            int tier = zdo.GetInt(KeyTier, 0) - 1;
            var place = (QuiverPlace)zdo.GetInt(KeyPlace, 0);
            // Size is a percent, so 100 is full size and 80 builds at 0.8.
            int size = zdo.GetInt(KeySize, 100);
            int arrowHash = zdo.GetInt(KeyArrow, 0);
            int arrowCount = zdo.GetInt(KeyCount, 0);
            // The gear worn under it changes the fit, so it is part of the key.
            var vis = GetComponent<VisEquipment>();
            string ids = vis == null ? "" : ChestHash(vis) + "|" + LegHash(vis) + "|" + BeltHash(vis);
            // The key is "" for no tier, a tier out of range, or Hidden, and a value like
            // "2|Back|100|h|6|a|b|c" otherwise.
            string key = tier < 0 || tier >= Quivers.Tiers.Length || place == QuiverPlace.Hidden ? "" : string.Format("{0}|{1}|{2}|{3}|{4}|{5}", tier, place, size, arrowHash, arrowCount, ids);
            // A key with no model also rebuilds, which covers a quiver destroyed from outside.
            if (key != shownKey || (key != "" && !shown))
            {
                if (shown) Destroy(shown);
                // shownDye is cleared so that ApplyDye moves the new model even when the entry is
                // unchanged.
                shown = null; shownKey = key; shownDye = "";
                if (key != "") shown = Build(Quivers.Tiers[tier], place, size / 100f, arrowHash, arrowCount);
                // A failed Build leaves shownKey at "", so the next pass sees a changed key and
                // tries again.
                if (key != "" && !shown)
                {
                    // Not built. Tried again on the next pass.
                    shownKey = "";
                    return;
                }
                if (shown) { builtPos = shown.transform.localPosition; builtTurn = shown.transform.localRotation; }
            }
            ApplyDye(zdo);
        }
        // Moves and turns the built quiver by the entry stored for it under the dye key.
        private void ApplyDye(ZDO zdo)
        {
            if (!shown) return;
            // The lookup is by object name, which comes from Name, so each tier and place has its
            // own entry.
            string entry = DyeEntry(zdo.GetString(DyeKey, ""), shown.name);
            if (entry == shownDye) return;
            shownDye = entry;
            DyePlace(entry, out var move, out var turn);
            // An entry "0,0.02,0,0,10,0" lifts the quiver 0.02 and turns it 10 degrees about y,
            // both in the bone's space.
            shown.transform.localPosition = builtPos + move;
            shown.transform.localRotation = turn * builtTurn;
        }
        private void Write(ZDO zdo)
        {
            // Closed slots are emptied first, before what is worn is read.
            Quivers.Slots.EmptyClosedSlots(player);
            // The tier is written one up, so 0 means none.
            var worn = Quivers.Worn();
            int tier = worn == null ? 0 : worn.Index + 1;
            // What is loaded. Only arrows count.
            var ammo = player.GetAmmoItem();
            // A loaded item that is not an arrow is ignored.
            ItemDrop.ItemData loaded = Quivers.IsArrow(ammo) ? ammo : null;
            int count = 0;
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (!Quivers.IsArrow(item)) continue;
                // With no arrow loaded, the first arrow in the inventory decides which kind is
                // shown.
                loaded = loaded ?? item;
                // Stacks are matched by shared name, so stacks of 20 and 30 make 50, and 6 is
                // written.
                if (item.m_shared.m_name == loaded.m_shared.m_name) count += item.m_stack;
            }
            // The drop prefab name's hash is what Shape later looks up in ObjectDB, while 0 shows
            // no arrows.
            int arrow = loaded != null && loaded.m_dropPrefab ? StringExtensionMethods.GetStableHashCode(loaded.m_dropPrefab.name) : 0;
            Set(zdo, KeyTier, tier);
            Set(zdo, KeyPlace, (int)Plugin.QuiverPlacement.Value);
            // A size value outside the enum falls back to 100.
            Set(zdo, KeySize, Enum.IsDefined(typeof(QuiverSizeChoice), Plugin.QuiverSize.Value) ? (int)Plugin.QuiverSize.Value : 100);
            Set(zdo, KeyArrow, arrow);
            // Capped at 6, so the count and the key stop changing beyond six arrows.
            Set(zdo, KeyCount, Mathf.Min(count, 6));
        }
        // The text is a list of name=entry parts split by ';'.
        private static string DyeEntry(string text, string name)
        {
            // No text, or no part for this name, gives "", which DyePlace turns into no move.
            if (string.IsNullOrEmpty(text)) return "";
            foreach (var part in text.Split(';'))
                if (part.Length > name.Length && part[name.Length] == '=' && part.StartsWith(name, StringComparison.Ordinal))
                    return part.Substring(name.Length + 1);
            return "";
        }
        // An entry is six numbers: the move, then the turn in degrees.
        private static void DyePlace(string entry, out Vector3 move, out Quaternion turn)
        {
            move = Vector3.zero;
            turn = Quaternion.identity;
            string[] parts = entry.Split(',');
            // Any wrong count or unparsable number leaves a zero move and no turn.
            if (parts.Length != 6) return;
            var values = new float[6];
            for (int i = 0; i < 6; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return;
            move = new Vector3(values[0], values[1], values[2]);
            turn = Quaternion.Euler(values[3], values[4], values[5]);
        }
        private static void Set(ZDO zdo, int key, int value)
        {
            // Only changed values are written, so unchanged data causes no new zdo write.
            if (zdo.GetInt(key, 0) != value) zdo.Set(key, value, false);
        }
        /// <summary>
        /// Places the quiver in the player's root space at rest pose, fits it, then stores the pose
        /// relative to the hold bone and parents it there, and returns null when the body, mesh or
        /// bones are missing.
        /// </summary>
        private GameObject Build(Quivers.Tier t, QuiverPlace place, float size, int arrowHash, int count)
        {
            var vis = GetComponent<VisEquipment>();
            SkinnedMeshRenderer body = vis ? vis.m_bodyModel : null;
            if (!body || !t.Mesh) return null;
            Transform[] bones = body.bones;
            Matrix4x4[] binds = body.sharedMesh ? body.sharedMesh.bindposes : null;
            // Bind poses pair with bones by index, so their counts must match.
            if (bones == null || binds == null || binds.Length != bones.Length) return null;
            // Back hangs on and fits from Spine2, and every other place uses Hips with RightUpLeg
            // as the nearby bone.
            string holdName = place == QuiverPlace.Back ? "Spine2" : "Hips";
            string nearName = place == QuiverPlace.Back ? "Spine2" : "RightUpLeg";
            int hold = Find(bones, holdName);
            int near = Find(bones, nearName);
            if (hold < 0 || near < 0)
            {
                Plugin.Log.LogWarning("[Quiver] the body has no " + holdName + "/" + nearName + " bone");
                return null;
            }
            Matrix4x4 rootInv = transform.worldToLocalMatrix;
            // A bind pose maps mesh space to bone space, so its inverse, through the body's
            // transform and rootInv, gives the bone's rest pose in the player's root space.
            Matrix4x4 Rest(int bone) { return rootInv * body.transform.localToWorldMatrix * binds[bone].inverse; }
            Matrix4x4 holdRest = Rest(hold);
            // The origin of the near bone at rest is where the quiver's top is measured from.
            Vector3 nearAt = Rest(near).MultiplyPoint3x4(Vector3.zero);
            Vector3 top;
            Quaternion tilt;
            if (place == QuiverPlace.Back)
            {
                top = nearAt + new Vector3(0.15f, 0.13f, -0.18f);
                tilt = Quaternion.Euler(-8f, 0f, -32f);
            }
            else
            {
                top = nearAt + new Vector3(0.18f, 0.08f, 0.04f);
                tilt = Quaternion.Euler(24f, 0f, 0f);
            }
            float yaw = place == QuiverPlace.Back ? 180f : 90f;
            // The tier's Face angle is taken off the yaw so each model faces the same way once
            // placed.
            Quaternion face = Quaternion.Euler(0f, yaw - t.Face, 0f);
            float length = Quivers.ModelHeight * size;
            Bounds bounds = t.Mesh.bounds;
            // The bottom lies one quiver length below the top, along the tilted up axis.
            Vector3 bottom = top - tilt * Vector3.up * length;
            Vector3 push = place == QuiverPlace.Back ? Vector3.back : Vector3.right;
            // The wider of the mesh's x and z half sizes, scaled, is used as the quiver's radius.
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) * size;
            // On the hip the lower 60% is cleared by swinging rather than pushing.
            float hang = place == QuiverPlace.Hip ? 0.6f : 0f;
            // Fit also turns push at right angles to the quiver's axis, and top and bottom then
            // both move along it.
            float shift = Fit(vis, body, binds, rootInv, bottom, tilt * Vector3.up, length, radius, hang, ref push, out float swing);
            bottom += push * shift;
            top += push * shift;
            // Swung out at the bottom, around the top, so the low end clears what is below it.
            if (swing > 0f)
            {
                Vector3 up = tilt * Vector3.up;
                // Up is turned away from push by swing around the top, and at 10 degrees it is
                // about 0.985 up minus 0.174 push.
                Vector3 swung = (Mathf.Cos(swing * Mathf.Deg2Rad) * up - Mathf.Sin(swing * Mathf.Deg2Rad) * push).normalized;
                tilt = Quaternion.FromToRotation(up, swung) * tilt;
                bottom = top - swung * length;
            }
            // The mesh is first centred on its x and z, so its middle sits on the line from bottom
            // to top.
            Matrix4x4 placed = Matrix4x4.TRS(bottom, tilt * face, Vector3.one * size) * Matrix4x4.Translate(new Vector3(-bounds.center.x, 0f, -bounds.center.z));
            // Multiplying by the inverse of the hold bone's rest pose makes the placement relative
            // to that bone, so it follows the bone as it animates.
            Matrix4x4 onBone = holdRest.inverse * placed;
            var root = new GameObject(Name(t, place));
            root.transform.SetParent(bones[hold], false);
            root.transform.localPosition = onBone.GetColumn(3);
            root.transform.localRotation = onBone.rotation;
            root.transform.localScale = onBone.lossyScale;
            // LowerBack is placed from the hip bones like Hip, then given a fixed extra move and
            // turn on the bone.
            if (place == QuiverPlace.LowerBack)
            {
                root.transform.localPosition += new Vector3(-0.00496f, 0.0026699998f, -0.00102f);
                root.transform.localRotation = Quaternion.Euler(357.68f, 17.53f, 4.15f) * Quaternion.Euler(39.62f, 23.14f, 330f) * root.transform.localRotation;
            }
            // The pieces use the body's layer, so they are drawn with the body.
            int layer = body.gameObject.layer;
            var model = new GameObject("quiver") { layer = layer };
            model.transform.SetParent(root.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = t.Mesh;
            Renderer render = model.AddComponent<MeshRenderer>();
            render.sharedMaterial = Quivers.Material(t);
            render.shadowCastingMode = ShadowCastingMode.On;
            if (count > 0 && arrowHash != 0) AddArrows(root.transform, bounds, arrowHash, count, layer);
            return root;
        }
        // How far the quiver has to be pushed out so it clears the body and the gear worn on it,
        // and how far its bottom has to swing out to clear what is below the hang point.
        private float Fit(VisEquipment vis, SkinnedMeshRenderer body, Matrix4x4[] binds, Matrix4x4 rootInv, Vector3 basePos, Vector3 axis, float length, float radius, float hang, ref Vector3 push, out float swing)
        {
            // Builds a cylinder of the given radius from basePos along axis, then looks at every
            // rest-pose vertex of the body and worn gear inside it, where the deepest one above
            // the hang point sets the push and those below it set the swing.
            swing = 0f;
            var below = new List<Vector2>();
            // push is made at right angles to axis, and Build uses it after the call.
            push = (push - Vector3.Dot(push, axis) * axis).normalized;
            Vector3 outward = push;
            Vector3 across = Vector3.Cross(axis, outward);
            var rest = new Matrix4x4[binds.Length];
            // The rest pose of every body bone in root space, as in Build's Rest.
            for (int i = 0; i < binds.Length; i++) rest[i] = rootInv * body.transform.localToWorldMatrix * binds[i].inverse;
            var skins = new List<SkinnedMeshRenderer> { body };
            foreach (var parts in new[] { ChestParts(vis), LegParts(vis), BeltParts(vis) })
            {
                if (parts == null) continue;
                foreach (var part in parts) if (part) skins.AddRange(part.GetComponentsInChildren<SkinnedMeshRenderer>());
            }
            float need = float.NegativeInfinity;
            // Arms, hands and head move about too much to fit against.
            var skip = new bool[body.bones.Length];
            for (int i = 0; i < skip.Length; i++)
            {
                string name = body.bones[i] ? body.bones[i].name : "";
                skip[i] = name.Contains("Arm") || name.Contains("Hand") || name.Contains("Head");
            }
            // A point with along 0.2 and side 0.03, with radius 0.05, gives depth = outward + 0.04
            // + 0.01, and when outward is 0.02 that is 0.07.
            void Take(Vector3 point, int bone)
            {
                if (bone >= 0 && bone < skip.Length && skip[bone]) return;
                Vector3 off = point - basePos;
                float along = Vector3.Dot(off, axis);
                // Points above or below the quiver's length do not touch it.
                if (along < 0f || along > length) return;
                float side = Vector3.Dot(off, across);
                if (Mathf.Abs(side) >= radius) return;
                float depth = Vector3.Dot(off, outward) + Mathf.Sqrt(radius * radius - side * side) + Gap;
                // Points under the hang point are kept for the swing and leave the push unchanged.
                if (along < hang * length) { below.Add(new Vector2(along, depth)); return; }
                if (depth > need) need = depth;
            }
            foreach (var skin in skins)
            {
                Mesh mesh = skin ? skin.sharedMesh : null;
                if (!mesh) continue;
                try
                {
                    if (mesh.isReadable)
                    {
                        // Read in the rest pose, from the first bone of each vertex.
                        Vector3[] verts = mesh.vertices;
                        BoneWeight[] weights = mesh.boneWeights;
                        Matrix4x4[] poses = mesh.bindposes;
                        if (weights.Length != verts.Length || poses.Length == 0) continue;
                        // Each bone's mesh-to-rest matrix is made at most once per mesh, on first
                        // use.
                        var toRest = new Matrix4x4?[poses.Length];
                        for (int v = 0; v < verts.Length; v++)
                        {
                            // Only each vertex's first bone weight places it.
                            int bone = weights[v].boneIndex0;
                            // A gear mesh's bone index is used with the body's rest poses too, and
                            // indexes outside either array are passed over.
                            if (bone < 0 || bone >= poses.Length || bone >= rest.Length) continue;
                            if (!toRest[bone].HasValue) toRest[bone] = rest[bone] * poses[bone];
                            Take(toRest[bone].Value.MultiplyPoint3x4(verts[v]), bone);
                        }
                    }
                    else
                    {
                        // Not readable, so it is read in the pose it has now.
                        BoneWeight[] weights = mesh.boneWeights;
                        var baked = new Mesh();
                        // BakeMesh gives the vertices as now posed, in the renderer's own space,
                        // and toRoot brings them into root space.
                        skin.BakeMesh(baked, true);
                        Matrix4x4 toRoot = rootInv * skin.transform.localToWorldMatrix;
                        Vector3[] verts = baked.vertices;
                        for (int v = 0; v < verts.Length; v++) Take(toRoot.MultiplyPoint3x4(verts[v]), v < weights.Length ? weights[v].boneIndex0 : -1);
                        Destroy(baked);
                    }
                }
                catch (Exception)
                {
                    // A mesh that cannot be read is left out of the fit.
                }
            }
            // With no point inside, the shift is 0, and the need of 0.07 above is clamped to 0.06.
            float shift = float.IsNegativeInfinity(need) ? 0f : Mathf.Clamp(need, -MostIn, MostOut);
            float slope = 0f;
            foreach (var point in below)
            {
                float over = point.y - shift;
                float left = length - point.x;
                // Point (0.1, 0.1) with shift 0.06 and length 0.5 gives over 0.04 and left 0.4, so
                // the slope is 0.1 and the swing about 5.7 degrees.
                if (over > 0f && left > Gap) slope = Mathf.Max(slope, over / left);
            }
            swing = Mathf.Min(Mathf.Atan(slope) * Mathf.Rad2Deg, MostSwing);
            return shift;
        }
        private static int Find(Transform[] bones, string name)
        {
            // The first bone with the name is used.
            for (int i = 0; i < bones.Length; i++) if (bones[i] && bones[i].name == name) return i;
            return -1;
        }
        // The shape of an arrow item's model, measured once per item and kept.
        private static bool Shape(int hash, out ArrowShape shape)
        {
            // A cached miss has no Source, so it returns false without looking up the item again.
            if (shapes.TryGetValue(hash, out shape)) return shape.Source;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            Transform source = null;
            if (prefab)
            {
                // The "attach" child is measured when the prefab has one, and the prefab root
                // otherwise.
                source = prefab.transform.Find("attach");
                if (!source) source = prefab.transform;
            }
            shape = default(ArrowShape);
            if (source)
            {
                var bounds = default(Bounds);
                bool any = false;
                Matrix4x4 toSource = source.worldToLocalMatrix;
                // Mesh bounds are gathered in the source's own space, and meshes under a particle
                // system are left out.
                foreach (var filter in source.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (!filter.sharedMesh || filter.GetComponentInParent<ParticleSystem>()) continue;
                    Matrix4x4 toLocal = toSource * filter.transform.localToWorldMatrix;
                    Bounds meshBounds = filter.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Each bit of corner picks a side, and for corner 5, which is binary 101,
                        // that is +x, -y, +z.
                        Vector3 at = meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        Vector3 p = toLocal.MultiplyPoint3x4(at);
                        if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                        else bounds.Encapsulate(p);
                    }
                }
                if (any)
                {
                    // The longest side is the shaft, and the head is at the end furthest from the pivot.
                    Vector3 extent = bounds.size;
                    // On a tie x wins over y, and y wins over z.
                    Vector3 axis = extent.x >= extent.y && extent.x >= extent.z ? Vector3.right : extent.y >= extent.z ? Vector3.up : Vector3.forward;
                    float low = Vector3.Dot(bounds.min, axis);
                    float high = Vector3.Dot(bounds.max, axis);
                    // The head is taken to be at the end farther from the source's origin along
                    // the axis.
                    shape = new ArrowShape { Source = source.gameObject, Axis = axis, Center = bounds.center, Length = high - low, HeadAtPlus = Mathf.Abs(high) > Mathf.Abs(low) };
                }
            }
            // Failed measures are cached too, as a shape with no Source.
            shapes[hash] = shape;
            return shape.Source;
        }
        // The arrows stand head down in the quiver, spread in a sunflower pattern and tipped a little each.
        private static void AddArrows(Transform root, Bounds quiver, int hash, int count, int layer)
        {
            if (!Shape(hash, out var shape) || shape.Length <= 0f) return;
            float height = Quivers.ModelHeight;
            // The arrow is scaled to 1.3 quiver heights, so a model 2 units long becomes 0.65
            // quiver heights per unit.
            float scale = ArrowLength * height / shape.Length;
            float spread = Mathf.Min(quiver.extents.x, quiver.extents.z) * StickOut;
            // This turns the head end of the shaft axis to point straight down.
            Quaternion headDown = Quaternion.FromToRotation(shape.HeadAtPlus ? shape.Axis : -shape.Axis, Vector3.down);
            for (int i = 0; i < count; i++)
            {
                // Each arrow is turned a fixed step further round, the first being at angle 0.
                float angle = i * 2.39996f;
                // With 6 arrows, the first sits at about 0.29 of spread and the last at about
                // 0.96.
                float distance = spread * Mathf.Sqrt((i + 0.5f) / count);
                var offset = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                // The tip is 4, 7 or 10 degrees, leaning away from the middle, and each arrow also
                // spins 47 degrees more about up.
                Quaternion turn = Quaternion.AngleAxis(4f + 3f * (i % 3), Vector3.Cross(Vector3.up, offset.sqrMagnitude > 0f ? offset.normalized : Vector3.right)) * Quaternion.AngleAxis(i * 47f, Vector3.up) * headDown;
                // With height H the shaft's middle sits at 0.7H, so it spans about 0.05H to 1.35H
                // before the tip.
                float middle = height + StickOut * height - ArrowLength * height / 2f;
                // The measured centre is taken off, turned and scaled, so the shaft's middle lands
                // on that point.
                Vector3 at = new Vector3(quiver.center.x, 0f, quiver.center.z) + offset + Vector3.up * middle - turn * (shape.Center * scale);
                var arrow = new GameObject("arrow") { layer = layer };
                arrow.transform.SetParent(root, false);
                arrow.transform.localPosition = at;
                arrow.transform.localRotation = turn;
                arrow.transform.localScale = Vector3.one * scale;
                CopyMeshes(shape.Source.transform, arrow.transform, layer);
            }
        }
        // Copies only the meshes of an item model, without its particles or scripts.
        private static void CopyMeshes(Transform from, Transform to, int layer)
        {
            var filter = from.GetComponent<MeshFilter>();
            var renderer = from.GetComponent<MeshRenderer>();
            if (filter && renderer && filter.sharedMesh && !from.GetComponent<ParticleSystem>())
            {
                to.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                Renderer copy = to.gameObject.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                // Shadows are off for arrow copies, while the quiver itself casts them.
                copy.shadowCastingMode = ShadowCastingMode.Off;
            }
            foreach (Transform child in from)
            {
                // Inactive or particle children are skipped along with everything under them.
                if (!child.gameObject.activeSelf || child.GetComponent<ParticleSystem>()) continue;
                var next = new GameObject(child.name) { layer = layer };
                next.transform.SetParent(to, false);
                next.transform.localPosition = child.localPosition;
                next.transform.localRotation = child.localRotation;
                next.transform.localScale = child.localScale;
                CopyMeshes(child, next.transform, layer);
            }
        }
        /// <summary>
        /// The measured shape of one arrow model: the source object, shaft axis, bounds centre,
        /// length, and which end of the axis the head is at.
        /// </summary>
        private struct ArrowShape
        {
            internal GameObject Source;
            internal Vector3 Axis;
            internal Vector3 Center;
            internal float Length;
            internal bool HeadAtPlus;
        }
    }
}
