// Stand-in for the game's network layer (ZNet, ZNetView, ZDO, ZDOID, ZDOMan, ZNetScene, ZDOVars)
// and its small helpers (string hashes, Utils, ZInput), written from what the mod calls. One peer
// holds every object: each ZNetView is valid and owned here, and an RPC is delivered at once to
// the handlers registered on that object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// A ZNetView makes a ZDO from ZDOMan in Awake and files it under its ZDOID in ZNetScene, where
/// FindInstance looks it up. OnDestroy removes it from both. ZDO values are kept under hashes from
/// GetStableHashCode, and a ZDOID value is split over two keys.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same between runs (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab's name of an instance: the copy suffix is stripped.</summary>
    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

public static class ZInput
{
    /// <summary>Buttons the host pressed for the next frame (tests press them).</summary>
    public static readonly HashSet<string> Appuyes = new HashSet<string>();
    public static bool Manette;
    public static bool GetButtonDown(string name) { return Appuyes.Contains(name); }
    public static bool IsGamepadActive() { return Manette; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>An object's network data: values kept by the hash of their name.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    private readonly Dictionary<int, object> valeurs = new Dictionary<int, object>();

    /// <summary>The two keys under which a ZDOID value is kept.</summary>
    public static KeyValuePair<int, int> GetHashZDOID(string key)
    {
        return new KeyValuePair<int, int>((key + "_u").GetStableHashCode(), (key + "_i").GetStableHashCode());
    }

    private T Lire<T>(int hash, T defaut) { return valeurs.TryGetValue(hash, out object v) && v is T t ? t : defaut; }

    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, bool value) { valeurs[hash] = value; }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, int value) { valeurs[hash] = value; }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, long value) { valeurs[hash] = value; }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, float value) { valeurs[hash] = value; }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, string value) { valeurs[hash] = value; }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, Vector3 value) { valeurs[hash] = value; }
    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        valeurs[hashes.Key] = id.UserID;
        valeurs[hashes.Value] = (long)id.ID;
    }
    public void Set(string name, ZDOID id) { Set(GetHashZDOID(name), id); }

    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Lire(hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Lire(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Lire(hash, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Lire(hash, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Lire(hash, defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Lire(hash, defaultValue); }
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        return new ZDOID(Lire(hashes.Key, 0L), (uint)Lire(hashes.Value, 0L));
    }
    public ZDOID GetZDOID(string name) { return GetZDOID(GetHashZDOID(name)); }

    public bool IsOwner() { return true; }
    public Vector3 GetPosition() { return m_position; }
}

public class ZDOMan
{
    private static ZDOMan moi;
    private readonly Dictionary<ZDOID, ZDO> objets = new Dictionary<ZDOID, ZDO>();
    private uint prochain = 1;

    public static ZDOMan instance { get { return moi ?? (moi = new ZDOMan()); } }

    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(ZNet.Id, prochain++), m_position = position };
        objets[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : objets.TryGetValue(id, out ZDO z) ? z : null; }
    public void DestroyZDO(ZDO zdo) { if (zdo != null) objets.Remove(zdo.m_uid); }
}

public static class ZDOVars
{
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>While set, a new ZNetView makes no ZDO (copies of prefabs made for effects).</summary>
    public static bool m_forceDisableInit;
    private ZDO zdo;
    private readonly Dictionary<int, Delegate> rpcs = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit) return;
        zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        ZNetScene.Enregistrer(zdo, this);
    }

    private void OnDestroy()
    {
        if (zdo == null) return;
        ZNetScene.Oublier(zdo);
        ZDOMan.instance.DestroyZDO(zdo);
        zdo = null;
    }

    public ZDO GetZDO() { return zdo; }
    public bool IsValid() { return zdo != null; }
    public bool IsOwner() { return zdo != null; }

    public void Register(string name, Action<long> f) { rpcs[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<long, T> f) { rpcs[name.GetStableHashCode()] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { rpcs[name.GetStableHashCode()] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { rpcs[name.GetStableHashCode()] = f; }

    /// <summary>To the owner: here, this peer.</summary>
    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(ZNet.Id, method, parameters); }
    /// <summary>
    /// targetID is ignored here: the handler on this view runs at once whatever the target, whereas
    /// the game sends the call to that peer, or to every peer for Everybody.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (zdo == null || !rpcs.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        object[] arguments = new object[parameters.Length + 1];
        arguments[0] = ZNet.Id;
        parameters.CopyTo(arguments, 1);
        f.DynamicInvoke(arguments);
    }
}

public class ZNet : MonoBehaviour
{
    /// <summary>This peer's id.</summary>
    public const long Id = 1L;
    /// <summary>The game clock in seconds.</summary>
    public static double Horloge;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;

    private void Awake() { instance = this; }
    private void Update() { Horloge += Time.deltaTime; }

    public double GetTimeSeconds() { return Horloge; }

    public List<PlayerInfo> GetPlayerList()
    {
        // Every player is listed with a public position here, unlike the game, where
        // m_publicPosition follows each player's choice to share it.
        return Player.GetAllPlayers().Select(p => new PlayerInfo
        {
            m_name = p.GetPlayerName(),
            m_characterID = p.GetZDOID(),
            m_publicPosition = true,
            m_position = p.transform.position,
        }).ToList();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private static readonly Dictionary<ZDOID, ZNetView> Instances = new Dictionary<ZDOID, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
        {
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    internal static void Enregistrer(ZDO zdo, ZNetView vue) { Instances[zdo.m_uid] = vue; }
    internal static void Oublier(ZDO zdo) { Instances.Remove(zdo.m_uid); }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null; }

    public GameObject FindInstance(ZDOID id)
    {
        return Instances.TryGetValue(id, out ZNetView v) && v ? v.gameObject : null;
    }

    public void Destroy(GameObject go) { Object.Destroy(go); }
}
