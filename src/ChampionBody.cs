/*
 * Replaces the skinned body of listed champion creatures, and of their ragdoll corpses, with a
 * mesh read from a binary .body file, repainted and glowing per element, and hangs a club loaded
 * from images on the troll's right-hand log. LoadNow parses each file once into a cached Data.
 * DressNow finds the creature's renderer that has every needed bone, adds a new
 * SkinnedMeshRenderer beside it, hides the old renderers and swaps them out of any LOD group;
 * Undress puts all of that back. Materials are cloned from the old body once per element and
 * cached, and Refresh rewrites their emission when bloom turns on or off. Harmony patches hook
 * ragdoll setup and load, right-hand equipping, default items and projectiles, and ZDO keys carry
 * each corpse's and projectile's element so copies loaded later dress the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>
    /// Gives the champion greydwarfs and trolls their own skinned body from
    /// a .body file, tinted and glowing in their element's colour, and the
    /// troll a club of its own in the hand that holds its log.
    /// </summary>
    internal static class ChampionBody
    {
        /// <summary>
        /// The champions and the .body each one wears.
        /// </summary>
        private static readonly Dictionary<string, string> Files =
            new Dictionary<string, string>
        {
            { "Greydwarf", "champion_greydwarf" },
            { "Troll", "champion_troll" },
        };

        /// <summary>
        /// The ragdolls a champion leaves behind, and the .body they wear.
        /// </summary>
        private static readonly Dictionary<string, string> Corpses =
            new Dictionary<string, string>
        {
            { "Greydwarf_ragdoll", "champion_greydwarf" },
            { "Troll_ragdoll", "champion_troll" },
        };

        /// <summary>How much bigger a champion's corpse is made.</summary>
        internal const float Growth = 1.25f;

        /// <summary>
        /// Settings for one kind of body, keyed by .body file name in Kinds; a file with no entry
        /// gets a new Kind with every field unset, so it gets no straw material, no palm and no
        /// club.
        /// </summary>
        internal class Kind
        {
            internal bool straw;              // wears a second, untinted material
            internal string palmBone;         // the bone the palm hangs from
            /// <summary>
            /// The palm marker's local position, in the space of the bone named by palmBone.
            /// </summary>
            internal Vector3 palmOffset;
            internal string club;             // the club's mesh and textures
            /// <summary>
            /// The item set a champion of this kind is always given.
            /// </summary>
            internal string logSet;
            internal string[] clubItems;      // the right-hand items the club is worn on
            internal Vector3 clubEnd;         // the club's end, in its own space
        }

        /// <summary>
        /// Everything built from one .body file, shared by every champion and corpse that wears it.
        /// The living body and the corpse each have their own bone names, bind poses and mesh,
        /// while the paint, mask, normal map and glow map serve both. The two dictionaries cache
        /// one material per element.
        /// </summary>
        internal class Data
        {
            internal Kind kind;
            /// <summary>
            /// Bone names in the order the mesh's bone weights index them; DressNow resolves each
            /// name on the creature to build the renderer's bones array in this same order.
            /// </summary>
            internal string[] bones;
            internal string[] corpseBones;
            /// <summary>
            /// One bind pose per entry of bones, in the same order.
            /// </summary>
            internal Matrix4x4[] bind;
            internal Matrix4x4[] corpseBind;
            internal Mesh mesh;
            internal Mesh corpseMesh;
            internal Color32[] colour;        // the original paint
            internal byte[] mask;             // the pixels tinted with the element
            internal Texture2D normalMap;
            /// <summary>
            /// The width of the paint, mask and normal-map textures; colour and mask hold one entry
            /// per pixel, so their indices line up.
            /// </summary>
            internal int size;
            internal float grow;              // how much the bounds grow
            internal Texture2D glowMap;
            /// <summary>
            /// One untinted straw material per file, made on first use by StrawMaterial and shared
            /// by every element.
            /// </summary>
            internal Material strawMaterial;
            internal readonly Dictionary<Champions.Element, Material> materials =
                new Dictionary<Champions.Element, Material>();
            internal readonly Dictionary<Champions.Element, Material> eyes =
                new Dictionary<Champions.Element, Material>();
        }

        /// <summary>
        /// Keyed by .body file, not by prefab. The troll's entry sets no palmBone, so it gets no
        /// palm, and the greydwarf's sets no club, so ArmClub leaves it alone.
        /// </summary>
        private static readonly Dictionary<string, Kind> Kinds =
            new Dictionary<string, Kind>
        {
            { "champion_greydwarf",
                new Kind { palmBone = "r_hand",
                           palmOffset = new Vector3(0.004071f, 0.002596f, -0.000981f) } },
            { "champion_troll",
                new Kind { straw = true, club = "champion_troll_club",
                           logSet = "Log",
                           clubItems = new[] { "troll_log_swing_v", "troll_log_swing_h" },
                           clubEnd = new Vector3(4.14f, 1.478f, -0.653f) } },
        };

        internal const float PalmShare = 0.22f;
        internal const float ClubEndShare = 0.11f;
        /// <summary>
        /// The uniform scale given to the element effect that Carry attaches to a thrown
        /// projectile.
        /// </summary>
        internal const float ThrownLook = 0.25f;

        /// <summary>
        /// Bodies already read, by file. A null value marks a file that failed or is still being
        /// read, so it isn't read again.
        /// </summary>
        private static readonly Dictionary<string, Data> loaded =
            new Dictionary<string, Data>();

        /// <summary>
        /// Each element's colour. Smoke is black.
        /// </summary>
        internal static readonly Color[] Hues =
        {
            Color.black,
            new Color(1.00f, 0.32f, 0.02f),
            new Color(0.70f, 0.88f, 1.00f),
            new Color(0.10f, 0.60f, 1.00f),
            Color.black,
            new Color(0.40f, 0.02f, 1.00f),
            new Color(0.30f, 1.00f, 0.08f),
        };

        /// <summary>
        /// The share of the element's colour a masked pixel is painted with. For the hue (1.00,
        /// 0.32, 0.02) the bytes come out as round(0.43137255 × 255) = 110, round(0.32 × 110.0) =
        /// 35 and round(0.02 × 110.0) = 2.
        /// </summary>
        private const float CrackPaint = 0.43137255f;
        /// <summary>
        /// How much Smoke darkens its masked pixels: a paint byte of 200 becomes (byte)(200 × 0.25)
        /// = 50, truncated rather than rounded.
        /// </summary>
        private const float SmokeCrack = 0.25f;

        /// <summary>
        /// The hues at which the glow caps below are given; between them
        /// the caps are interpolated.
        /// </summary>
        internal static readonly float[] CapHue =
            { 0f, 0.0445f, 0.0833f, 0.1667f, 0.3333f, 0.5f, 0.6667f, 0.75f, 0.8333f };

        /// <summary>
        /// The caps for fully saturated colours with bloom on, one per entry of CapHue; every cap
        /// table must have the same length as CapHue, since AtHue indexes them together.
        /// </summary>
        internal static readonly float[] WithBloom =
            { .76f, .74f, .77f, .80f, .88f, .83f, .77f, .77f, .71f };

        /// <summary>
        /// The caps for fully saturated colours with bloom off; each is higher than its counterpart
        /// with bloom.
        /// </summary>
        internal static readonly float[] WithoutBloom =
            { .90f, .84f, .91f, .92f, 1.08f, .97f, .93f, .94f, .78f };

        /// <summary>
        /// The caps for half-saturated colours.
        /// </summary>
        internal static readonly float[] HalfWithBloom =
            { .83f, .84f, .82f, .76f, .83f, .83f, 1.01f, .99f, .76f };

        /// <summary>
        /// The caps for half-saturated colours with bloom off.
        /// </summary>
        internal static readonly float[] HalfWithoutBloom =
            { .95f, 1f, .94f, .87f, .99f, 1.01f, 1.22f, 1.30f, .84f };

        /// <summary>
        /// Multiplies every cap Cap returns, keeping each glow 15 percent below its interpolated
        /// value.
        /// </summary>
        private const float CapMargin = 0.85f;

        /// <summary>
        /// The last bloom reading, and the frame it was taken on; the frame starts at -1 so the
        /// first call always reads the camera.
        /// </summary>
        private static bool bloom;
        private static int bloomFrame = -1;

        /// <summary>
        /// The colour Smoke's eyes wear.
        /// </summary>
        private static readonly Color SmokeEye = new Color(0.62f, 0.56f, 0.50f);

        /// <summary>Whether the main camera shows bloom, read once a frame.</summary>
        private static bool Bloom()
        {
            // A second call in the same frame reuses the reading, so making many materials in one
            // frame queries the camera only once.
            if (bloomFrame == Time.frameCount) return bloom;
            bloomFrame = Time.frameCount;
            // Any exception while reaching the camera or its post-processing counts as no bloom.
            try
            {
                Camera cam = Utils.GetMainCamera();
                var pp = cam
                    ? cam.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>()
                    : null;
                // Unity's bool conversion treats a missing or destroyed object as false, so a
                // missing camera, behaviour or profile gives false.
                bloom = pp && pp.enabled && pp.profile
                       && pp.profile.bloom.enabled;
            }
            catch { bloom = false; }
            return bloom;
        }

        /// <summary>
        /// The bloom state the made materials were last set for. It starts false, so the first
        /// Refresh that sees bloom on rewrites every material.
        /// </summary>
        private static bool lastBloom;

        /// <summary>
        /// Resets the glow of every material already made when bloom is
        /// turned on or off.
        /// </summary>
        internal static void Refresh()
        {
            // Refresh can be called every frame: it only touches materials when bloom has changed
            // since its last call.
            bool now = Bloom();
            if (now == lastBloom) return;
            lastBloom = now;

            // Null entries are files that failed to load and are skipped.
            foreach (var data in loaded.Values)
            {
                if (data == null) continue;
                foreach (var kv in data.materials)
                    if (kv.Value) kv.Value.SetColor("_EmissionColor", Glow(kv.Key, now));
            }
            // Clubs get the same treatment; a null entry is a club that failed to load.
            foreach (var club in clubs.Values)
            {
                if (club == null) continue;
                foreach (var kv in club.materials)
                    if (kv.Value) kv.Value.SetColor("_EmissionColor", Glow(kv.Key, now));
            }
        }

        /// <summary>
        /// Gets the body for a file, reading it on first use.
        /// </summary>
        private static Data Load(string file)
        {
            return LoadNow(file);
        }

        private static Data LoadNow(string file)
        {
            Data cached;
            if (loaded.TryGetValue(file, out cached)) return cached;
            // The file is marked as tried before reading, so a missing or broken file is reported
            // once and every later call gets the cached null.
            loaded[file] = null;

            string path = Path.Combine(Assets.Dir, file + ".body");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("[Champion] missing " + path
                    + "; those champions keep their own body.");
                return null;
            }

            Data data;
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    // The first four bytes must be the tag PFB2; any other header is rejected
                    // before anything else is read.
                    if (new string(r.ReadChars(4)) != "PFB2")
                    {
                        Plugin.Log.LogWarning("[Champion] " + path
                            + " isn't a body file of this version.");
                        return null;
                    }
                    Kind kind;
                    data = new Data
                    {
                        kind = Kinds.TryGetValue(file, out kind) ? kind : new Kind()
                    };

                    // The header: n vertices, t triangle indices for the body's submesh, m indices
                    // for the second submesh (eyes or straw), then the bone count. BinaryReader
                    // reads each int32 little-endian.
                    int n = r.ReadInt32(), t = r.ReadInt32(),
                        m = r.ReadInt32(), boneCount = r.ReadInt32();
                    // The factor DressNow multiplies the old renderer's bounds size by.
                    data.grow = r.ReadSingle();
                    data.bones = new string[boneCount];
                    // Each bone name is a length-prefixed string, as BinaryReader.ReadString
                    // expects.
                    for (int k = 0; k < boneCount; k++) data.bones[k] = r.ReadString();
                    data.bind = ReadMatrices(r, boneCount);

                    // Positions then normals, n each, three floats a vector. Every block after the
                    // header is read in file order with no markers between them, so reading one
                    // block with the wrong length shifts everything after it.
                    Vector3[] rest = ReadVectors(r, n), normals = ReadVectors(r, n);
                    var uvs = new Vector2[n];
                    for (int k = 0; k < n; k++)
                        uvs[k] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    // t and m are index counts, not triangle counts; each triangle takes three.
                    var tris = new int[t];
                    for (int k = 0; k < t; k++) tris[k] = r.ReadInt32();
                    var eyeTris = new int[m];
                    for (int k = 0; k < m; k++) eyeTris[k] = r.ReadInt32();
                    BoneWeight[] weights = ReadWeights(r, n);
                    // The living body: both submeshes, its own bone weights and bind poses.
                    data.mesh = MakeMesh(file, rest, normals, uvs, tris, eyeTris,
                                        weights, data.bind);

                    // The corpse: its own bones and positions, the same
                    // normals, uvs and triangles.
                    int corpseBoneCount = r.ReadInt32();
                    // The corpse has its own bone list and bind poses, read the same way as the
                    // body's.
                    data.corpseBones = new string[corpseBoneCount];
                    for (int k = 0; k < corpseBoneCount; k++) data.corpseBones[k] = r.ReadString();
                    data.corpseBind = ReadMatrices(r, corpseBoneCount);
                    // The corpse positions share the body's vertex count n, which is what lets one
                    // set of normals, uvs and triangles serve both meshes.
                    Vector3[] corpse = ReadVectors(r, n);
                    BoneWeight[] corpseWeights = ReadWeights(r, n);
                    // The corpse keeps the second submesh only for straw kinds; other corpses get
                    // a single submesh, matching the single paint material DressNow gives them.
                    data.corpseMesh = MakeMesh(file + "_corpse",
                                              corpse, normals, uvs,
                                              tris, data.kind.straw ? eyeTris : null,
                                              corpseWeights, data.corpseBind);

                    // The paint, the mask and the normal map each hold size * rows pixels: four
                    // bytes a pixel for the paint and the normal map, one for the mask. Texture
                    // makes a square of size by size from them.
                    int size = r.ReadInt32(), rows = r.ReadInt32();
                    // With size 256 and rows 256, the paint block below is 256 × 256 × 4 = 262,144
                    // bytes and the mask block 65,536.
                    data.size = size;
                    byte[] px = r.ReadBytes(size * rows * 4);
                    data.colour = new Color32[size * rows];
                    // Each pixel's bytes are taken in R, G, B, A order.
                    for (int k = 0; k < size * rows; k++)
                        data.colour[k] = new Color32(px[k*4], px[k*4+1],
                                                    px[k*4+2], px[k*4+3]);
                    // One byte per pixel. MaterialFor tints only pixels whose mask is exactly 255,
                    // while the glow map uses every mask value as a grey level.
                    data.mask = r.ReadBytes(size * rows);
                    byte[] normalBytes = r.ReadBytes(size * rows * 4);
                    var normalPixels = new Color32[size * rows];
                    for (int k = 0; k < size * rows; k++)
                        normalPixels[k] = new Color32(normalBytes[k*4], normalBytes[k*4+1],
                                                      normalBytes[k*4+2], normalBytes[k*4+3]);
                    // The normal map is made linear so its values aren't converted from sRGB when
                    // sampled.
                    data.normalMap = Texture(file + "_normal", size,
                                             normalPixels, linear: true);
                }
            }
            catch (Exception e)
            {
                // Any read error, a truncated file among them, logs and returns null; the null
                // left in loaded stops the file being read again.
                Plugin.Log.LogWarning("[Champion] couldn't read " + path + ": " + e.Message);
                return null;
            }

            // The glow map is the mask as opaque grey: a mask of 255 glows fully, 0 not at all,
            // and Glow sets the colour that this map is multiplied by.
            var glow = new Color32[data.mask.Length];
            for (int k = 0; k < glow.Length; k++)
            {
                byte v = data.mask[k];
                glow[k] = new Color32(v, v, v, 255);
            }
            data.glowMap = Texture(file + "_glow", data.size, glow);
            // Stored only once every part is built, replacing the placeholder null.
            loaded[file] = data;
            return data;
        }

        private static Matrix4x4[] ReadMatrices(BinaryReader r, int n)
        {
            // Sixteen floats per matrix, row by row: m[k][i, j] is row i, column j.
            var m = new Matrix4x4[n];
            for (int k = 0; k < n; k++)
            for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++) m[k][i, j] = r.ReadSingle();
            return m;
        }

        private static Vector3[] ReadVectors(BinaryReader r, int n)
        {
            var v = new Vector3[n];
            // Three floats a vector, x, y, z.
            for (int k = 0; k < n; k++)
                v[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            return v;
        }

        private static BoneWeight[] ReadWeights(BinaryReader r, int n)
        {
            // Four bone indices per vertex, then four weights per vertex.
            var bone = new int[n * 4];
            // The whole index block, four per vertex, is read before any weight, because the file
            // keeps all indices ahead of all weights.
            for (int k = 0; k < bone.Length; k++) bone[k] = r.ReadInt32();
            var w = new BoneWeight[n];
            // Vertex k takes indices k×4 to k×4+3, then its four weights straight from the stream.
            for (int k = 0; k < n; k++)
                w[k] = new BoneWeight
                {
                    boneIndex0 = bone[k*4],   boneIndex1 = bone[k*4+1],
                    boneIndex2 = bone[k*4+2], boneIndex3 = bone[k*4+3],
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(),
                    weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
                };
            return w;
        }

        private static Mesh MakeMesh(string name, Vector3[] positions, Vector3[] normals,
                                    Vector2[] uvs, int[] triangles, int[] eyeTriangles,
                                    BoneWeight[] weights, Matrix4x4[] bind)
        {
            // Every created mesh, texture and material is named with the BelvoTec_ prefix and its
            // file.
            var m = new Mesh { name = "BelvoTec_" + name };
            m.vertices = positions;
            m.normals = normals;
            m.uv = uvs;
            // The eyes (or the troll's straw) in a second submesh, so it
            // can wear its own material.
            m.subMeshCount = eyeTriangles != null ? 2 : 1;
            // subMeshCount is set before SetTriangles, which needs the submesh index to exist.
            m.SetTriangles(triangles, 0);
            if (eyeTriangles != null) m.SetTriangles(eyeTriangles, 1);
            // Bone weights must have one entry per vertex and bind poses one per bone, matching
            // the arrays read above.
            m.boneWeights = weights;
            m.bindposes = bind;
            // Tangents are derived from the positions, normals and uvs, as the normal map needs
            // them.
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        private static Texture2D Texture(string name, int size, Color32[] pixels,
                                         bool linear = false)
        {
            // Textures have mipmaps, point filtering and clamped edges; linear picks linear rather
            // than sRGB sampling.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true, linear)
            {
                name = "BelvoTec_" + name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // SetPixels32 needs exactly size × size pixels for the texture's top mip.
            t.SetPixels32(pixels);
            // Apply uploads the pixels and drops the CPU copy, so these textures can't be read or
            // edited afterwards.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        /// <summary>
        /// The hue of an element's colour.
        /// </summary>
        internal static float HueOf(Champions.Element element)
        {
            float h, s, v;
            // Both black entries, Smoke and index 0, give hue 0.
            Color.RGBToHSV(Hues[(int)element], out h, out s, out v);
            return h;
        }

        /// <summary>
        /// How bright a colour's glow may be, by its hue and saturation,
        /// with bloom on or off.
        /// </summary>
        private static float Cap(Color c, bool bloom)
        {
            float h, s, v;
            // For the hue (0.10, 0.60, 1.00) this gives h ≈ 0.574 and s = 0.9.
            Color.RGBToHSV(c, out h, out s, out v);
            // At h ≈ 0.574 the full cap with bloom lies between .83 and .77: t = (0.574 − 0.5) /
            // 0.1667 ≈ 0.445, so about 0.803.
            float bright = AtHue(bloom ? WithBloom : WithoutBloom, h);
            // The half cap at the same hue lies between .83 and 1.01: about 0.910.
            float half = AtHue(bloom ? HalfWithBloom : HalfWithoutBloom, h);
            // Saturation 0 gives 1, 0.5 the half cap, 1 the full cap, linear between. For s = 0.9:
            // 0.910 + (0.803 − 0.910) × 0.8 ≈ 0.825, then × 0.85 ≈ 0.70.
            return CapMargin * (s >= .5f ? Mathf.Lerp(half, bright, (s - .5f) * 2f)
                                         : Mathf.Lerp(1f, half, s * 2f));
        }

        private static float AtHue(float[] caps, float h)
        {
            int n = CapHue.Length;
            // Hue is circular, so past the last CapHue the cap runs toward the first cap as h
            // nears 1: at h 0.9, t = (0.9 − 0.8333) / 0.1667 ≈ 0.4.
            if (h >= CapHue[n - 1])
                return Mathf.Lerp(caps[n - 1], caps[0],
                    (h - CapHue[n - 1]) / (1f - CapHue[n - 1]));
            int i = 0;
            while (i < n - 2 && h >= CapHue[i + 1]) i++;
            return Mathf.Lerp(caps[i], caps[i + 1],
                (h - CapHue[i]) / (CapHue[i + 1] - CapHue[i]));
        }

        private static Color Glow(Champions.Element element, bool withBloom)
        {
            Color c = Hues[(int)element];
            // Smoke and element 0 never glow, whatever their colour.
            if (element == Champions.Element.Smoke || (int)element == 0) return Color.black;
            float cap = Cap(c, withBloom);
            // The capped glow for (0.10, 0.60, 1.00) with bloom on is about (0.07, 0.42, 0.70).
            return new Color(c.r * cap, c.g * cap, c.b * cap);
        }

        private static Material StrawMaterial(Data data, Material source)
        {
            // One straw material per file, reused by every champion and every element.
            if (data.strawMaterial) return data.strawMaterial;
            var m = new Material(source) { name = "BelvoTec_straw" };
            // The copy keeps the source's textures; only these three shader floats are zeroed,
            // where the shader has them.
            foreach (var p in new[] { "_Hue", "_Saturation", "_Value" })
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            return data.strawMaterial = m;
        }

        private static Material MaterialFor(Data data, Material source,
                                           Champions.Element element, string file)
        {
            Material m;
            // A cached material counts only while it still exists; a destroyed one is built again.
            if (data.materials.TryGetValue(element, out m) && m) return m;

            // Works on a copy, so the original paint stays intact for the other elements.
            var pixels = (Color32[])data.colour.Clone();
            Color tint = Hues[(int)element];
            for (int k = 0; k < pixels.Length; k++)
            {
                // Only fully masked pixels change; mask values below 255 keep the original paint
                // but still glow in proportion through the glow map.
                if (data.mask[k] == 255)
                {
                    // Masked pixels take the element's colour; Smoke's
                    // are the paint darkened instead.
                    Color32 was = pixels[k];
                    pixels[k] = element == Champions.Element.Smoke
                        ? new Color32((byte)(was.r * SmokeCrack),
                                     (byte)(was.g * SmokeCrack),
                                     (byte)(was.b * SmokeCrack), 255)
                        : new Color32(
                            (byte)Mathf.Round(tint.r * CrackPaint * 255f),
                            (byte)Mathf.Round(tint.g * CrackPaint * 255f),
                            (byte)Mathf.Round(tint.b * CrackPaint * 255f), 255);
                }
            }

            m = new Material(source)
            {
                name = "BelvoTec_" + file + "_" + Champions.ElementNames[(int)element]
            };
            // Each element gets its own paint texture.
            m.SetTexture("_MainTex",
                         Texture(file + "_" + Champions.ElementNames[(int)element], data.size, pixels));
            // Tiling and offset are reset so the source's settings don't shift the new body's uvs.
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            // The body's own normal map replaces the source's, at full strength.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", data.normalMap);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
            // The source's metallic-gloss map is cleared where the shader has one.
            if (m.HasProperty("_MetallicGlossMap"))
                m.SetTexture("_MetallicGlossMap", null);
            foreach (var name in new[] { "_Hue", "_Saturation", "_Value" })
                if (m.HasProperty(name)) m.SetFloat(name, 0f);
            m.SetTexture("_EmissionMap", data.glowMap);
            // The glow matches the current bloom state; Refresh updates it later if bloom changes.
            m.SetColor("_EmissionColor", Glow(element, Bloom()));
            // Cached per element, so every champion of this file and element shares one material.
            return data.materials[element] = m;
        }

        /// <summary>
        /// The body's eyes: the creature's own eye material when it has an
        /// emissive one, otherwise a plain white copy of the body's, tinted
        /// and glowing in the element's colour.
        /// </summary>
        private static Material EyeMaterialFor(Data data, Material source, Material body,
                                              Champions.Element element, string file)
        {
            Material m;
            // Cached per element like the paint materials, and rebuilt if destroyed.
            if (data.eyes.TryGetValue(element, out m) && m) return m;

            bool smoke = element == Champions.Element.Smoke;
            Color tint = smoke ? SmokeEye : Hues[(int)element];
            // Emission strength: 1.2 for Smoke, 1.5 for Spirit, 2.96 for the rest. With tint
            // (0.40, 0.02, 1.00) the emission is about (1.18, 0.06, 2.96).
            float boost = smoke ? 1.2f
                : element == Champions.Element.Spirit ? 1.5f
                : 2.96f;
            // When the creature's eye material has an emission colour it is copied and emission
            // switched on, so the set colour shows.
            if (source && source.HasProperty("_EmissionColor"))
            {
                m = new Material(source);
                m.EnableKeyword("_EMISSION");
            }
            else
            {
                // Otherwise the body's paint material is copied with white main and emission
                // textures, so the colours set below show unmodulated.
                m = new Material(body);
                m.SetTexture("_MainTex", Texture2D.whiteTexture);
                m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            }
            m.name = "BelvoTec_" + file + "_eyes_" + Champions.ElementNames[(int)element];
            // The base colour is the tint at 87.5 percent.
            m.SetColor("_Color", new Color(tint.r * .875f, tint.g * .875f, tint.b * .875f));
            m.SetColor("_EmissionColor", new Color(tint.r * boost, tint.g * boost, tint.b * boost));
            return data.eyes[element] = m;
        }

        /// <summary>
        /// The key under which a champion's corpse keeps its element.
        /// </summary>
        internal static readonly int CorpseKey =
            ("BelvoTec_ChampionCorpse").GetStableHashCode();

        /// <summary>
        /// The ZDO key for the corpse's grown scale, so a copy loaded later comes up the same size.
        /// </summary>
        private static readonly int CorpseScaleKey =
            ("BelvoTec_ChampionCorpseScale").GetStableHashCode();

        /// <summary>
        /// The element a corpse made now comes up wearing, or zero when no
        /// champion is dying.
        /// </summary>
        internal static Champions.Element Dying;

        /// <summary>A club's mesh and paint.</summary>
        private class ClubData
        {
            internal Mesh mesh;
            internal Color32[] colour;        // the club's paint
            internal byte[] mask;             // the pixels tinted with the element
            /// <summary>
            /// The width of the club's square textures.
            /// </summary>
            internal int size;
            internal Texture2D glowMap;
            internal readonly Dictionary<Champions.Element, Material> materials =
                new Dictionary<Champions.Element, Material>();
        }

        /// <summary>
        /// Clubs already loaded, by name; a null value marks a club that failed to load.
        /// </summary>
        private static readonly Dictionary<string, ClubData> clubs =
            new Dictionary<string, ClubData>();

        /// <summary>
        /// Reaches VisEquipment's private right-hand item instance through a Harmony field
        /// reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// The hash of the right-hand item currently shown, looked up in ObjectDB to get its
        /// prefab.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");

        /// <summary>
        /// Each prefab's item set, by prefab name, found once by ClubSet.
        /// </summary>
        private static readonly Dictionary<string, Humanoid.ItemSet> clubSets =
            new Dictionary<string, Humanoid.ItemSet>();

        /// <summary>
        /// The ZDO key for the element a thrown projectile carries.
        /// </summary>
        private static readonly int ProjectileKey =
            ("BelvoTec_ChampionProjectile").GetStableHashCode();

        internal static bool Has(Character c)
        {
            // Goes by prefab name, so any instance of a listed prefab counts.
            return c && Files.ContainsKey(Utils.GetPrefabName(c.gameObject));
        }

        internal static bool LookOnClubOnly(Character c)
        {
            string file;
            Kind kind;
            // True only for champions whose kind has a club.
            return c && Files.TryGetValue(Utils.GetPrefabName(c.gameObject), out file)
                && Kinds.TryGetValue(file, out kind) && kind.club != null;
        }

        internal static Transform ClubEnd(Character c)
        {
            // Null until ArmClub has made the club, and again once it is removed.
            var worn = c ? c.GetComponent<Worn>() : null;
            return worn ? worn.clubEnd : null;
        }

        internal static Transform Palm(Character c)
        {
            var worn = c ? c.GetComponent<Worn>() : null;
            return worn ? worn.palm : null;
        }

        /// <summary>
        /// Added to a dressed creature or corpse. Its presence marks the object as already dressed,
        /// and it holds what Undress needs to put everything back.
        /// </summary>
        internal class Worn : MonoBehaviour
        {
            internal SkinnedMeshRenderer body;
            internal LODGroup lod;            // the group its old body sits in
            internal Champions.Element element;
            internal Animator animator;
            /// <summary>
            /// The animator's culling mode before dressing, restored by Undress.
            /// </summary>
            internal AnimatorCullingMode culling;
            internal Transform palm;
            internal Data data;
            internal string file;
            internal Material source;         // the old body's material
            /// <summary>
            /// Only renderers this dressing turned off, so Undress doesn't enable any that were off
            /// already.
            /// </summary>
            internal readonly List<Renderer> hidden = new List<Renderer>();

            // The club, worn on the right-hand item in place of its log.
            internal GameObject club;
            internal Transform clubEnd;       // the club's end
            internal readonly List<Renderer> hiddenLogs = new List<Renderer>();
            internal int clubLayer = -1;      // the original log's layer
        }

        /// <summary>
        /// Dresses the owner and returns its Worn, or null when nothing was dressed.
        /// </summary>
        private static Worn Dress(GameObject owner, Data data, string file,
                                  Champions.Element element, bool corpse)
        {
            return DressNow(owner, data, file, element, corpse);
        }

        private static Worn DressNow(GameObject owner, Data data, string file,
                                     Champions.Element element, bool corpse)
        {
            // Nothing is dressed without graphics or without a body, and a second call returns the
            // existing Worn unchanged.
            if (ChampionFx.Headless || data == null) return null;
            Worn worn = owner.GetComponent<Worn>();
            if (worn) return worn;

            // The largest skinned renderer that has every bone the body needs.
            string[] names = corpse ? data.corpseBones : data.bones;
            SkinnedMeshRenderer source = null;
            Transform[] bones = null;
            // Inactive children are searched too.
            foreach (var r in owner.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r || r.bones == null) continue;
                // Once one renderer matches, another is checked only when it has a mesh with more
                // vertices, or the match has no mesh.
                if (source && !(r.sharedMesh && (!source.sharedMesh
                        || r.sharedMesh.vertexCount > source.sharedMesh.vertexCount)))
                    continue;
                var byName = new Dictionary<string, Transform>();
                foreach (Transform b in r.bones)
                    if (b) byName[b.name] = b;
                var found = new Transform[names.Length];
                bool all = true;
                // Stops at the first bone the renderer lacks.
                for (int k = 0; k < names.Length && all; k++)
                    all = byName.TryGetValue(names[k], out found[k]);
                if (all)
                {
                    source = r;
                    bones = found;
                }
            }
            if (!source)
            {
                // Without a match the creature keeps its own body.
                Plugin.Log.LogWarning(string.Format(
                    "[Champion] {0}: no renderer with the body's {1} bones; it keeps its own body.",
                    Utils.GetPrefabName(owner), names.Length));
                return null;
            }

            worn = owner.AddComponent<Worn>();
            worn.element = element;
            worn.data = data;
            worn.file = file;
            // Null when the renderer isn't in a LOD group.
            worn.lod = source.GetComponentInParent<LODGroup>();

            // The new body is a sibling of the old renderer with its layer and local transform, so
            // it sits and renders where the old one did.
            var go = new GameObject("BelvoTec_ChampionBody") { layer = source.gameObject.layer };
            go.transform.SetParent(source.transform.parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            var body = go.AddComponent<SkinnedMeshRenderer>();
            // The corpse and the living body use different meshes and different bone lists.
            body.sharedMesh = corpse ? data.corpseMesh : data.mesh;
            // Bones resolved by name above, in the order the body's weights expect.
            body.bones = bones;
            body.rootBone = source.rootBone;
            body.quality = source.quality;
            body.updateWhenOffscreen = false;
            Bounds bounds = source.localBounds;
            // The bounds grow by the file's factor around the old centre: a size of 2 with grow
            // 1.25 becomes 2.5.
            body.localBounds = new Bounds(bounds.center, bounds.size * data.grow);
            body.shadowCastingMode = source.shadowCastingMode;
            body.receiveShadows = source.receiveShadows;

            Material paint = MaterialFor(data, source.sharedMaterial, element, file);
            // Straw kinds wear the paint plus the straw material; corpses only the paint; living
            // bodies the paint plus eyes.
            if (data.kind.straw)
                body.sharedMaterials = new[] { paint, StrawMaterial(data, source.sharedMaterial) };
            else if (corpse)
                body.sharedMaterial = paint;
            else
            {
                Material eyes = null;
                // The eye material is taken from the first renderer other than the source whose
                // name starts with Plane; with none, EyeMaterialFor builds eyes from the paint.
                foreach (var r in owner.GetComponentsInChildren<Renderer>(true))
                    if (r && r != source && r.name.StartsWith("Plane") && r.sharedMaterial)
                    {
                        eyes = r.sharedMaterial;
                        break;
                    }
                body.sharedMaterials = new[] { paint, EyeMaterialFor(data, eyes, paint, element, file) };
            }
            worn.body = body;
            // The old body's material is kept for ArmClub to copy the club's material from.
            worn.source = source.sharedMaterial;

            // The old body's renderers are hidden; in a LOD group the new
            // body takes their place.
            var hide = new List<Renderer>();
            // In each LOD level, mesh and skinned renderers are hidden and dropped, and the new
            // body joins that level; other renderer types stay. A level that had none of those
            // doesn't get the body.
            if (worn.lod)
            {
                LOD[] lods = worn.lod.GetLODs();
                for (int k = 0; k < lods.Length; k++)
                {
                    var keep = new List<Renderer>();
                    bool had = false;
                    foreach (Renderer r in lods[k].renderers)
                    {
                        if (!r || r == body) continue;
                        if (r is SkinnedMeshRenderer || r is MeshRenderer)
                        {
                            if (!hide.Contains(r)) hide.Add(r);
                            had = true;
                        }
                        else keep.Add(r);
                    }
                    if (had) keep.Add(body);
                    lods[k].renderers = keep.ToArray();
                }
                worn.lod.SetLODs(lods);
            }
            else
            {
                // Without a LOD group, every other skinned renderer on the creature is hidden,
                // eyes included; mesh renderers stay visible.
                foreach (var r in owner.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r && r != body && !hide.Contains(r)) hide.Add(r);
            }
            // Straw kinds also hide every other skinned renderer, even inside a LOD group.
            if (data.kind.straw)
            {
                foreach (var r in owner.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r && r != body && !hide.Contains(r)) hide.Add(r);
            }
            // Only renderers still enabled are turned off and recorded.
            foreach (var r in hide)
                if (r.enabled)
                {
                    r.enabled = false;
                    worn.hidden.Add(r);
                }

            // Corpses get no palm, no animator change and no club.
            if (!corpse)
            {
                // A palm is made only when a bone's name equals palmBone; a kind with no palmBone
                // gets none.
                for (int k = 0; k < names.Length; k++)
                    if (names[k] == data.kind.palmBone)
                    {
                        var palm = new GameObject("BelvoTec_Palm").transform;
                        palm.SetParent(bones[k], false);
                        palm.localPosition = data.kind.palmOffset;
                        palm.localRotation = Quaternion.identity;
                        worn.palm = palm;
                    }
                worn.animator = source.GetComponentInParent<Animator>();
                if (worn.animator)
                {
                    worn.culling = worn.animator.cullingMode;
                    // Set to always animate so the skeleton keeps moving: culling otherwise
                    // depends on renderers, and the old ones are now disabled.
                    worn.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
                ArmClub(worn);
            }
            return worn;
        }

        internal static void Undress(GameObject owner)
        {
            var worn = owner ? owner.GetComponent<Worn>() : null;
            if (!worn) return;

            // Every renderer this dressing hid is turned back on.
            foreach (var r in worn.hidden)
                if (r) r.enabled = true;
            if (worn.animator) worn.animator.cullingMode = worn.culling;
            if (worn.lod)
            {
                // Each LOD level loses the body; a level that held it gets back every hidden
                // renderer not already in it.
                LOD[] lods = worn.lod.GetLODs();
                for (int k = 0; k < lods.Length; k++)
                {
                    var keep = new List<Renderer>();
                    bool had = false;
                    foreach (Renderer r in lods[k].renderers)
                    {
                        if (r == worn.body) had = true;
                        else if (r) keep.Add(r);
                    }
                    if (had)
                        foreach (var r in worn.hidden)
                            if (r && !keep.Contains(r)) keep.Add(r);
                    lods[k].renderers = keep.ToArray();
                }
                worn.lod.SetLODs(lods);
            }
            // The body, palm and club are destroyed along with their children.
            if (worn.body) UnityEngine.Object.Destroy(worn.body.gameObject);
            if (worn.palm) UnityEngine.Object.Destroy(worn.palm.gameObject);
            if (worn.club) UnityEngine.Object.Destroy(worn.club);
            // The item's hidden logs are shown again.
            foreach (var r in worn.hiddenLogs)
                if (r) r.enabled = true;
            UnityEngine.Object.Destroy(worn);
        }

        internal static void Wear(Character c, Champions.Element element)
        {
            string file;
            // Creatures without a file are left alone; Dress returns null when the body fails to
            // load or no renderer has its bones.
            if (!c || !Files.TryGetValue(Utils.GetPrefabName(c.gameObject), out file)) return;
            Dress(c.gameObject, Load(file), file, element, false);
        }

        /// <summary>
        /// A club's mesh, its paint (_d.png) and its mask (_e.png, the
        /// pixels that take the element's colour and glow).
        /// </summary>
        private static ClubData LoadClub(string name)
        {
            // Decodes an image from the assets folder into pixels and destroys the temporary
            // texture; a failed decode throws into the catch below.
            Color32[] Pixels(string file)
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex,
                        File.ReadAllBytes(Path.Combine(Assets.Dir, file)), false))
                    throw new IOException("couldn't read " + file);
                Color32[] px = tex.GetPixels32();
                UnityEngine.Object.Destroy(tex);
                return px;
            }

            ClubData club;
            if (clubs.TryGetValue(name, out club)) return club;
            // Marked as tried first, so a failing club is reported once and later calls get null.
            clubs[name] = null;
            try
            {
                var mesh = Assets.LoadMesh(name);
                Color32[] colour = Pixels(name + "_d.png");
                Color32[] maskPixels = Pixels(name + "_e.png");
                // size is the square root of the pixel count: a 1024 by 1024 paint gives 1024, and
                // a non-square image fails the check below.
                int size = Mathf.RoundToInt(Mathf.Sqrt(colour.Length));
                if (!mesh || size * size != colour.Length || maskPixels.Length != colour.Length)
                    throw new IOException("mesh or textures missing or not square");
                club = new ClubData
                {
                    mesh = mesh, colour = colour, size = size,
                    mask = new byte[maskPixels.Length],
                };
                var masked = new Color32[maskPixels.Length];
                for (int k = 0; k < maskPixels.Length; k++)
                {
                    // Mask red of 128 or more becomes 255, anything less 0, so the club's mask is
                    // strictly on or off.
                    byte v = maskPixels[k].r >= 128 ? (byte)255 : (byte)0;
                    club.mask[k] = v;
                    masked[k] = new Color32(v, v, v, 255);
                }
                club.glowMap = Texture(name + "_glow", size, masked);
                clubs[name] = club;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Champion] couldn't load the club " + name + ": "
                    + e.Message + "; the game's own weapon stays.");
            }
            // Null when loading failed.
            return club;
        }

        private static Material ClubMaterial(ClubData club, Material source,
                                            Champions.Element element, string name)
        {
            Material m;
            if (club.materials.TryGetValue(element, out m) && m) return m;

            // Tints the club's paint like MaterialFor tints the body's.
            var pixels = (Color32[])club.colour.Clone();
            Color tint = Hues[(int)element];
            for (int k = 0; k < pixels.Length; k++)
                if (club.mask[k] == 255)
                {
                    Color32 was = pixels[k];
                    pixels[k] = element == Champions.Element.Smoke
                        ? new Color32((byte)(was.r * SmokeCrack), (byte)(was.g * SmokeCrack),
                                     (byte)(was.b * SmokeCrack), 255)
                        : new Color32((byte)Mathf.Round(tint.r * CrackPaint * 255f),
                            (byte)Mathf.Round(tint.g * CrackPaint * 255f),
                            (byte)Mathf.Round(tint.b * CrackPaint * 255f), 255);
                }

            m = new Material(source)
            {
                name = "BelvoTec_" + name + "_" + Champions.ElementNames[(int)element]
            };
            m.SetTexture("_MainTex",
                         Texture(name + "_" + Champions.ElementNames[(int)element], club.size, pixels));
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            // The club has no normal map, so the source's is cleared.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            foreach (var p in new[] { "_Hue", "_Saturation", "_Value" })
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            m.SetTexture("_EmissionMap", club.glowMap);
            m.SetColor("_EmissionColor", Glow(element, Bloom()));
            return club.materials[element] = m;
        }

        /// <summary>
        /// Keeps the club on the right-hand item the kind wears it on.
        /// </summary>
        internal static void KeepClub(Character c)
        {
            var worn = c ? c.GetComponent<Worn>() : null;
            // Does nothing for a creature that isn't dressed.
            if (worn) ArmClub(worn);
        }

        /// <summary>
        /// The item set a champion of this kind is always given, looked up
        /// once per prefab.
        /// </summary>
        private static Humanoid.ItemSet ClubSet(Humanoid h)
        {
            string file;
            // Only champions whose prefab has a .body file.
            if (!h || !Champions.Is(h) || !Files.TryGetValue(
                    Utils.GetPrefabName(h.gameObject), out file))
                return null;
            Kind kind;
            // The kind must name a set, and the humanoid must have random sets to find it in.
            if (!Kinds.TryGetValue(file, out kind)
                || kind.logSet == null || h.m_randomSets == null)
                return null;
            string name = Utils.GetPrefabName(h.gameObject);
            Humanoid.ItemSet set;
            // A set found before for this prefab is reused.
            if (clubSets.TryGetValue(name, out set) && (object)set != null) return set;
            // The first set whose name equals the kind's logSet.
            foreach (var s in h.m_randomSets)
                if ((object)s != null && s.m_name == kind.logSet) { set = s; break; }
            if ((object)set == null) return null;
            // Only a found set is cached; a miss is looked up again next time.
            return clubSets[name] = set;
        }

        /// <summary>
        /// Gives the champion its items anew when it doesn't carry every
        /// item of its set.
        /// </summary>
        internal static void EnsureClubSet(Character c)
        {
            // A non-humanoid gives null here, which ClubSet turns into an early return.
            var h = c as Humanoid;
            Humanoid.ItemSet set = ClubSet(h);
            if ((object)set == null) return;
            Inventory inventory = h.GetInventory();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // An empty inventory is left as it is.
            if (items.Count == 0) return;

            bool fits = true;
            // The set fits when each of its item prefabs has a carried item that drops that
            // prefab, matched by name.
            foreach (GameObject item in set.m_items)
                if (item && !items.Exists(i => i.m_dropPrefab && i.m_dropPrefab.name == item.name))
                {
                    fits = false;
                    break;
                }
            if (fits) return;

            // Otherwise everything is unequipped and removed, and GiveDefaultItems, which
            // AlwaysClubSet narrows to the one set, gives the items again.
            h.UnequipAllItems();
            // The list is copied first because RemoveItem changes the inventory being iterated.
            foreach (var item in new List<ItemDrop.ItemData>(items))
                inventory.RemoveItem(item);
            h.GiveDefaultItems();
        }

        private static void ArmClub(Worn worn)
        {
            // Only kinds with a club, only with graphics, and only on a dressed living body.
            if (!worn || worn.data == null || worn.data.kind.club == null
                || ChampionFx.Headless) return;
            var visEq = worn.GetComponent<VisEquipment>();
            if (!visEq) return;

            GameObject rightItem = RightItem.Invoke(visEq);
            GameObject rightPrefab = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(RightItemHash.Invoke(visEq))
                : null;
            // Only an item the kind's club belongs on carries it.
            Transform holder = null;
            // Only a right-hand item whose prefab name is in clubItems carries the club.
            if (rightItem && rightPrefab
                && Array.IndexOf(worn.data.kind.clubItems, rightPrefab.name) >= 0)
                holder = rightItem.transform;

            // Logs destroyed with their item drop out of the list.
            worn.hiddenLogs.RemoveAll(r => !r);

            if (!holder)
            {
                // With no right-hand item that fits, the club is removed.
                if (worn.club) { UnityEngine.Object.Destroy(worn.club); worn.club = null; }
                return;
            }

            bool moved = false;
            // A new item instance means the club moves onto it, at its origin.
            if (worn.club && worn.club.transform.parent != holder)
            {
                worn.club.transform.SetParent(holder, false);
                worn.club.transform.localPosition = Vector3.zero;
                worn.club.transform.localRotation = Quaternion.identity;
                moved = true;
            }

            if (!worn.club)
            {
                ClubData club = LoadClub(worn.data.kind.club);
                // Nothing is made when the club failed to load or the old body's material, needed
                // to copy from, is gone.
                if (club == null || !worn.source) return;

                var group = new GameObject("BelvoTec_Club");
                group.transform.SetParent(holder, false);
                group.transform.localPosition = Vector3.zero;
                group.transform.localRotation = Quaternion.identity;
                group.AddComponent<MeshFilter>().sharedMesh = club.mesh;
                Renderer clubRenderer = group.AddComponent<MeshRenderer>();
                clubRenderer.sharedMaterial = ClubMaterial(club, worn.source, worn.element,
                                                          worn.data.kind.club);
                clubRenderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.On;

                var end = new GameObject("BelvoTec_ClubEnd").transform;
                end.SetParent(group.transform, false);
                // The end marker sits at clubEnd in the club's own space, so ClubEnd follows the
                // club.
                end.localPosition = worn.data.kind.clubEnd;
                end.localRotation = Quaternion.identity;
                worn.clubEnd = end;

                worn.club = group;
                moved = true;
            }

            // Hiding the log and setting the layer run only when the club was made or moved, once
            // for each item instance.
            if (moved)
            {
                // The item's own log is hidden beneath the club.
                if (rightItem)
                    foreach (var m in rightItem.GetComponentsInChildren<MeshRenderer>(true))
                        if (m && m.name == "log")
                        {
                            // The club takes the layer of the log it hides; with several logs, the
                            // last one found sets it.
                            worn.clubLayer = m.gameObject.layer;
                            if (m.enabled)
                            {
                                m.enabled = false;
                                worn.hiddenLogs.Add(m);
                            }
                        }
                // With no log ever found, the club takes the body's layer, then the holder's.
                worn.club.layer = worn.clubLayer >= 0
                    ? worn.clubLayer
                    : worn.body ? worn.body.gameObject.layer
                                : holder.gameObject.layer;
            }

            // The club keeps the size it has on the prefab's own hand,
            // whatever the champion's scale.
            GameObject prefab = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(worn.gameObject))
                : null;
            // The prefab's own right hand, to compare against.
            VisEquipment visual = prefab ? prefab.GetComponent<VisEquipment>() : null;
            float prefabHand = visual && visual.m_rightHand
                ? visual.m_rightHand.lossyScale.x : 0f;
            // With the prefab's hand at lossy scale 2 and this champion's at 3, want is 1.5; with
            // no prefab hand to compare, want is 1.
            float want = prefabHand > 0f && visEq.m_rightHand
                ? visEq.m_rightHand.lossyScale.x / prefabHand : 1f;
            float have = worn.club.transform.parent.lossyScale.x;
            if (have > 0f)
            {
                // With the holder's lossy scale at 3, the club's local scale becomes 1.5 / 3 =
                // 0.5, so its world scale is 1.5.
                Vector3 fit = Vector3.one * (want / have);
                // Written only when it differs, so calls that change nothing leave the transform
                // untouched.
                if ((worn.club.transform.localScale - fit).sqrMagnitude > 1e-8f)
                    worn.club.transform.localScale = fit;
            }
        }

        /// <summary>
        /// Puts the element's look on what a champion throws.
        /// </summary>
        private static void Carry(Projectile p, Champions.Element element)
        {
            // Skipped without graphics, with champion effects off, or when the projectile already
            // carries the look.
            if (ChampionFx.Headless || !Plugin.ChampionEffects.Value
                || p.transform.Find("BelvoTec_ThrownLook"))
                return;
            // Each element's effect comes from its template; an element without one adds nothing.
            GameObject template = Champions.Template(element);
            if (!template) return;
            GameObject look = UnityEngine.Object.Instantiate(template,
                p.transform.position, p.transform.rotation);
            look.name = "BelvoTec_ThrownLook";
            look.transform.localScale = Vector3.one * ThrownLook;
            // Parented keeping its world pose, so it follows the projectile from where it was
            // spawned.
            look.transform.SetParent(p.transform, true);
        }

        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        internal static class CorpseMade
        {
            private static void Postfix(Ragdoll __instance)
            {
                string file;
                // Acts only while Dying names an element and only on the listed ragdolls.
                if (Dying == 0 || !Corpses.TryGetValue(
                        Utils.GetPrefabName(__instance.gameObject), out file))
                    return;
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                // The corpse grows by Growth: a scale of 1 becomes 1.25.
                Vector3 scale = __instance.transform.localScale * Growth;
                view.SetLocalScale(scale);
                __instance.transform.localScale = scale;
                // The element and scale go into the ZDO, so copies that load the corpse later
                // dress it the same way.
                view.GetZDO().Set(CorpseKey, (int)Dying, false);
                view.GetZDO().Set(CorpseScaleKey, scale);
                Dress(__instance.gameObject, Load(file), file, Dying, true);
            }
        }

        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        internal static class CorpseLoaded
        {
            private static void Postfix(Ragdoll __instance)
            {
                string file;
                // Runs when any copy of a listed ragdoll wakes, including ones loaded later.
                if (!Creatures.On || !Corpses.TryGetValue(
                        Utils.GetPrefabName(__instance.gameObject), out file))
                    return;
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                var element = (Champions.Element)view.GetZDO().GetInt(CorpseKey, 0);
                // Element 0 means the corpse isn't a champion's.
                if (element == 0) return;
                Vector3 scale = view.GetZDO().GetVec3(CorpseScaleKey, Vector3.zero);
                // A zero vector means no scale was stored, so the corpse keeps its own.
                if (scale != Vector3.zero) __instance.transform.localScale = scale;
                Dress(__instance.gameObject, Load(file), file, element, true);
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        internal static class ClubInHand
        {
            private static void Postfix(VisEquipment __instance, bool __result)
            {
                // Acts only when the call returns true.
                if (!__result) return;
                var worn = __instance.GetComponent<Worn>();
                if (worn) ArmClub(worn);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
        internal static class AlwaysClubSet
        {
            /// <summary>
            /// For champions with a club set, the humanoid's random sets are narrowed to that one
            /// set while its default items are given; the old array is kept in __state.
            /// </summary>
            private static void Prefix(Humanoid __instance, out Humanoid.ItemSet[] __state)
            {
                __state = null;
                Humanoid.ItemSet set = ClubSet(__instance);
                if ((object)set == null) return;
                __state = __instance.m_randomSets;
                __instance.m_randomSets = new[] { set };
            }

            /// <summary>
            /// Harmony runs a finalizer even when the method throws, so the original sets are
            /// always restored.
            /// </summary>
            private static void Finalizer(Humanoid __instance, Humanoid.ItemSet[] __state)
            {
                if (__state != null) __instance.m_randomSets = __state;
            }
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        internal static class Thrown
        {
            private static void Postfix(Projectile __instance, Character owner)
            {
                // Only projectiles thrown by listed champions that have an element.
                if (!Creatures.On || !owner || !Has(owner)) return;
                Champions.Element element = Champions.Get(owner);
                if (element == 0) return;
                var view = __instance.GetComponent<ZNetView>();
                // The element goes into the projectile's ZDO so copies that wake elsewhere can
                // show the same look.
                if (view && view.IsValid())
                    view.GetZDO().Set(ProjectileKey, (int)element, false);
                Carry(__instance, element);
            }
        }

        [HarmonyPatch(typeof(Projectile), "Awake")]
        internal static class ThrownLoaded
        {
            private static void Postfix(Projectile __instance)
            {
                if (!Creatures.On) return;
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                // Element 0 means the projectile carries no champion's element.
                var element = (Champions.Element)view.GetZDO().GetInt(ProjectileKey, 0);
                if (element != 0) Carry(__instance, element);
            }
        }
    }
}
