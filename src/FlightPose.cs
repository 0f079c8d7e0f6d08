using UnityEngine;

namespace Allfather;

/// <summary>
/// While flight is on, the character leans into the way it is moving, and its arms, legs and head are posed to match.
///
/// The lean is applied to the visual - the model - rather than to your character, so the aim, the hit direction and every effect that reads your rotation are untouched.
///
/// The bones are found from the body's skin, or by name. If the skeleton is incomplete, the pose switches off rather than guessing at bones.
///
/// After a cast, or while pointing at something, the right arm is aimed by hand on top of the pose.
/// </summary>
public static class FlightPose
{
  /// <summary>The last frame the body was aimed.</summary>
  public static int PosedFrame = -10;

  // After a cast or when pointing, the right arm is held up briefly, then eased back down.
  public const float ReachRise = 0.2f, PointRise = 0.12f;   // the rise is quick, so the arm is out on the frame of the cast
  /// <summary>
  /// The fall times outlast the flags. Reach keeps blending down for this long after _reachUntil or
  /// _ptUntil.
  /// </summary>
  private const float ReachFall = 0.35f, PointFall = 0.28f;
  /// <summary>
  /// Set to -10 so that at start-up no hold is active and the first call starts a fresh rise.
  /// </summary>
  private static float _reachStart = -10f, _reachUntil = -10f;
  private static float _ptStart = -10f, _ptUntil = -10f;
  private static Vector3 _ptAt;

  private static Rig _rig;
  /// <summary>
  /// _rebuild counts down to the next allowed attempt to find the skeleton.
  /// </summary>
  private static float _weight, _pitch, _bank, _move, _rebuild;
  private static float _arms = 1f;

  /// <summary>The bones the pose works on, found once per body.</summary>
  private class Rig
  {
    public GameObject Visual;
    public SkinnedMeshRenderer Skin;
    public Vector3 BasePos;
    public Quaternion BaseRot;
    public Transform LArm, LFore, LHand, RArm, RFore, RHand;
    public Transform LUp, LLeg, LFoot, RUp, RLeg, RFoot;
    public Transform LToe, RToe;
    public Transform Neck, Head;
    public bool Ok;
  }

  /// <summary>Hold the casting arm up, easing in rather than snapping - so a cast on the first frame of the flight still
  /// reads as a cast instead of an arm that was already raised.</summary>
  public static void ReachUp(float seconds)
  {
    // The start only resets when no hold is running. A second cast during a hold extends it
    // without restarting the rise.
    if (Time.time > _reachUntil) _reachStart = Time.time;
    _reachUntil = Mathf.Max(_reachUntil, Time.time + seconds);
  }

  /// <summary>Point the right arm at something.</summary>
  public static void PointAt(Player p, Vector3 at, float seconds)
  {
    // Same rule as ReachUp, but the target always moves to the latest point.
    if (Time.time > _ptUntil) _ptStart = Time.time;
    _ptUntil = Mathf.Max(_ptUntil, Time.time + seconds);
    _ptAt = at;
  }

  public static bool Pointing => Time.time <= _ptUntil + PointFall;// still on its way down counts as ours

  /// <summary>A smooth rise and a smooth fall over 0..1.</summary>
  private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

  /// <summary>Raise the right arm after a cast, or point it and the fingers at the aim.
  /// Not while attacking, attached or shapeshifted: those own the arm.</summary>
  public static void Reach(Player p)
  {
    // Exits unless the skeleton is complete. A single missing arm or leg bone stops the arm being
    // aimed at all.
    if (_rig == null || !_rig.Ok || p == null || p.IsDead() || _rig.Visual == null) return;
    if (p.InAttack() || p.IsAttached() || Shapeshift.Active) return;

    Quaternion body = _rig.Visual.transform.rotation;
    float now = Time.time;

    if (now <= _reachUntil + ReachFall)
    {
      // The rise ramp times the fall ramp. The fall term stays at 1 until _reachUntil and reaches
      // 0 ReachFall seconds later.
      float w = Smooth((now - _reachStart) / ReachRise) * Smooth(1f - (now - _reachUntil) / ReachFall);
      if (w > 0f)
      {
        // Arm raised up and a little forward, hand open above it.
        Aim(_rig.RArm, _rig.RFore, body * new Vector3(0.22f, 1f, 0.28f), w);
        Aim(_rig.RFore, _rig.RHand, body * new Vector3(0.05f, 1f, 0.32f), w);
      }
    }

    // When both a cast and a point are live, pointing runs second and wins the arm.
    if (now <= _ptUntil + PointFall)
    {
      float w = Smooth((now - _ptStart) / PointRise) * Smooth(1f - (now - _ptUntil) / PointFall);
      if (w > 0f)
      {
        Vector3 dir = _ptAt - _rig.RArm.position;
        // A target on top of the shoulder gives no usable direction, so the arm points straight
        // ahead instead.
        if (dir.sqrMagnitude < 0.01f) dir = body * Vector3.forward;
        dir.Normalize();
        // Something behind the body is pointed at from the side, so the arm does not twist back through the chest.
        Vector3 fwd = body * Vector3.forward;
        // Within about 84° of straight behind, the direction is pulled 60% towards forward.
        if (Vector3.Dot(dir, fwd) < 0.1f) dir = Vector3.Slerp(dir, fwd, 0.6f).normalized;
        Aim(_rig.RArm, _rig.RFore, dir, w);
        Aim(_rig.RFore, _rig.RHand, dir, w);
        if (_rig.RHand != null && _rig.RHand.childCount > 0)
        {
          Transform finger = null;
          foreach (Transform c in _rig.RHand)
            if (c.name.Contains("Index") || c.name.Contains("Middle")) { finger = c; break; }
          if (finger != null) Aim(_rig.RHand, finger, dir, w);
        }
      }
    }
  }

