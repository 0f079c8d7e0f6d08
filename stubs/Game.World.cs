// Stands in for the game: its network objects (ZNet, ZNetScene, ZNetView, ZDO, ZDOMan), world
// generation (WorldGenerator, BiomeSector, Heightmap), zones, terrain operations and environment
// (EnvMan), the play session that spawns the player (Game), plus its small helpers (Utils, DUtils,
// StringExtensionMethods). Global namespace. Not the game: a plain stand-in with the members the
// mod uses and, where a job's result passes through it, the simplest real behaviour. The world is
// flat: Meadows at height 0 within 10000 m of the centre, Ocean beyond, as terrain operations leave
// it; one player owns every object.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// ------------------------------------------------------------------ network objects

/// <summary>The session: server flag, world and network clock (seconds, advanced each frame).</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The loaded world, or null before one is loaded.</summary>
    public static World World { get; set; }

    public bool m_isServer = true;
    public double m_netTime;

    private void Awake() { instance = this; }
    private void Update() { m_netTime += Time.deltaTime; }

    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) { m_netTime = time; }
}

/// <summary>
/// The game's play session: makes the local player from the registered "Player" prefab at the
/// start point, and makes a new one there a few seconds after the local player dies.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    private Vector3 m_spawnPoint;
    private float m_respawnAt = -1f;

    private void Awake() { instance = this; }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        m_spawnPoint = spawnPoint;
        m_respawnAt = -1f;
        Player p = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = p;
        return p;
    }

    public void RequestRespawn(float delay) { m_respawnAt = Time.time + delay; }

    private void Update()
    {
        if (m_respawnAt >= 0f && Time.time >= m_respawnAt) SpawnPlayer(m_spawnPoint);
    }
}

/// <summary>A saved world: its name and seed.</summary>
public class World
{
    public string m_name = "";
    public int m_seed;
}

/// <summary>
/// The scene's network side: the prefabs registered by name (the host fills m_prefabs and
/// m_nonNetViewPrefabs) and the live networked objects, one per ZDO.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }
    private void Update() { RemoveObjects(); }

    public GameObject GetPrefab(string name)
        => m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash)
        => m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    /// <summary>Destroys a networked object together with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
            else zdo.m_valid = false;
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Everything is loaded at once here.</summary>
    public bool IsAreaReady(Vector3 point) => true;

    /// <summary>The sweep: objects whose ZDO was destroyed leave the scene.</summary>
    private void RemoveObjects()
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances.ToList())
        {
            if (kv.Key.IsValid()) continue;
            UnityEngine.Object.Destroy(kv.Value.gameObject);
            m_instances.Remove(kv.Key);
        }
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }

    /// <summary>Removes a world object: through the scene when it is networked, else plainly.</summary>
    internal static void Remove(GameObject go)
    {
        if (instance != null && go.GetComponent<ZNetView>() != null) instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }
}

/// <summary>
/// Joins a GameObject to its ZDO, made in Awake (unless m_forceDisableInit is set, as for copies
/// that must stay off the network). The one player owns everything.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        // A copy carries its original's ZDO reference: it gets its own, or none.
        m_zdo = null;
        if (m_forceDisableInit) return;
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        m_zdo = ZDOMan.instance != null ? ZDOMan.instance.CreateNewZDO(transform.position, prefab) : new ZDO(default, transform.position, prefab);
        m_zdo.m_view = this;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // Nothing is ever unloaded here, so an object that goes takes its ZDO with it.
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        m_zdo.m_position = transform.position;
        m_zdo.m_view = null;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        else m_zdo.m_valid = false;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null;
    public void ClaimOwnership() { }
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; }
}

/// <summary>The id of a ZDO: the creating peer and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;
    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>A networked object's saved data: prefab, position, rotation and keyed values.</summary>
public class ZDO
{
    internal ZDOID m_uid;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;
    internal ZNetView m_view;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;

    /// <summary>The live object's position when it is loaded, else the saved one.</summary>
    public Vector3 GetPosition() => m_view != null ? m_view.transform.position : m_position;
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (m_view != null) m_view.transform.position = pos;
    }
    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
        if (m_view != null) m_view.transform.rotation = rot;
    }

    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public override string ToString() => m_uid.ToString();
}

/// <summary>Holds every ZDO of the world by id. Making one sets instance.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID = 1L;
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Forgets the ZDO; the scene's sweep then removes its object.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

