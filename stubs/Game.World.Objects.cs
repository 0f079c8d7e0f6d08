// Stands in for the game: its building pieces and world objects (WearNTear, trees, logs, rocks,
// Destructible, Door, OfferingBowl, Fireplace, Ship, WaterVolume, spawners, mist). Global
// namespace. Not the game: each keeps its health and loses it to hits (a tree to chop damage, a
// rock to pickaxe damage, the rest to all damage) and is removed when it runs out; the others
// hold plain state and do the simplest real thing in their per-frame update.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// ------------------------------------------------------------------ things that break

/// <summary>A building piece: health that hits and wear lower, removed at 0, restored by Repair.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    /// <summary>Health lost per second to the weather.</summary>
    public float m_wear;
    public float m_currentHealth;

    private void Awake() { m_currentHealth = m_health; }
    private void Update() { UpdateWear(); }

    private void UpdateWear()
    {
        if (m_wear > 0f) ApplyDamage(m_wear * Time.deltaTime);
    }

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    /// <summary>The hit as the owner receives it.</summary>
    public void RPC_Damage(long sender, HitData hit) { ApplyDamage(hit.GetTotalDamage()); }

    public bool ApplyDamage(float damage)
    {
        if (m_currentHealth <= 0f || damage <= 0f) return false;
        m_currentHealth -= damage;
        if (m_currentHealth <= 0f) ZNetScene.Remove(gameObject);
        return true;
    }

    /// <summary>Back to full health; false when it had none missing.</summary>
    public bool Repair()
    {
        if (m_currentHealth >= m_health) return false;
        m_currentHealth = m_health;
        return true;
    }
}

/// <summary>Something that breaks in one piece: health, and an effect for when it goes.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public EffectList m_destroyedEffect = new EffectList();

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) ZNetScene.Remove(gameObject);
    }
}

/// <summary>A standing tree: chop damage fells it.</summary>
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f) ZNetScene.Remove(gameObject);
    }
}

/// <summary>A felled log: chop damage splits it.</summary>
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f) ZNetScene.Remove(gameObject);
    }
}

/// <summary>A rock: pickaxe damage breaks it.</summary>
public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health <= 0f) ZNetScene.Remove(gameObject);
    }
}

/// <summary>A large rock made of many colliders: pickaxe damage breaks it, here as a whole.</summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 500f;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health <= 0f) ZNetScene.Remove(gameObject);
    }
}

// ------------------------------------------------------------------ things to use

/// <summary>A door: open (1) or shut (0) in its ZDO's s_state; a door with m_keyItem needs that key.</summary>
public class Door : MonoBehaviour, Interactable, Hoverable
{
    public ItemDrop m_keyItem;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (!HaveKey(character)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state, 0) == 0 ? 1 : 0);
        return true;
    }

    public bool HaveKey(Humanoid player)
    {
        if (m_keyItem == null) return true;
        string key = m_keyItem.m_itemData.m_shared.m_name;
        return player.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == key);
    }
}

/// <summary>An altar: offering m_bossItem calls up m_bossPrefab after m_spawnBossDelay seconds.</summary>
public class OfferingBowl : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public float m_spawnBossDelay = 5f;
    public float m_spawnOffset = 5f;

    private bool m_queued;
    private float m_spawnAt;
    private Vector3 m_spawnPoint;

    private void Update()
    {
        if (m_queued && Time.time >= m_spawnAt) { m_queued = false; SpawnBoss(m_spawnPoint); }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || IsBossSpawnQueued()) return false;
        if (m_bossItem != null)
        {
            string name = m_bossItem.m_itemData.m_shared.m_name;
            ItemDrop.ItemData offering = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);
            if (offering == null) return false;
            user.GetInventory().RemoveItem(offering);
        }
        InitiateSpawnBoss(GetSpawnPosition(), true);
        return true;
    }

    private bool IsBossSpawnQueued() => m_queued;

    private Vector3 GetSpawnPosition() => transform.position + transform.forward * m_spawnOffset;

    /// <summary>Calls up the boss at point: after the delay, or at once.</summary>
    private void InitiateSpawnBoss(Vector3 point, bool delayed)
    {
        if (!delayed) { SpawnBoss(point); return; }
        m_queued = true;
        m_spawnAt = Time.time + m_spawnBossDelay;
        m_spawnPoint = point;
    }

    private void SpawnBoss(Vector3 point)
    {
        if (m_bossPrefab != null) Instantiate(m_bossPrefab, point, Quaternion.identity);
    }
}

/// <summary>A fire: its fuel, kept in its ZDO's s_fuel, burns down one unit every m_secPerFuel seconds.</summary>
public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update() { UpdateFireplace(); }

    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }
}

/// <summary>A ship: past the world's edge it is pushed back towards the centre.</summary>
public class Ship : MonoBehaviour
{
    public const float EdgeStart = 10420f;
    public float m_edgeForce = 10f;

    private void Update() { ApplyEdgeForce(Time.deltaTime); }

