// Stand-in for the game's network layer (ZNet, ZNetView, ZDO, ZDOVars, ZNetScene and the stable
// string hash): the game can't be had here. There is one peer, which owns every object; each
// ZNetView's ZDO keeps typed values by hash, and ZNet's clock advances with each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same string gives the same hash in every process.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
}

/// <summary>An object's networked data: values of each type kept by key hash.</summary>
public class ZDO
{
    private readonly int m_prefab;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public ZDO(int prefab)
    {
        m_prefab = prefab;
    }

    /// <summary>The hash of the name of the prefab the object was made from.</summary>
    public int GetPrefab() => m_prefab;

    public void Set(int hash, int value) => m_ints[hash] = value;

    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;

    public void Set(int hash, float value) => m_floats[hash] = value;

    public void Set(int hash, long value) => m_longs[hash] = value;

    public void Set(int hash, string value) => m_strings[hash] = value;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;

    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(Utils.GetPrefabName(gameObject.name).GetStableHashCode());
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    /// <summary>The only peer here owns every object.</summary>
    public bool IsOwner() => m_zdo != null;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    /// <summary>The world's clock in seconds; the host may set it.</summary>
    public double m_netTime;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}
