using UnityEngine;

namespace Allfather;

/// <summary>What the flight spells look like. Five elements: the lightning original, plus fire, frost, nature and shadow, which borrow an explosion or a tree's death from the game so they read at a glance.
/// Only the look changes - the strike, the force, the wounds, the ice spikes and the vines that lash around where you land all belong to the element and carry on.</summary>
public static class FlightLook
{
  /// <summary>The chosen element, read fresh each time because it can change while you play.</summary>
  private static FlightElement E => Plugin.FlightFx != null ? Plugin.FlightFx.Value : FlightElement.Lightning;

  /// <summary>The strike's main colour.</summary>
  public static Color Main
  {
    get
    {
      switch (E)
      {
        // Each colour is full alpha. Fading comes from Soft and the particle gradients, not from
        // the main colour.
        case FlightElement.Fire: return new Color(1f, 0.5f, 0.15f, 1f);
        case FlightElement.Frost: return new Color(0.7f, 0.95f, 1f, 1f);
        case FlightElement.Nature: return new Color(0.45f, 1f, 0.35f, 1f);
        case FlightElement.Shadow: return new Color(0.03f, 0.02f, 0.05f, 1f); // near black, faint violet hint
        // Any value not listed here falls back to lightning, including an element added to the
        // enum without a case here.
        default: return Fx.BoltColor; // lightning: the original horizontal lines of energy
      }
    }
  }

  /// <summary>The colour an element reaches towards as it fades.</summary>
  public static Color Soft => Dark ? new Color(0.14f, 0.12f, 0.17f, 1f) : Color.Lerp(Main, Color.white, 0.55f);

  /// <summary>Shadow mist is dark.</summary>
  public static bool Dark => E == FlightElement.Shadow;

  /// <summary>The black mist material, built once so every shadow effect shares it.</summary>
  private static Material _smoke;
  private static Texture2D _puff;

