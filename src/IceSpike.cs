using UnityEngine;

namespace Allfather;

/// <summary>
/// A shard of ice: a stretched, tilted cube that shoots up out of the ground and shrinks
/// away once its life is over.
/// </summary>
public class IceSpike : MonoBehaviour
{
    static Mesh _mesh;
    float _t;
    Vector3 _full;
    /// <summary>
    /// A negative value means the lifetime follows the frost freeze time.
    /// </summary>
    float _life = -1f;

    public static void Make(Vector3 pos, Vector3 outward, float size)
    {
        Make(pos, outward, size, new Color(0.45f, 0.75f, 1f, 1f), -1f);
    }

    /// <summary>
    /// A shard in any color and with its own lifetime; a lifetime of zero or less lasts
    /// as long as the frost freeze.
    /// </summary>
    public static void Make(Vector3 pos, Vector3 outward, float size, Color color, float life)
    {
        // One cube mesh is taken from a temporary primitive and shared by every spike.
        if (_mesh == null)
        {
            GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _mesh = p.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(p);
        }
        GameObject go = new GameObject("Allfather_icespike");
        go.transform.position = pos;
        // standing up, leaning outward, each with its own turn and tilt
        outward.y = 0f;
        // A spike right at the center has no horizontal direction and so leans forward.
        if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
        // Up is weighted twice as much as outward, so spikes stand mostly upright.
        Vector3 lean = (Vector3.up * 2f + outward.normalized + Random.insideUnitSphere * 0.4f).normalized;
        go.transform.rotation = Quaternion.LookRotation(lean)
            * Quaternion.Euler(90f, Random.Range(0f, 90f), 45f);
        go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Fx.Mat(color);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        IceSpike s = go.AddComponent<IceSpike>();
        s._life = life;
        // tall thin needles
        s._full = new Vector3(0.35f * size, 2.6f * size, 0.35f * size);
        // Starts almost flat so that Update can grow it up out of the ground.
        go.transform.localScale = new Vector3(s._full.x, 0.01f, s._full.z);
    }

    void Update()
    {
        _t += Time.deltaTime;
        float rise = Mathf.Clamp01(_t / 0.12f); // near-instant, like breaking through
        // The freeze time is read every frame, so a config change affects spikes already standing.
        float life = _life > 0 ? _life : Plugin.FrostFreezeTime.Value;
        // Shrinking lasts 0.4 s after the lifetime ends, and the width only halves while the
        // height drops to zero.
        float shrink = Mathf.Clamp01((_t - life) / 0.4f);
        if (shrink >= 1f) { Destroy(gameObject); return; }
        float s = rise * (1f - shrink);
        transform.localScale = new Vector3(_full.x * (1f - shrink * 0.5f), _full.y * s,
            _full.z * (1f - shrink * 0.5f));
    }
}