/// <summary>The hashes of the ZDO keys the mod reads and writes.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
}

/// <summary>A packed byte sheet, made from its base64 text and read in order (.NET binary format).</summary>
public class ZPackage
{
    private readonly System.IO.BinaryReader m_reader;

    public ZPackage(string base64) { m_reader = new System.IO.BinaryReader(new System.IO.MemoryStream(Convert.FromBase64String(base64 ?? string.Empty))); }

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
}

// ------------------------------------------------------------------ world generation

/// <summary>
/// The world's shape: a flat disc of Meadows at height 0 within WorldRadius of the centre, and
/// Ocean (height -40) beyond. The host sets instance; the physics ground then follows its heights,
/// as the terrain operations changed them, and carries a Heightmap, as the game's terrain does.
/// </summary>
public class WorldGenerator
{
    public const float WorldRadius = 10000f;
    public const float OceanDepth = -40f;

    public static WorldGenerator instance;

    public WorldGenerator()
    {
        Physics.GroundHeight = (x, z) => GetHeight(x, z) + Heightmap.Offset(x, z);
        Physics.GroundComponent = typeof(Heightmap);
    }

    private readonly Dictionary<Heightmap.Biome, BiomeSector> m_sectors = new Dictionary<Heightmap.Biome, BiomeSector>();

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
        => wx * wx + wy * wy < WorldRadius * WorldRadius ? Heightmap.Biome.Meadows : Heightmap.Biome.Ocean;

    /// <summary>The ground height of a biome at (wx, wy); wy is the world z.</summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false)
    {
        mask = Color.clear;
        return biome == Heightmap.Biome.Ocean ? OceanDepth : 0f;
    }

    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy, 0.02f, false), wx, wy, out _, false);

    /// <summary>The sector a point belongs to: one per biome here.</summary>
    public BiomeSector GetBiomeSector(float wx, float wy, bool preGeneration = false)
    {
        Heightmap.Biome biome = GetBiome(wx, wy, 0.02f, false);
        if (!m_sectors.TryGetValue(biome, out BiomeSector sector))
            m_sectors[biome] = sector = new BiomeSector(null, biome);
        return sector;
    }

    public BiomeSector GetBiomeSector(Vector3 worldPos, bool preGeneration = false) => GetBiomeSector(worldPos.x, worldPos.z, preGeneration);

    /// <summary>This flat world has no Ashlands.</summary>
    public static bool IsAshlands(float x, float y) => false;

    /// <summary>Nor a Deep North.</summary>
    public static bool IsDeepnorth(float x, float y) => false;
}

/// <summary>Extra world data that a sector may carry; none here.</summary>
public class AltBiomeWorldData { }

/// <summary>A named stretch of one biome.</summary>
public class BiomeSector
{
    public Heightmap.Biome m_biome;
    public AltBiomeWorldData m_data;

    public BiomeSector(AltBiomeWorldData data, Heightmap.Biome biome) { m_data = data; m_biome = biome; }

    public string GetName() => m_biome.ToString();
}

/// <summary>
/// The terrain: its colliders mark the ground. What terrain operations changed is kept as height
/// offsets on a 1 m grid, which the ground adds to the world generator's heights.
/// </summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Ocean = 256 }

    private static readonly Dictionary<(int, int), float> s_offsets = new Dictionary<(int, int), float>();

    internal static float Offset(float x, float z)
        => s_offsets.GetValueOrDefault((Mathf.RoundToInt(x), Mathf.RoundToInt(z)));

    /// <summary>Moves the ground at each grid point within r of c by by(x, z), all reckoned first.</summary>
    internal static void Change(Vector3 c, float r, Func<int, int, float> by)
    {
        var moves = new List<((int, int) at, float by)>();
        for (int x = Mathf.CeilToInt(c.x - r); x <= c.x + r; x++)
            for (int z = Mathf.CeilToInt(c.z - r); z <= c.z + r; z++)
                if ((x - c.x) * (x - c.x) + (z - c.z) * (z - c.z) <= r * r) moves.Add(((x, z), by(x, z)));
        foreach (var m in moves) s_offsets[m.at] = s_offsets.GetValueOrDefault(m.at) + m.by;
    }
}

