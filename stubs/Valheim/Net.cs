// Stand-in for the game: the network on one machine. ZNet is the server, this machine owns every ZDO it makes, and RPCs (on a ZNetView or routed) call their handlers here at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Imitates the game's networking in a single process. On waking, ZNet creates a ZDOMan, whose
/// session ID is the process ID plus one, and a ZRoutedRpc. Each ZNetView makes its ZDO through
/// ZDOMan under that session, and ZNetScene maps ZDOs back to their views for FindInstance and
/// Destroy. ZDO values sit in one dictionary per value type, keyed by GetStableHashCode of their
/// names, and a ZDOID is split across two long keys. Handlers registered on a view or on ZRoutedRpc
/// get the session ID as sender, ahead of the caller's arguments.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode(), s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode(), s_tamedName = "TamedName".GetStableHashCode(), s_alert = "alert".GetStableHashCode();
    public static readonly int s_overrideHoverName = "OverrideHoverName".GetStableHashCode(), s_spawnTime = "spawn_time".GetStableHashCode(), s_eventCreature = "event_creature".GetStableHashCode();
    public static readonly int s_itemSaved = "item_saved".GetStableHashCode(), s_stack = "stack".GetStableHashCode(), s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode(), s_durability = "durability".GetStableHashCode(), s_dataCount = "dataCount".GetStableHashCode(), s_scale = "scale".GetStableHashCode();
}

// A networked object's data, by hashed key.
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public long m_owner;
    public Vector3 m_position;
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, Vector3> m_vecs = new();

    public static KeyValuePair<int, int> GetHashZDOID(string name) => new((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, Vector3 value) => m_vecs[hash] = value;
    public void Set(KeyValuePair<int, int> hash, ZDOID id)
    {
        Set(hash.Key, id.UserID);
        Set(hash.Value, (long)id.ID);
    }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public ZDOID GetZDOID(KeyValuePair<int, int> hash) => new(GetLong(hash.Key), (uint)GetLong(hash.Value));
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    public long m_sessionID;
    private uint m_nextUid;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new() { m_uid = new ZDOID(m_sessionID, ++m_nextUid), m_prefab = prefabHash, m_owner = m_sessionID, m_position = position };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public double m_netTime;
    public bool m_shutdown;

    private void Awake()
    {
        instance = this;
        new ZDOMan(1L + (long)(uint)System.Environment.ProcessId);
        new ZRoutedRpc();
    }

    private void Update() => m_netTime += Time.deltaTime;

    /// <summary>
    /// Always true here, whereas in the game a client connected to a server gets false.
    /// </summary>
    public bool IsServer() => true;
    public long GetUID() => ZDOMan.GetSessionID();
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);

    // Leaving the world: the connection closes.
    public void Shutdown(bool save = true) => m_shutdown = true;
}

// A networked object: its ZDO (made when it wakes) and its RPCs.
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    public bool m_persistent = true;
    private ZDO m_zdo;
    private int m_madeFor;
    private Dictionary<string, Delegate> m_functions = new();

    private void Awake() => Init();

    // Made once for this object (a copy of another object gets its own), as soon as it wakes or is first asked.
    private void Init()
    {
        if (m_madeFor == GetInstanceID() || ZDOMan.instance == null || !gameObject.activeInHierarchy) return;
        m_madeFor = GetInstanceID();
        m_functions = new Dictionary<string, Delegate>();
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() { Init(); return m_zdo; }
    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid()) m_zdo.Set(ZDOVars.s_scale, scale);
    }

    public void Register(string name, Action<long> f) { Init(); m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { Init(); m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { Init(); m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Init(); m_functions[name] = f; }

    /// <summary>
    /// targetID is ignored and the handler on this view runs locally, where the game would send the
    /// call to that peer.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) => ZRoutedRpc.Call(m_functions, method, parameters);
    public void InvokeRPC(string method, params object[] parameters) => ZRoutedRpc.Call(m_functions, method, parameters);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    public Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());

    // Prefabs added to m_prefabs later are found too.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab) return prefab;
        prefab = m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
        if (prefab) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;

    // Removes a networked object everywhere: its ZDO and the object.
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view && view.GetZDO() is { } zdo)
        {
            ZDOMan.instance?.DestroyZDO(zdo);
            m_instances.Remove(zdo);
            view.ResetZDO();
        }
        if (go) UnityEngine.Object.Destroy(go);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;
    private readonly Dictionary<string, Delegate> m_functions = new();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>
    /// targetPeerID is ignored here, unlike the game, which delivers the call only to that peer or
    /// to everybody.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => Call(m_functions, methodName, parameters);
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => Call(m_functions, methodName, parameters);

    // The handler runs here and now, with this machine as the sender.
    internal static void Call(Dictionary<string, Delegate> functions, string method, object[] parameters)
    {
        if (!functions.TryGetValue(method, out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

// Values written and read back in the same order.
public class ZPackage
{
    private readonly List<object> m_values = new();
    private int m_read;

    public void Write(int value) => m_values.Add(value);
    public void Write(long value) => m_values.Add(value);
    public void Write(float value) => m_values.Add(value);
    public void Write(bool value) => m_values.Add(value);
    public void Write(string value) => m_values.Add(value);
    public void Write(Vector3 value) => m_values.Add(value);
    public void Write(Quaternion value) => m_values.Add(value);
    public void Write(ZDOID value) => m_values.Add(value);
    public int ReadInt() => (int)m_values[m_read++];
    public long ReadLong() => (long)m_values[m_read++];
    public float ReadSingle() => (float)m_values[m_read++];
    public bool ReadBool() => (bool)m_values[m_read++];
    public string ReadString() => (string)m_values[m_read++];
    public Vector3 ReadVector3() => (Vector3)m_values[m_read++];
    public Quaternion ReadQuaternion() => (Quaternion)m_values[m_read++];
    public ZDOID ReadZDOID() => (ZDOID)m_values[m_read++];
    /// <summary>
    /// Positions count written values, not bytes as in the game's package, so only SetPos(0) means
    /// the same in both.
    /// </summary>
    public void SetPos(int pos) => m_read = pos;
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale;
}

// Buttons by name, read from the keys the host presses.
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new()
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1, ["Run"] = KeyCode.LeftShift,
        ["Crouch"] = KeyCode.LeftControl, ["AltPlace"] = KeyCode.LeftAlt, ["Use"] = KeyCode.E, ["Forward"] = KeyCode.W, ["Hide"] = KeyCode.R,
    };

    /// <summary>
    /// Only fixed keyboard keys are mapped, whereas the game's ZInput reads the player's own
    /// bindings and gamepads.
    /// </summary>
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);
}

public static class StringExtensionMethods
{
    // A deterministic 32-bit hash (FNV-1a) of the characters.
    public static int GetStableHashCode(this string str)
    {
        // The game's own GetStableHashCode uses a different formula, so these hashes do not match
        // keys the game writes.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }

    public static string RemoveRichTextTags(this string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            Transform found = FindChild(child, name);
            if (found) return found;
        }
        return null;
    }

    public static Camera GetMainCamera() => Camera.main;
}