  /// <summary>Find the skin on the body worn right now. Used when the character is first tracked, and again whenever the
  /// gear changes - the skeleton that is read has to be the one that is actually drawn.</summary>
  private static System.Collections.Generic.Dictionary<string, Transform> Bones(Player p, GameObject vis, out SkinnedMeshRenderer skin)
  {
    var map = new System.Collections.Generic.Dictionary<string, Transform>();
    skin = null;
    VisEquipment ve = p.GetComponent<VisEquipment>();
    if (ve != null && ve.m_bodyModel != null) skin = ve.m_bodyModel;

    // The skin is the source of truth: its bones array is the skeleton that is drawn.
    if (skin != null && skin.bones != null)
      foreach (Transform b in skin.bones)
        if (b != null && !map.ContainsKey(Clean(b.name))) map[Clean(b.name)] = b;

    // Plus any loose joint that is not in the mesh, by name.
    if (map.Count < 10)
      foreach (Transform t in vis.GetComponentsInChildren<Transform>(true))
      {
        string n = Clean(t.name);
        if (!map.ContainsKey(n)) map[n] = t;
      }
    return map;
  }

  /// <summary>Strip a namespace prefix. Some bodies name their bones "Mixamo:LeftArm".</summary>
  private static string Clean(string n)
  {
    int colon = n.LastIndexOf(':');
    return colon >= 0 ? n.Substring(colon + 1) : n;
  }

  /// <summary>Find a bone, exact name first, then any name ending in it.</summary>
  private static Transform Get(System.Collections.Generic.Dictionary<string, Transform> map, string name)
  {
    if (map.TryGetValue(name, out Transform b)) return b;
    foreach (var kv in map)
      if (kv.Key.EndsWith(name) && !kv.Key.EndsWith("_end")) return kv.Value;
    return null;
  }

  private static Rig Build(Player p)
  {
    GameObject vis = p.GetVisual();
    if (vis == null) return null;
    var map = Bones(p, vis, out SkinnedMeshRenderer skin);

    // The rest pose is recorded here, and every reset restores to these values.
    var rig = new Rig { Visual = vis, Skin = skin, BasePos = vis.transform.localPosition, BaseRot = vis.transform.localRotation };
    rig.LArm = Get(map, "LeftArm");   rig.LFore = Get(map, "LeftForeArm");  rig.LHand = Get(map, "LeftHand");
    rig.RArm = Get(map, "RightArm");  rig.RFore = Get(map, "RightForeArm"); rig.RHand = Get(map, "RightHand");
    rig.LUp  = Get(map, "LeftUpLeg"); rig.LLeg  = Get(map, "LeftLeg");      rig.LFoot = Get(map, "LeftFoot");
    rig.RUp  = Get(map, "RightUpLeg"); rig.RLeg = Get(map, "RightLeg");     rig.RFoot = Get(map, "RightFoot");
    rig.LToe = Get(map, "LeftToeBase") ?? Get(map, "LeftToe");
    rig.RToe = Get(map, "RightToeBase") ?? Get(map, "RightToe");
    rig.Neck = Get(map, "Neck");      rig.Head = Get(map, "Head");

    // Toes, neck and head are optional. Aim skips them when null.
    rig.Ok = rig.LArm && rig.LFore && rig.LHand && rig.RArm && rig.RFore && rig.RHand &&
             rig.LUp && rig.LLeg && rig.LFoot && rig.RUp && rig.RLeg && rig.RFoot;
    Plugin.Log.LogInfo("FlightPose: skeleton " + (rig.Ok ? "found" : "incomplete") +
      (skin != null ? " (from the body's skin)" : " (by name)"));
    return rig;
  }