  public static Material SmokeMat
  {
    get
    {
      if (_smoke != null) return _smoke;
      // The texture is kept even if the material is rebuilt, so the noise offsets are only rolled
      // once per session.
      if (_puff == null)
      {
        // A tiny soft cloud, generated in code and cached, so the look does not depend on anyone's assets.
        _puff = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // Random offsets into the Perlin field, so the puff is a different cloud shape each time
        // the game runs.
        float ox = Random.value * 50f, oy = Random.value * 50f;
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
          // Maps the pixel centre to -1..1. Pixel 0 gives -0.984 and pixel 63 gives 0.984, so r is
          // 0 in the middle and about 1 at the edge midpoints.
          float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
          float r = Mathf.Sqrt(dx * dx + dy * dy);
          // Two octaves, 65% coarse and 35% fine, so the weights sum to 1 and n stays roughly in
          // 0..1.
          float n = Mathf.PerlinNoise(ox + x * 0.09f, oy + y * 0.09f) * 0.65f +
                    Mathf.PerlinNoise(ox * 2f + x * 0.22f, oy * 2f + y * 0.22f) * 0.35f;
          // The radial falloff times the noise threshold. Below n ≈ 0.16 the pixel is fully clear,
          // which breaks the disc into ragged wisps.
          float a = Mathf.Clamp01(1f - r) * Mathf.Clamp01(n * 1.6f - 0.25f);
          // Squaring sharpens the edge. The 1.4 lifts the core, so a = 0.85 already reaches full
          // alpha.
          _puff.SetPixel(x, y, new Color(1f, 1f, 1f, a * a * 1.4f));
        }
        _puff.Apply();
      }
      // Transparent rather than additive, so the puffs keep their shape and merge into smoke
      // instead of piling up into a bright white blob.
      _smoke = new Material(Fx.BlendShader ?? Fx.AddShader) { mainTexture = _puff, color = Color.white };
      // The tint is set to mid grey because particle shaders double _TintColor. A full white tint
      // would wash the near-black start colour out.
      if (_smoke.HasProperty("_TintColor")) _smoke.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
      _smoke.name = "Allfather_shadowmist";
      return _smoke;
    }
  }

  /// <summary>A system of black puffs rising and drifting apart. Every shadow effect uses this, so they all read as the same shadow.</summary>
  public static ParticleSystem Mist(Vector3 pos, Transform parent, float rate, float radius, float radial, float life, float size, float gravity)
  {
    // Near-black smoke, so the shadow reads as smoke rather than as light.
    ParticleSystem ps = Ascension.Particles(pos, parent, rate, radius, 0f, radial, life, size,
      new Color(0.01f, 0.01f, 0.02f, 0.85f), new Color(0.12f, 0.1f, 0.15f, 0.6f), gravity);
    ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
    pr.material = SmokeMat;
    ParticleSystem.MainModule m = ps.main;
    // A random spin on each puff, so copies of the one texture do not line up.
    m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
    m.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
    ParticleSystem.RotationOverLifetimeModule ro = ps.rotationOverLifetime;
    ro.enabled = true; ro.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
    // Small when they bloom, then they spread out and thin away.
    ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
    so.enabled = true;
    // Size multiplier: half size at birth, full size at 40% of life, 1.6x at death.
    so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
      new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1f), new Keyframe(1f, 1.6f)));
    ParticleSystem.ColorOverLifetimeModule co = ps.colorOverLifetime;
    Gradient g = new Gradient();
    // Alpha rises fast to 0.9 by 12% of life and is gone by the end. Colour keys stay white so
    // Particles' start colours come through.
    g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f),
              new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f) });
    co.color = new ParticleSystem.MinMaxGradient(g);
    // Noise so it billows and swirls instead of rising straight.
    ParticleSystem.NoiseModule nm = ps.noise;
    nm.enabled = true; nm.strength = 0.6f; nm.frequency = 0.4f; nm.scrollSpeed = 0.3f;
    return ps;
  }

  /// <summary>A burst of mist pushing outwards, for a hit or a landing.
  /// It starts from a flat ring laid on the ground rather than a sphere, so the ring is what you read.
  /// Nothing is left behind afterwards, so this reads as a burst.</summary>
  public static void MistBurst(Vector3 at, float radius, int count, float speed)
  {
    // A zero rate, so this only emits what is asked for below. The speed is passed as the radial
    // push and the radius scales the puff size.
    ParticleSystem ps = Mist(at, null, 0f, radius * 0.3f, speed, 2.2f, 2.2f + radius * 0.12f, -0.05f);
    ParticleSystem.ShapeModule sh = ps.shape;
    sh.shapeType = ParticleSystemShapeType.Circle;
    sh.radius = radius * 0.3f;
    // Turns the circle emitter from vertical to flat on the ground.
    ps.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
    // With LightEffects on, a third of the count is used: 90 becomes 30. Integer division means a
    // count below 3 emits nothing.
    ps.Emit(Plugin.LightEffects.Value ? count / 3 : count);
    // Four seconds covers the 2.2 s particle life with margin before the object goes.
    Object.Destroy(ps.gameObject, 4f);
  }

  private static GameObject _fire, _fireSfx, _nature, _shadow;
  private static bool _looked;
  private static void Look()
  {
    // Only runs once a scene exists. Prefabs that are missing at that moment stay null for the
    // session, and the fallbacks below cover them.
    if (_looked || ZNetScene.instance == null) return;
    _looked = true;
    _fire = ZNetScene.instance.GetPrefab("fx_fireball_staff_explosion") ??
            ZNetScene.instance.GetPrefab("vfx_FireballHit");
    _fireSfx = ZNetScene.instance.GetPrefab("sfx_firestaff_launch");
    _nature = ZNetScene.instance.GetPrefab("vfx_greenroots_destruction") ??
              ZNetScene.instance.GetPrefab("vfx_RockHit");
    _shadow = ZNetScene.instance.GetPrefab("vfx_wraith_death") ?? Fx.OdinFx;
  }

  /// <summary>Where the strike lands.</summary>
  public static GameObject Impact
  {
    get
    {
      Look();
      switch (E)
      {
        case FlightElement.Fire: return _fire ?? Fx.MeteorHitFx2;
        case FlightElement.Frost: return Fx.FrostFx;
        case FlightElement.Nature: return _nature ?? Fx.DustFx;
        case FlightElement.Shadow: return _shadow ?? Fx.OdinFx;
        default: return Fx.StrikeFx ?? Fx.LightningHitFx;
      }
    }
  }

  /// <summary>The strike's sound.</summary>
  public static GameObject Sound
  {
    get
    {
      Look();
      switch (E)
      {
        case FlightElement.Fire: return _fireSfx ?? Fx.ExplosionSfx;
        case FlightElement.Frost: return Fx.IceBreakSfx ?? Fx.FrostSfx;
        case FlightElement.Nature:
          return ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("sfx_tree_fall") ?? Fx.ThunderSfx
            : Fx.ThunderSfx;
        // No dark, withdrawing sound in vanilla - so the shadow is loud, low and ripping.
        case FlightElement.Shadow: return Fx.OdinFx != null ? Fx.ThunderSfx : Fx.ThunderSfx;
        default: return Fx.ThunderSfx;
      }
    }
  }

  /// <summary>The forks that break away from the main stream. Shadow goes without - there is nothing in vanilla thin and dark enough to use for them.</summary>
  public static void Streak(Vector3 a, Vector3 b, float width, float life)
  {
    // Shadow has no forks, so callers get nothing rather than a black line.
    if (Dark) return;
    Fx.Bolt(a, b, width, Main, life);
  }

  /// <summary>What else a landing brings, on top of the strike. Each element has a landing that suits it:
  /// frost raises a ring of ice spikes, nature lashes vines around you, shadow bursts into mist and fire throws sparks.</summary>
  public static void LandingExtra(Vector3 at, float k)
  {
    if (E == FlightElement.Frost)
    {
      // A ring of ice spikes around where you land, pointing outwards.
      for (int i = 0; i < 6 + (int)(6 * k); i++)
      {
        // The divisor is the unfloored count. When k is fractional the last spike falls short of a
        // full turn, which leaves a small gap. For k = 0.5, 9 spikes are spread over 9 slots.
        float a = (float)i / (6 + 6 * k) * Mathf.PI * 2f;
        // The radius grows from 2.5 m at k = 0 to 5.5 m at k = 1. Each point is dropped to the
        // ground so spikes do not float.
        Vector3 p = Combat.Ground(at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (2.5f + 3f * k));
        IceSpike.Make(p, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), 0.8f + k);
      }
    }
    if (E == FlightElement.Nature)
    {
      // The places you land are the places something catches hold.
      for (int i = 0; i < 5; i++)
        VineWrap.Lash(Combat.Ground(at + VecExt.Flat(Random.insideUnitSphere) * (3f + 4f * k)),
          2f + 2f * k, 1.6f);
    }
    if (E == FlightElement.Shadow)
    {
      // A burst of mist you come down into - the whole look is what it puts out.
      MistBurst(at + Vector3.up * 0.3f, 6f + 10f * k, 90 + (int)(110f * k), 5f + 6f * k);
      // A second, tight puff at chest height, so the body is wrapped as well as the ground.
      ParticleSystem ps = Mist(at + Vector3.up * 1f, null, 0f, 1.2f, 1.5f, 2.5f, 2.5f, -0.15f);
      ps.Emit(40); Object.Destroy(ps.gameObject, 4f);
    }
    if (E == FlightElement.Fire)
    {
      ParticleSystem ps = Ascension.Particles(at, null, 0f, 2f, 0f, 6f, 1f, 1.2f,
        new Color(1f, 0.5f, 0.1f), new Color(1f, 0.85f, 0.4f), -0.4f);
      // 250 sparks at k = 0, rising to 600 at k = 1. Unlike MistBurst this ignores LightEffects.
      ps.Emit(250 + (int)(350f * k)); Object.Destroy(ps.gameObject, 2.5f);
    }
  }
}
