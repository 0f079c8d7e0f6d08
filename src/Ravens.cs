using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

/// <summary>Prefabs, the clone template, and the crow noises, done once.</summary>
public static class RavenKit
{
    static GameObject _template;
    static bool _looked;
    static UnityEngine.Audio.AudioMixerGroup _mixer;

    static void Look()
    {
        if (_looked || ZNetScene.instance == null) return;
        // This is set before anything is looked up, so the search runs only once even if it finds
        // no bird and no clips. It waits only while ZNetScene is not there yet.
        _looked = true;

        // The bird: the game's crow, or the ash crow if there is no crow.
        GameObject bird = ZNetScene.instance.GetPrefab("Crow") ?? ZNetScene.instance.GetPrefab("AshCrow");
        // The caws: every clip on these prefabs' sound effects and audio sources, and the mixer
        // the first of those sources plays on.
        foreach (string n in new[] { "Crow", "AshCrow", "sfx_crow_death", "Seagal" })
        {
            GameObject p = ZNetScene.instance.GetPrefab(n);
            if (p == null) continue;
            foreach (ZSFX z in p.GetComponentsInChildren<ZSFX>(true))
                if (z.m_audioClips != null) _caws.AddRange(z.m_audioClips.Where(c => c != null));
            foreach (AudioSource au in p.GetComponentsInChildren<AudioSource>(true))
            {
                if (au.clip != null) _caws.Add(au.clip);
                if (_mixer == null) _mixer = au.outputAudioMixerGroup;
            }
            // And whatever sounds the prefab's own effect lists play. Those effects come with
            // their own audio, so nothing has to be found by hand.
            foreach (MonoBehaviour b in p.GetComponentsInChildren<MonoBehaviour>(true))
                foreach (System.Reflection.FieldInfo f in b.GetType().GetFields())
                    if (f.FieldType == typeof(EffectList))
                    {
                        EffectList l = f.GetValue(b) as EffectList;
                        if (l == null || l.m_effectPrefabs == null) continue;
                        foreach (EffectList.EffectData e in l.m_effectPrefabs)
                            if (e != null && e.m_prefab != null)
                                foreach (ZSFX z in e.m_prefab.GetComponentsInChildren<ZSFX>(true))
                                    if (z.m_audioClips != null) _caws.AddRange(z.m_audioClips.Where(c => c != null));
                    }
        }
        if (_mixer == null)
        {
            GameObject caw = ZNetScene.instance.GetPrefab("sfx_crow_death");
            AudioSource au = caw != null ? caw.GetComponentInChildren<AudioSource>(true) : null;
            if (au != null) _mixer = au.outputAudioMixerGroup;
        }
        // A long way around to the same list, because the clips come off components and off
        // sound effects both and one of them may carry the same clip twice over.
        List<AudioClip> cs = _caws.Distinct().ToList();
        _caws.Clear();
        _caws.AddRange(cs);
        Plugin.Log.LogInfo("Ravens: model=" + (bird != null ? bird.name : "none") + " caws=" + _caws.Count);

        if (bird != null)
        {
            // The clone is made from an inactive bird, so none of its scripts wake before they are
            // stripped. The prefab itself is put back as it was.
            bool was = bird.activeSelf;
            bird.SetActive(false);
            _template = Object.Instantiate(bird);
            bird.SetActive(was);
            // Leaving the bird's own scripts on would have it flying about on its own, leaving the
            // rigidbodies and colliders on would have it falling, and its own sources and particle
            // effects would fight ours.
            foreach (MonoBehaviour b in _template.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                try { Object.DestroyImmediate(b); } catch { }
            foreach (Rigidbody r in _template.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);
            foreach (Collider c in _template.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (AudioSource a in _template.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
            foreach (ParticleSystem p in _template.GetComponentsInChildren<ParticleSystem>(true))
                if (p != null) Object.DestroyImmediate(p);
            Object.DontDestroyOnLoad(_template);
            _template.name = "Allfather_raven_template";
        }
    }

    public static GameObject MakeBird(Vector3 pos, float scale)
    {
        Look();
        GameObject g;
        if (_template != null)
        {
            // The template is inactive, so every copy has to be switched on.
            g = Object.Instantiate(_template, pos, Quaternion.identity);
            g.transform.localScale = Vector3.one * scale;
            g.SetActive(true);
        }
        else
        {
            g = new GameObject("raven");
        }
        g.transform.position = pos;
        // A short trail behind it.
        TrailRenderer tr = g.AddComponent<TrailRenderer>();
        tr.material = Fx.Mat(Color.white);
        tr.time = 0.3f; tr.startWidth = 0.2f * scale; tr.endWidth = 0f;
        tr.startColor = new Color(0.35f, 0.25f, 0.6f, 0.7f); tr.endColor = new Color(0, 0, 0.1f, 0);
        return g;
    }

    /// <summary>A caw from where it is, with a little pitch on it each time and the mixer the
    /// game's own birds come in on.</summary>
    public static void Caw(Vector3 pos, float volume = 0.9f)
    {
        Look();
        // If no clips were found, the game's own crow death sound plays instead.
        if (_caws.Count == 0)
        {
            Fx.SpawnNamed(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_crow_death") : null, pos);
            return;
        }
        GameObject ao = new GameObject("Allfather_caw");
        ao.transform.position = pos;
        AudioSource a = ao.AddComponent<AudioSource>();
        a.clip = _caws[Random.Range(0, _caws.Count)];
        a.outputAudioMixerGroup = _mixer;
        a.spatialBlend = 1f; a.minDistance = 4f; a.maxDistance = 60f;
        a.volume = volume; a.pitch = Random.Range(0.8f, 1.15f);
        a.Play();
        // The object outlives the clip by 0.2 seconds, and a lower pitch plays slower. A 2 second
        // clip at pitch 0.8 lasts 2.5 seconds, so the object goes after 2.7.
        Object.Destroy(ao, a.clip.length / Mathf.Max(0.5f, a.pitch) + 0.2f);
    }

    static readonly List<AudioClip> _caws = new List<AudioClip>();
}

/// <summary>
/// One raven: it circles its target and pecks at it, takes the nearest foe when the target is
/// gone, and flies up and away when its time is over.
/// </summary>
public class RavenSwarm : MonoBehaviour
{
    Player _owner;
    Character _target;
    Vector3 _idle, _vel;
    float _t, _seed, _nextPeck, _nextCaw;

    public static void Cast(Player p)
    {
        // The birds go where the caster is aiming.
        Combat.Aim(p, 80f, out Vector3 point, out _);
        // The aim reaches up to 80, and only foes within 25 of the aim point count, nearest first.
        List<Character> targets = Character.GetAllCharacters()
            .Where(c => Combat.IsFoe(c, p) && Vector3.Distance(c.transform.position, point) < 25f)
            .OrderBy(c => Vector3.Distance(c.transform.position, point)).ToList();
        if (targets.Count == 0)
            // There being nothing the cast was aimed at, the birds go for foes near the caster
            // instead; if there is nothing there either they still fly and circle the aim point.
            targets = Character.GetAllCharacters().Where(c => Combat.IsFoe(c, p) && Vector3.Distance(c.transform.position, p.transform.position) < 50f)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).ToList();
        int n = Plugin.RavenSwarmCount.Value;
        for (int i = 0; i < n; i++)
        {
            Vector3 from = p.GetCenterPoint() + Random.insideUnitSphere * 2f + Vector3.up * 1.5f;
            GameObject g = RavenKit.MakeBird(from, Random.Range(0.7f, 0.95f));
            RavenSwarm r = g.AddComponent<RavenSwarm>();
            r._owner = p;
            // Targets are shared round-robin, so 5 birds on 2 foes go 0, 1, 0, 1, 0.
            r._target = targets.Count > 0 ? targets[i % targets.Count] : null;
            // The idle circle is always the aim point, even when the targets were found near the
            // caster.
            r._idle = point;
            r._seed = Random.value * 10f;
        }
        RavenKit.Caw(p.GetCenterPoint(), 1f);
        p.Message(MessageHud.MessageType.Center, targets.Count > 0 ? "The ravens descend" : "The ravens circle, hungry");
    }

    void Update()
    {
        float dt = Time.deltaTime;
        _t += dt;
        float stay = Plugin.RavenSwarmDuration.Value;
        if (_owner == null) { Object.Destroy(gameObject); return; }   // the caster is gone, the flock goes with them
        // When the target is dead or gone, the nearest foe within reach is taken instead.
        if (_target == null || _target.IsDead())
            _target = Character.GetAllCharacters()
                .Where(c => Combat.IsFoe(c, _owner) && Vector3.Distance(c.transform.position, transform.position) < 30f)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        Vector3 want;
        if (_t > stay)
            want = transform.position + Vector3.up * 40f + _vel.normalized * 20f;
        else if (_target != null)
        {
            Vector3 c = _target.GetCenterPoint();
            // Peck passes, and in between of them a circle around the target.
            float a = _t * 3f + _seed;
            // The sine is above 0.2 for about 44% of each 2.5 second cycle, so a raven pecks for
            // roughly 1.1 seconds, then circles. The seed keeps the birds out of step.
            bool pecking = Mathf.Sin(_t * 2.5f + _seed) > 0.2f;
            want = pecking ? c : c + new Vector3(Mathf.Cos(a) * 3f, 2.5f + Mathf.Sin(a * 1.3f), Mathf.Sin(a) * 3f);
        }
        else
            want = _idle + new Vector3(Mathf.Cos(_t * 2f + _seed) * 6f, 6f, Mathf.Sin(_t * 2f + _seed) * 6f);
        Vector3 to = want - transform.position;
        float speed = 18f;
        // The speed is capped at 18 and slows once the bird is within 4.5 of its goal, since four
        // times the distance is then under 18. Blending at dt*5 smooths the turns.
        _vel = Vector3.Lerp(_vel, to.normalized * Mathf.Min(speed, to.magnitude * 4f), Mathf.Clamp01(dt * 5f));
        transform.position += _vel * dt;
        // This skips LookRotation on a near-zero velocity.
        if (_vel.sqrMagnitude > 0.1f) transform.rotation = Quaternion.LookRotation(_vel);
        // The bird has 3 seconds to fly off before it is removed.
        if (_t > stay + 3f) { Object.Destroy(gameObject); return; }
        // Striking: while its time lasts, a raven close to its target hits it at most every
        // 0.35 seconds.
        if (_t <= stay && _target != null && Time.time > _nextPeck && Vector3.Distance(transform.position, _target.GetCenterPoint()) < 1.8f)
        {
            _nextPeck = Time.time + 0.35f;
            HitData h = Combat.Hit(_owner, _target.GetCenterPoint(), _vel);
            h.m_damage.m_pierce = Plugin.RavenSwarmDamage.Value;
            h.m_damage.m_spirit = Plugin.RavenSwarmDamage.Value * 0.5f;
            h.m_pushForce = 2f; h.m_staggerMultiplier = 0.4f;
            Combat.Damage(_target, h);
        }
        // A caw is considered every 6 to 14 seconds, and only 1 in 4 of those chances actually
        // caws.
        if (Time.time > _nextCaw) { _nextCaw = Time.time + Random.Range(6f, 14f); if (Random.value < 0.25f) RavenKit.Caw(transform.position, 0.5f); }
    }
}

/// <summary>
/// The sky realm of Valhalla: a box around its anchor high above the world.
/// </summary>
public static class Realm
{
    public static readonly Vector3 Anchor = new Vector3(0, 4200f, -10050f);
    const float Half = 340f;
    /// <summary>
    /// The box runs 120 below the anchor to 400 above, 340 either way in x, and in z it is centred
    /// 5 past the anchor.
    /// </summary>
    public static bool Contains(Vector3 p) =>
        p.y > Anchor.y - 120f && p.y < Anchor.y + 400f && Mathf.Abs(p.x - Anchor.x) < Half && Mathf.Abs(p.z - Anchor.z - 5f) < Half;

}

/// <summary>
/// The old hall in the sky: a small box around it.
/// </summary>
public static class OldHall
{
    // Anchored on the old hall itself, and only for a little round it.
    static readonly Vector3 O = new Vector3(-12000, 5500, 0);
    public static bool Contains(Vector3 p) =>
        Mathf.Abs(p.x - O.x) < 52 && Mathf.Abs(p.z - O.z) < 84 && p.y > O.y - 40f && p.y < O.y + 64f;
}

/// <summary>
/// Cleans up what was built in the old sky places: chests with anything in them are moved to a
/// row on the island's shore, and the other marked pieces of the realm are removed.
/// </summary>
public static class OldSky
{
    /// <summary>Whether a chest or a furnace has anything in it, read from its own saved sheet.</summary>
    static bool HasItems(ZDO z, GameObject pf)
    {
        if (pf == null || pf.GetComponentInChildren<Container>(true) == null) return false;
        string items = z.GetString(ZDOVars.s_items, string.Empty);
        if (string.IsNullOrEmpty(items)) return false;
        try
        {
            // The 8 by 8 inventory only serves to read the saved sheet.
            Inventory inv = new Inventory(string.Empty, null, 8, 8);
            inv.Load(new ZPackage(items));
            return inv.NrOfItems() > 0;
        }
        catch { return true; } // couldn't read it, so don't throw it away
    }
    public static void Clean()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        // The table of all objects is private to ZDOMan, so it is read by reflection.
        Dictionary<ZDOID, ZDO> all = null;
        // If the field cannot be read, the clean-up does nothing.
        try { all = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>(); } catch { }
        if (all == null) return;
        int gone = 0, brought = 0;
        // The values are copied first because destroying a ZDO changes the table while it is being
        // walked.
        foreach (ZDO z in all.Values.ToList())
        {
            if (z == null) continue;
            Vector3 p = z.GetPosition();
            // Only realm pieces carrying a non-empty "afvh" string are touched.
            bool inRealm = Realm.Contains(p) && z.GetString("afvh", string.Empty) != string.Empty;
            // The last test is a circle of radius 1000 around (8600, 0) below a height of 1000,
            // and 1000000 is 1000 squared. Only pieces with a creator count. Empty pieces here are
            // left where they are, because only realm pieces are destroyed.
            bool inOld = !inRealm && (OldHall.Contains(p) || Island.OnOldPlace(p) || (p.y < 1000f && (p.x - 8600f) * (p.x - 8600f) + p.z * p.z < 1000000f))
                && z.GetLong(ZDOVars.s_creator, 0L) != 0L; // anything built by someone in the sky or east of the old camp
            if (!inRealm && !inOld) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            if (HasItems(z, prefab))
            {
                // Into a tidy row on the shore near the camp, with everything that was in it
                float rx = -10869f + (brought % 12) * 1.6f, rz = -100f - (brought / 12) * 2f;
                // It is set 0.05 above the ground.
                z.SetPosition(new Vector3(rx, Island.Height(rx, rz) + 0.05f, rz));
                z.SetRotation(Quaternion.Euler(0, 180f, 0));
                brought++;
            }
            else if (inRealm)
            {
                try { ZDOMan.instance.DestroyZDO(z); gone++; } catch { }
            }
        }
        // Nothing is logged or shown when nothing was found.
        if (gone == 0 && brought == 0) return;
        Plugin.Log.LogInfo("Valhalla: cleared the old castle in the sky (" + gone + " pieces) and brought " + brought + " chests with things in them to the island");
        Player me = Player.m_localPlayer;
        if (me != null && brought > 0)
            me.Message(MessageHud.MessageType.TopLeft, brought + " chests from where Valhalla used to be were brought here, beside where you arrived");
    }
}

/// <summary>Nothing in the old sky decays.</summary>
[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
static class Patch_OldSkyNoWear
{
    /// <summary>
    /// Returning false skips the game's wear update. A null instance goes through to the original.
    /// </summary>
    static bool Prefix(WearNTear __instance) => __instance == null || (!Realm.Contains(__instance.transform.position) && !OldHall.Contains(__instance.transform.position));
}

/// <summary>Nor do the castle walls ever react to being hit.</summary>
[HarmonyPatch(typeof(WearNTear), "Damage")]
static class Patch_OldSkyNoHarm
{
    /// <summary>
    /// This covers only the realm box, so pieces in the old hall can still take damage.
    /// </summary>
    static bool Prefix(WearNTear __instance) => __instance == null || !Realm.Contains(__instance.transform.position);
}

/// <summary>Nothing spawns in Valhalla: no enemies, no raids, whichever realm or island you're standing on.</summary>
[HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
static class Patch_ValhallaNoSpawns
{
    /// <summary>
    /// This goes by the local player's position. With no local player, spawning runs as usual.
    /// </summary>
    static bool Prefix()
    { Player p = Player.m_localPlayer; return p == null || (!Island.InRealm(p.transform.position) && !Realm.Contains(p.transform.position)); }
}
[HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
static class Patch_ValhallaNoRaids
{
    static bool Prefix()
    { Player p = Player.m_localPlayer; return p == null || (!Island.InRealm(p.transform.position) && !Realm.Contains(p.transform.position)); }
}