    private void ApplyEdgeForce(float dt)
    {
        Vector3 at = transform.position;
        float over = Utils.LengthXZ(at) - EdgeStart;
        if (over <= 0f) return;
        Vector3 home = new Vector3(-at.x, 0f, -at.z).normalized;
        transform.position = at + home * Mathf.Min(over, m_edgeForce * dt);
    }
}

/// <summary>
/// A stretch of sea: its surface lies at the volume's height plus waves, which fade out past the
/// world's edge (the farther from the world's centre, the calmer, flat from EdgeCalm on).
/// </summary>
public class WaterVolume : MonoBehaviour
{
    public const float EdgeStart = 10400f, EdgeCalm = 10500f;

    private static float s_waterTime;

    public MeshRenderer m_waterSurface;
    public float m_waveHeight = 1f;

    private void Awake() { SetupMaterial(); }
    private void Update() { s_waterTime = Time.time; }

    private void SetupMaterial()
    {
        if (m_waterSurface != null && m_waterSurface.sharedMaterial != null)
            m_waterSurface.sharedMaterial.SetFloat("_WaterTime", s_waterTime);
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float calm = Mathf.InverseLerp(EdgeStart, EdgeCalm, Utils.LengthXZ(point));
        float wave = Mathf.Sin(point.x * 0.1f + s_waterTime) * Mathf.Cos(point.z * 0.1f + s_waterTime * 0.7f) * m_waveHeight;
        return transform.position.y + wave * waveFactor * (1f - calm);
    }
}

/// <summary>A seat: where the sitter is put, and how they sit.</summary>
public class Chair : MonoBehaviour
{
    public bool m_inShip;
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
}

/// <summary>Something growing that is picked (berries, mushrooms).</summary>
public class Pickable : MonoBehaviour { }

/// <summary>A cart.</summary>
public class Vagon : MonoBehaviour { }

// ------------------------------------------------------------------ things that spawn

/// <summary>The world's own spawning near the player: one m_creature every m_interval seconds.</summary>
public class SpawnSystem : MonoBehaviour
{
    public GameObject m_creature;
    public float m_interval = 30f;
    public float m_distance = 40f;

    private float m_next;

    private void Update() { UpdateSpawning(); }

    private void UpdateSpawning()
    {
        Player p = Player.m_localPlayer;
        if (m_creature == null || p == null || Time.time < m_next) return;
        m_next = Time.time + m_interval;
        Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * m_distance;
        Vector3 at = p.transform.position + new Vector3(off.x, 0f, off.y);
        if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(at, out at.y);
        Instantiate(m_creature, at, Quaternion.identity);
    }
}

/// <summary>Raids: every m_eventInterval seconds one of m_events (by name) becomes the active one.</summary>
public class RandEventSystem : MonoBehaviour
{
    public List<string> m_events = new List<string>();
    public float m_eventInterval = 60f;
    public string m_activeEvent;

    private float m_timer;

    private void Update() { UpdateRandomEvent(Time.deltaTime); }

    private void UpdateRandomEvent(float dt)
    {
        m_timer += dt;
        if (m_timer < m_eventInterval || m_events.Count == 0) return;
        m_timer = 0f;
        m_activeEvent = m_events[UnityEngine.Random.Range(0, m_events.Count)];
    }
}

/// <summary>Keeps one m_creaturePrefab alive at its spot.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    private GameObject m_spawned;

    private void Update() { UpdateSpawner(); }

    private void UpdateSpawner()
    {
        if (m_creaturePrefab == null || m_spawned != null) return;
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
    }
}

/// <summary>A spawning place: keeps up to m_maxNear of m_prefab alive within m_spawnRadius.</summary>
public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    public int m_maxNear = 3;
    public float m_spawnRadius = 5f;

    private readonly List<GameObject> m_spawned = new List<GameObject>();

    private void Update() { UpdateSpawn(); }

    private void UpdateSpawn()
    {
        m_spawned.RemoveAll(g => g == null);
        if (m_prefab == null || m_spawned.Count >= m_maxNear) return;
        Vector2 off = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        m_spawned.Add(Instantiate(m_prefab, transform.position + new Vector3(off.x, 0f, off.y), Quaternion.identity));
    }
}

// ------------------------------------------------------------------ mist

/// <summary>Clears the mist around it with its force field.</summary>
public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
    public float m_disableForcefieldDelay;
}

/// <summary>A place that puts up mist.</summary>
public class Mister : MonoBehaviour
{
    internal static readonly List<Mister> s_misters = new List<Mister>();

    private void Awake() { s_misters.Add(this); }
    private void OnDestroy() { s_misters.Remove(this); }
}

/// <summary>The mist: m_ps emits a puff at each Mister every frame.</summary>
public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;

    private ParticleSystem m_ps;

    private void Awake()
    {
        instance = this;
        m_ps = GetComponent<ParticleSystem>();
    }

    private void Update()
    {
        foreach (Mister mister in Mister.s_misters.ToList()) MisterEmit(mister, Time.deltaTime);
    }

    private void MisterEmit(Mister mister, float dt)
    {
        if (m_ps == null || mister == null) return;
        m_ps.Emit(new ParticleSystem.EmitParams { position = mister.transform.position }, 1);
    }
}