  /// <summary>Point the child end of a bone at a world direction, leaving everything else alone.</summary>
  private static void Aim(Transform bone, Transform child, Vector3 worldDir, float w)
  {
    if (bone == null || child == null || w <= 0f) return;
    Vector3 cur = child.position - bone.position;
    if (cur.sqrMagnitude < 1e-6f || worldDir.sqrMagnitude < 1e-6f) return;
    Quaternion delta = Quaternion.FromToRotation(cur, worldDir);
    bone.rotation = Quaternion.Slerp(Quaternion.identity, delta, w) * bone.rotation;
  }

  private static Vector3 Mix(Vector3 a, Vector3 b, float k) => Vector3.Slerp(a.normalized, b.normalized, Mathf.Clamp01(k));

  /// <summary>Put the model back the way it was.</summary>
  public static void Reset(Player p)
  {
    _weight = 0f; _pitch = _bank = _move = 0f;
    if (_rig != null && _rig.Visual != null)
    {
      _rig.Visual.transform.localRotation = _rig.BaseRot;
      _rig.Visual.transform.localPosition = _rig.BasePos;
    }
  }

  public static void Tick(Player p, float dt)
  {
    if (p == null) { _rig = null; return; }
    bool on = Plugin.Flying && !p.IsDead();
    _rebuild -= dt;

    VisEquipment ve = p.GetComponent<VisEquipment>();
    // The rig is stale if the visual was replaced or the worn body mesh changed, such as after a
    // gear swap.
    bool stale = _rig == null || _rig.Visual == null || _rig.Visual != p.GetVisual() || (ve != null && ve.m_bodyModel != _rig.Skin);
    if (stale || (!_rig.Ok && _rebuild <= 0f))
    {
      // A rebuild waits for the lean to fade, or for the 2 s timer, so the body does not snap out
      // of a pose mid-flight.
      if (_rig == null || _weight <= 0f || _rebuild <= 0f)
      {
        // Restores the old visual before building, so the new BasePos and BaseRot are not read
        // from a leaned model.
        if (_rig != null && _rig.Visual != null) { _rig.Visual.transform.localRotation = _rig.BaseRot; _rig.Visual.transform.localPosition = _rig.BasePos; }
        _rig = Build(p);
        _rebuild = 2f; // do not rebuild every frame if the body really does not have these bones
      }
    }
    if (_rig == null || !_rig.Ok) return;

    // Blends in or out over 0.25 s.
    _weight = Mathf.MoveTowards(_weight, on ? 1f : 0f, dt * 4f);
    Transform t = _rig.Visual.transform;

    if (_weight <= 0f)
    {
      // Restores once after fade-out, then leaves the model to the animator.
      if (_pitch != 0f || _bank != 0f) { t.localRotation = _rig.BaseRot; t.localPosition = _rig.BasePos; _pitch = _bank = _move = 0f; }
      return;
    }

    Vector3 local = Quaternion.Inverse(p.transform.rotation) * Flight.Vel;
    float horiz = new Vector2(local.x, local.z).magnitude;
    float speed = local.magnitude;
    // No lean below 3 m/s. At 21 m/s and above the lean is full: 12 m/s gives 0.5.
    float moveK = on ? Mathf.Clamp01((speed - 3f) / 18f) : 0f;

    // Lean into the horizontal motion. Pitching nose-down by atan(down/across) makes the thrust line point the
    // way the body is actually going, so launching forwards looks like diving and braking like pulling up.
    float pitch = Mathf.Atan2(local.y, Mathf.Max(0f, local.z)) * Mathf.Rad2Deg;   // positive = nose down
    float targetPitch = 0f;
    if (on && local.z > 2f)
    {
      // Flat out (pitch ~0) should give the full dive; climbing or hovering should settle at the cruise lean.
      targetPitch = Mathf.Clamp(90f - pitch, 0f, 125f) * 0.85f * moveK;
    }
    else if (on && local.z < -2f)
    {
      // Backing off: a gentle tuck.
      targetPitch = -12f * moveK;
    }
    if (on && local.y < -10f && horiz < 8f) targetPitch = 0f;  // falling, not gliding

    // Ease the lean off while an attack or a cast is running, and let the arms go to it.
    bool residual = p.InAttack() || Time.time - Plugin.LastCast < 0.6f;
    // ReachFall is reused here as a scale of 0.35, not as a time.
    if (residual) targetPitch *= ReachFall;   // fades, so the character is not pulled upright the instant the cast ends
    // A sideways speed of 25 m/s gives the full 30° roll. The sign rolls the body into the turn.
    float targetBank = on ? Mathf.Clamp(-local.x / 25f, -1f, 1f) * 30f * moveK : 0f;

    _move = Mathf.Lerp(_move, moveK, Mathf.Clamp01(dt * 4f));
    _pitch = Mathf.Lerp(_pitch, targetPitch, Mathf.Clamp01(dt * 4f));
    _bank = Mathf.Lerp(_bank, targetBank, Mathf.Clamp01(dt * 3f));

    Quaternion lean = Quaternion.Euler(_pitch * _weight, 0f, _bank * _weight);
    // The lean pivots 1 m above the feet. Offsetting the position by pivot minus the rotated pivot
    // keeps that point fixed.
    Vector3 pivot = new Vector3(0f, 1f, 0f);  // visual's local origin sits at your feet
    t.localRotation = _rig.BaseRot * lean;
    t.localPosition = _rig.BasePos + (pivot - lean * pivot);

    // The limb poses are written in the leaned body's frame, so they follow the model.
    Quaternion body = p.transform.rotation * lean;
    float now = Time.time;
    float sway = Mathf.Sin(now * 1.6f) * 0.05f;          // slow drift while hovering
    float kick = Mathf.Sin(now * 7f) * 0.03f * _move;    // small flutter of the legs at speed
    float fly = _move;
    // The arms let go in 0.125 s while attacking or casting, so Reach or the attack owns them.
    _arms = Mathf.MoveTowards(_arms, residual ? 0f : 1f, dt * 8f);
    float legW = _weight;
    float armW = _weight * _arms;

    // Arms hang at the sides when hovering and sweep back when flying fast.
    Vector3 rUpper = Mix(new Vector3(0.3f, -1f, 0.12f + sway), new Vector3(0.25f, -1f, -0.12f), fly);
    Vector3 rLower = Mix(new Vector3(0.15f, -1f, 0.35f), new Vector3(0.15f, -1f, 0.05f), fly);
    Vector3 lUpper = Mix(new Vector3(-0.3f, -1f, 0.12f - sway), new Vector3(-0.25f, -1f, -0.12f), fly);
    Vector3 lLower = Mix(new Vector3(-0.15f, -1f, 0.35f), new Vector3(-0.15f, -1f, 0.05f), fly);
    Aim(_rig.RArm, _rig.RFore, body * rUpper, armW);
    Aim(_rig.RFore, _rig.RHand, body * rLower, armW);
    Aim(_rig.LArm, _rig.LFore, body * lUpper, armW);
    Aim(_rig.LFore, _rig.LHand, body * lLower, armW);

    // Legs hang loosely when hovering and trail behind as the speed builds.
    Vector3 lThigh = Mix(new Vector3(-0.06f, -1f, 0.05f + sway * 0.3f), new Vector3(-0.07f, -1f, -0.04f + kick), fly);
    Vector3 lShin = Mix(new Vector3(-0.04f, -1f, -0.1f), new Vector3(-0.05f, -1f, -0.45f + kick), fly);
    Vector3 rThigh = Mix(new Vector3(0.06f, -1f, 0.02f - sway * 0.3f), new Vector3(0.06f, -1f, -0.02f - kick), fly);
    Vector3 rShin = Mix(new Vector3(0.04f, -1f, -0.18f), new Vector3(0.05f, -1f, -0.08f - kick), fly);
    Aim(_rig.LUp, _rig.LLeg, body * lThigh, legW);
    Aim(_rig.LLeg, _rig.LFoot, body * lShin, legW);
    Aim(_rig.RUp, _rig.RLeg, body * rThigh, legW);
    Aim(_rig.RLeg, _rig.RFoot, body * rShin, legW);
    Aim(_rig.LFoot, _rig.LToe, body * Mix(new Vector3(-0.03f, -1f, 0.3f), new Vector3(-0.03f, -1f, -0.45f), fly), legW);
    Aim(_rig.RFoot, _rig.RToe, body * Mix(new Vector3(0.03f, -1f, 0.25f), new Vector3(0.03f, -1f, -0.2f), fly), legW);

    // In a steep dive the head tips back against the lean.
    if (_rig.Neck != null && _rig.Head != null)
    {
      // The head tips back fully at 80° of pitch. Negative pitch clamps to 0, so a tuck does not
      // move the head.
      float look = Mathf.Clamp01(_pitch / 80f) * legW;
      Aim(_rig.Neck, _rig.Head, body * Vector3.Slerp(Vector3.up, new Vector3(0f, 0.75f, -0.65f), look), look);
    }
  }
}