/// <summary>
/// A terrain operation: placed (made active) with its settings, it changes the ground that physics
/// reads and is removed. It levels the ground to its own height within its level radius, raises it
/// by its delta within its raise radius, then smooths it within its smooth radius (each point to the
/// mean of the nine around it). Paint only colours the ground, which nothing here shows.
/// </summary>
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius;
        public float m_raiseDelta;
        public float m_raisePower;
        public bool m_smooth;
        public float m_smoothRadius;
        public float m_smoothPower;
        public bool m_paintCleared;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius;
        public float m_paintStrength;
        public float m_paintExp;
        public AnimationCurve m_paintCurve;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    private void Awake()
    {
        Vector3 at = transform.position;
        Func<float, float, float> ground = Physics.GroundHeight;
        if (m_settings.m_level) Heightmap.Change(at, m_settings.m_levelRadius, (x, z) => at.y - ground(x, z));
        if (m_settings.m_raise) Heightmap.Change(at, m_settings.m_raiseRadius, (x, z) => m_settings.m_raiseDelta);
        if (m_settings.m_smooth)
            Heightmap.Change(at, m_settings.m_smoothRadius,
                (x, z) => Enumerable.Range(0, 9).Average(i => ground(x + i % 3 - 1, z + i / 3 - 1)) - ground(x, z));
        Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Paved }
}

// ------------------------------------------------------------------ zones

/// <summary>
/// The zones: ground height (the ground's, as physics has it), global keys, the world's places
/// and the vegetation list that zones are planted from.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    public enum SpawnMode { Full }

    public class ZoneVegetation
    {
        public string m_name = "";
        public bool m_enable = true;
        public GameObject m_prefab;
        public float m_min;
        public float m_max = 1f;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public AssetRef<GameObject> m_prefab;
        public float m_exteriorRadius = 10f;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    /// <summary>The marker object each placed location leaves in the world (a ZDO holding s_location).</summary>
    public GameObject m_locationProxyPrefab;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }

    public List<LocationInstance> GetLocationList() => m_locationInstances;

    /// <summary>Where the first placed location of that prefab stands.</summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        LocationInstance found = m_locationInstances.FirstOrDefault(l => l.m_location != null && l.m_location.m_prefabName == name);
        pos = found != null ? found.m_position : Vector3.zero;
        return found != null;
    }

    /// <summary>The ground's height, as physics has it.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Physics.GroundHeight(p.x, p.z);
        return true;
    }

    /// <summary>Places a location: its prefab at pos, a proxy ZDO naming it, and a record.</summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
        List<GameObject> spawnedObjects, bool preview)
    {
        GameObject go = location.m_prefab.IsValid ? Instantiate(location.m_prefab.Asset, pos, rot) : null;
        if (go != null) spawnedObjects.Add(go);
        if (m_locationProxyPrefab != null)
        {
            GameObject proxy = Instantiate(m_locationProxyPrefab, pos, rot);
            proxy.name = m_locationProxyPrefab.name;
            ZNetView view = proxy.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_location, location.m_prefabName.GetStableHashCode());
        }
        m_locationInstances.Add(new LocationInstance { m_location = location, m_position = pos });
        return go;
    }

    /// <summary>
    /// Plants one zone: each enabled vegetation entry puts between m_min and m_max of its prefab
    /// at random spots of the zone, on the ground, only within the world's radius from its centre.
    /// </summary>
    public void PlaceVegetation(Vector3 zoneCenterPos, List<GameObject> spawnedObjects)
    {
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (!veg.m_enable || veg.m_prefab == null) continue;
            int count = Mathf.RoundToInt(UnityEngine.Random.Range(veg.m_min, veg.m_max));
            for (int i = 0; i < count; i++)
            {
                Vector3 p = zoneCenterPos + new Vector3(UnityEngine.Random.Range(-ZoneSize / 2f, ZoneSize / 2f), 0f,
                    UnityEngine.Random.Range(-ZoneSize / 2f, ZoneSize / 2f));
                if (Utils.LengthXZ(p) > WorldGenerator.WorldRadius) continue;
                GetGroundHeight(p, out p.y);
                GameObject go = Instantiate(veg.m_prefab, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                go.name = veg.m_prefab.name;
                spawnedObjects.Add(go);
            }
        }
    }
}

/// <summary>A reference to an asset that may or may not be loaded.</summary>
public struct AssetRef<T> where T : UnityEngine.Object
{
    public T Asset;

    public AssetRef(T asset) { Asset = asset; }

    public bool IsValid => Asset != null;
    public string Name => Asset != null ? Asset.name : null;
}

