/*
 * Casts a nature spell on the aimed ground: Cast creates an object with a VineGrove component
 * owned by the caster, with radius 9 and life 7, plays several effects, and has SummonRoots place
 * three tamed level-3 root creatures around the point, each tagged with an expiry time. Mat builds
 * one material on first use and shares it with every caller.
 */
namespace Allfather;

public static class Vines
{
    public static readonly UnityEngine.Color Dark = new UnityEngine.Color(0.16f, 0.32f, 0.07f, 1f);
    public static readonly UnityEngine.Color Light = new UnityEngine.Color(0.42f, 0.75f, 0.18f, 1f);
    public static readonly UnityEngine.Color Bark = new UnityEngine.Color(0.30f, 0.22f, 0.12f, 1f);

    private static readonly string[] RootPrefabs = { "TentaRoot", "staff_greenroots_tentaroot" };
    private static UnityEngine.Material _mat;

    public static UnityEngine.Material Mat()
    {
        if (_mat != null)
        {
            return _mat;
        }
        // Falls back to Fx.AddShader when the Sprites/Default shader is not found.
        UnityEngine.Shader shader = UnityEngine.Shader.Find("Sprites/Default") ?? Fx.AddShader;
        _mat = new UnityEngine.Material(shader);
        return _mat;
    }

    public static void Cast(Player p)
    {
        // Aim reaches at most 60 units; a point closer than 5 units is replaced by one 7 units
        // ahead, so the grove does not form at the caster's feet.
        Combat.Aim(p, 60f, out UnityEngine.Vector3 point, out _);
        if (UnityEngine.Vector3.Distance(point, p.transform.position) < 5f)
        {
            point = p.transform.position + p.transform.forward * 7f;
        }
        point = Combat.Ground(point);

        var go = new UnityEngine.GameObject("Allfather_vines");
        go.transform.position = point;
        VineGrove grove = go.AddComponent<VineGrove>();
        grove.Owner = p;
        grove.Radius = 9f;
        grove.Life = 7f;

        Fx.SpawnNamed(Fx.DustFx, point);
        Fx.Flash(point + UnityEngine.Vector3.up, Light, 5f, 18f, 0.8f);
        Fx.Ring(point, 9f, Light, 0.7f, 0.5f);
        Fx.Shake(point, 1.5f);
        // With no scene, the sounds are passed as null; the cultivator sound falls back to the mud
        // hit.
        Fx.SpawnNamed(ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("sfx_build_cultivator") ?? ZNetScene.instance.GetPrefab("sfx_MudHit")) : null, point);
        Fx.SpawnNamed(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_tree_fall") : null, point);

        SummonRoots(p, point, 3);
        p.Message(MessageHud.MessageType.Center, "Yggdrasil answers");
    }

    private static void SummonRoots(Player p, UnityEngine.Vector3 at, int count)
    {
        if (ZNetScene.instance == null || ZNet.instance == null)
        {
            return;
        }
        UnityEngine.GameObject prefab = null;
        // Uses the first root prefab the scene knows; with none, nothing is summoned.
        foreach (string name in RootPrefabs)
        {
            prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab != null)
            {
                break;
            }
        }
        if (prefab == null)
        {
            return;
        }
        // Expiry is network time plus 20 seconds, stored as a float in each root's ZDO under
        // "allfather_until".
        double until = ZNet.instance.GetTimeSeconds() + 20d;
        for (int i = 0; i < count; i++)
        {
            // Roots are spaced evenly around the point with up to 1 radian of jitter: for 3 roots
            // the base angles are 0, 2.09 and 4.19 radians, each 2 to 5 units out.
            float angle = (float)i / count * UnityEngine.Mathf.PI * 2f + UnityEngine.Random.Range(0f, 1f);
            var pos = Combat.Ground(at + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle)) * UnityEngine.Random.Range(2f, 5f));
            UnityEngine.GameObject clone = UnityEngine.Object.Instantiate(prefab, pos, UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (clone.GetComponent<Character>() is Character c)
            {
                c.SetLevel(3);
                c.SetTamed(true);
            }
            if (clone.GetComponent<ZNetView>() is ZNetView view && view.IsValid())
            {
                view.GetZDO().Set("allfather_until", (float)until);
            }
        }
    }
}