/// <summary>A placed location: no building inside its exterior radius when m_noBuild is set.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() { s_allLocations.Add(this); }
    private void OnDestroy() { s_allLocations.Remove(this); }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location loc in s_allLocations)
            if (loc != null && loc.m_noBuild && Utils.DistanceXZ(loc.transform.position, point) < loc.m_exteriorRadius) return true;
        return false;
    }
}

// ------------------------------------------------------------------ environment

/// <summary>One weather setting and the music that goes with it.</summary>
public class EnvSetup
{
    public string m_name = "";
    public string m_musicMorning;
    public string m_musicEvening;
    public string m_musicDay;
    public string m_musicNight;
}

/// <summary>
/// The sky: the environments by name, a forced one, the time of day (from the network clock)
/// and the wind, which near the world's edge blows back towards the centre.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public const float EdgeWind = 10300f;

    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1200L;
    public string m_forceEnv = "";
    public EnvSetup m_currentEnv;
    public float m_dayFraction;
    /// <summary>The wind that blows away from the edge: direction and strength 0..1.</summary>
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    /// <summary>The wind as it blows now, at the player.</summary>
    public Vector3 m_currentWindDir = Vector3.forward;
    public float m_currentWindIntensity = 0.5f;

    private void Awake() { instance = this; }

    private void Update()
    {
        float before = m_dayFraction;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        m_dayFraction = m_dayLengthSec > 0 ? (float)(now % m_dayLengthSec / m_dayLengthSec) : 0.5f;
        if (before < 0.25f && m_dayFraction >= 0.25f) OnMorning();
        if (before < 0.75f && m_dayFraction >= 0.75f) OnEvening();
        UpdateEnvironment();
        UpdateWind(Time.deltaTime);
        UpdateAmbientMusic();
    }

    public void SetForceEnvironment(string env) { m_forceEnv = env ?? string.Empty; }
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    private EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e != null && e.m_name == name);
    private bool IsNight() => m_dayFraction < 0.25f || m_dayFraction > 0.75f;

    /// <summary>The environment that overrides the natural one, or empty: the forced one.</summary>
    private string GetEnvironmentOverride() => m_forceEnv;

    private void UpdateEnvironment()
    {
        string name = GetEnvironmentOverride();
        EnvSetup env = string.IsNullOrEmpty(name) ? null : GetEnv(name);
        m_currentEnv = env ?? m_environments.FirstOrDefault();
    }

    private void UpdateWind(float dt)
    {
        m_currentWindDir = m_windDir;
        m_currentWindIntensity = m_windIntensity;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 at = p.transform.position;
        float edge = Mathf.Clamp01((Utils.LengthXZ(at) - EdgeWind) / 200f);
        if (edge <= 0f) return;
        Vector3 home = new Vector3(-at.x, 0f, -at.z).normalized;
        m_currentWindDir = Vector3.Lerp(m_windDir, home, edge).normalized;
        m_currentWindIntensity = Mathf.Lerp(m_windIntensity, 1f, edge);
    }

    /// <summary>The current environment's music for the time of day.</summary>
    private void UpdateAmbientMusic()
    {
        if (MusicMan.instance == null || m_currentEnv == null) return;
        string want = IsNight() ? m_currentEnv.m_musicNight : m_currentEnv.m_musicDay;
        if (!string.IsNullOrEmpty(want) && MusicMan.instance.m_triggeredMusic != want) MusicMan.instance.TriggerMusic(want);
    }

    private void OnMorning()
    {
        if (MusicMan.instance != null && m_currentEnv != null && !string.IsNullOrEmpty(m_currentEnv.m_musicMorning))
            MusicMan.instance.TriggerMusic(m_currentEnv.m_musicMorning);
    }

    private void OnEvening()
    {
        if (MusicMan.instance != null && m_currentEnv != null && !string.IsNullOrEmpty(m_currentEnv.m_musicEvening))
            MusicMan.instance.TriggerMusic(m_currentEnv.m_musicEvening);
    }
}

// ------------------------------------------------------------------ helpers

public static class Utils
{
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => LengthXZ(v1 - v0);

    /// <summary>The object's name without the "(Clone)" that a copy gets.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).TrimEnd();
    }
}

public static class DUtils
{
    public static float PerlinNoise(float x, float y) => Mathf.PerlinNoise(x, y);
}

public static class StringExtensionMethods
{
    /// <summary>A deterministic hash of the text (32-bit FNV-1a over its UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xFF)) * 16777619;
                hash = (hash ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}
