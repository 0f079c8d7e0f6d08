/*
 * Lets the local player take on the look of a creature, a mortal disguise or their own shape, and
 * hides the player from sight and from creature AI. Become first calls End to tear down any
 * earlier form. It then either switches the disguise, restores the own shape, or builds a copy of
 * a ZNetScene prefab under the player, arms it, reads its animator parameters and sets camera
 * distance and movement speeds. Tick must run each frame while Active to drive that animator from
 * the player's velocity and pass on attack input. Hide.LateTick turns the player's own renderers
 * off while a form or invisibility is on and turns back on only those it turned off. The two
 * Harmony prefixes make BaseAI's sense and see checks fail for the local player while
 * Hide.Invisible is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    public static class Shapeshift
    {
        /// <summary>
        /// Reflected handle to Character's private rigidbody field; Tick reads the player's
        /// velocity through it when not flying.
        /// </summary>
        private static readonly FieldInfo F_Body = AccessTools.Field(typeof(Character), "m_body");

        /// <summary>
        /// Slots follow this order. "" is the own shape, "guise" is the disguise, "supreme" the One
        /// Above All, and the rest are prefab names looked up in ZNetScene.
        /// </summary>
        public static readonly List<FormDef> Forms = new List<FormDef>
        {
            F("Odin", "", "HelmetDNHeavy", 1f, 1f, 1f, false, "Return to the Allfather's own shape."),
            F("Mortal Guise", "guise", "HelmetLeather", 1f, 1f, 1f, false,
                "Look like an ordinary viking: normal size, your own armor, no glow. You keep every power."),
            F(Wheel.Info(Power.OneAboveAll).Name, Supreme.Form, Wheel.Info(Power.OneAboveAll).Icons[0], 1f, 1f, 1f, false, Wheel.Info(Power.OneAboveAll).Desc),
            F("Fenrir", "Wolf", "TrophyWolf", 1.8f, 1.6f, 2f, false, "The great black wolf. Fast and savage.", true),
            F("Deer", "Deer", "TrophyDeer", 1f, 1.8f, 0.8f, false, "Swift and graceful."),
            F("Boar", "Boar", "TrophyBoar", 1.6f, 1.4f, 1.2f, false, "A charging boar."),
            F("Bear", "Bjorn", "TrophyBjorn", 1f, 1.3f, 2.5f, false, "A great bear."),
            F("Hare", "Hare", "TrophyHare", 2f, 2f, 0.6f, false, "Tiny and very fast."),
            F("Lox", "Lox", "TrophyLox", 0.9f, 1.1f, 2.5f, false, "A walking mountain of fur."),
            F("Asksvin", "Asksvin", "TrophyAsksvin", 1f, 1.7f, 2f, false, "The Ashlands raptor."),
            F("Neck", "Neck", "TrophyNeck", 2f, 1.2f, 1f, false, "A little swamp lizard."),

            F("Bat", "Bat", "TrophyHatchling", 2.5f, 1.3f, 0.8f, true, "Small and quick. You fly."),
            F("Drake", "Hatchling", "TrophyHatchling", 1.6f, 1.3f, 1.5f, true, "A mountain drake. You fly."),
            F("Deathsquito", "Deathsquito", "TrophyDeathsquito", 2.5f, 1.6f, 1.5f, true, "Fear on wings. You fly."),
            F("Volture", "Volture", "TrophyVolture", 1.2f, 1.4f, 1.5f, true, "An Ashlands carrion bird. You fly."),
            F("Gjall", "Gjall", "TrophyGjall", 0.5f, 1.2f, 2f, true, "A floating Mistlands horror. You fly."),

            F("Troll", "Troll", "TrophyFrostTroll", 0.9f, 1.1f, 3f, false, "Huge and brutal."),
            F("Fenring", "Fenring", "TrophyFenring", 1.1f, 1.5f, 2f, false, "A werewolf of the mountains."),
            F("Abomination", "Abomination", "TrophyAbomination", 0.8f, 1f, 3f, false, "A living tangle of roots and rot."),
            F("Stone Golem", "StoneGolem", "TrophySGolem", 0.7f, 1f, 3.5f, false, "A mountain made to walk."),
            F("Greydwarf Brute", "Greydwarf_Elite", "TrophyGreydwarfBrute", 1f, 1.2f, 2f, false, "A hulking forest brute."),
            F("Draugr", "Draugr_Elite", "TrophyDraugr", 1.1f, 1.2f, 2f, false, "A risen warrior."),
            F("Skeleton", "Skeleton", "TrophySkeleton", 1.1f, 1.3f, 1.5f, false, "Rattling bones."),
            F("Fuling Berserker", "GoblinBrute", "TrophyGoblinBrute", 0.9f, 1.2f, 2.5f, false, "A Plains brute."),
            F("Seeker Soldier", "SeekerBrute", "TrophySeekerBrute", 0.8f, 1.3f, 2.5f, false, "A soldier of the Mistlands hive."),
            F("Morgen", "Morgen", "TrophyMorgen", 0.9f, 1.3f, 3f, false, "A horror of the Ashlands."),
            F("Charred Warrior", "Charred_Melee", "TrophyCharredMelee", 1.1f, 1.3f, 2f, false, "A burnt soldier of the Ashlands."),
            F("Jotun", "JotunWarrior", "TrophyJotunWarrior", 0.9f, 1.3f, 3f, false, "A giant of the Deep North."),
            F("Wraith", "Wraith", "TrophyWraith", 1.1f, 1.2f, 1.5f, true, "A drifting spirit of the swamp. You fly."),
            F("Valkyrie", "FallenValkyrie", "TrophyFallenValkyrie", 0.8f, 1.3f, 2f, true, "A chooser of the slain. You fly."),
            F("Surtling", "Surtling", "TrophySurtling", 1.6f, 1.3f, 1.5f, true, "A living flame. You fly."),

            F("Eikthyr", "Eikthyr", "TrophyEikthyr", 0.9f, 1.6f, 3f, false, "The thunder stag."),
            F("The Elder", "gd_king", "TrophyTheElder", 0.9f, 1.2f, 3.5f, false, "The ancient tree giant."),
            F("Bonemass", "Bonemass", "TrophyBonemass", 0.9f, 1.1f, 3.5f, false, "The swamp's rotting king."),
            F("Moder", "Dragon", "TrophyDragonQueen", 0.9f, 1.5f, 2.5f, true, "The dragon mother herself. You fly."),
            F("Yagluth", "GoblinKing", "TrophyGoblinKing", 0.9f, 1.2f, 3.5f, false, "The fallen king of the Plains."),
            F("The Queen", "SeekerQueen", "TrophySeekerQueen", 0.9f, 1.2f, 3.5f, false, "Queen of the Mistlands hive."),
            F("Fader", "Fader", "TrophyFader", 0.9f, 1.2f, 4f, false, "The Ashlands' end."),
        };

        /// <summary>
        /// Short builder that keeps the Forms table to one line per entry; black defaults to false.
        /// </summary>
        private static FormDef F(string name, string prefab, string icon, float scale, float speed, float dmg, bool flies, string desc, bool black = false)
        {
            return new FormDef { Name = name, Prefab = prefab, Icon = icon, Scale = scale, Speed = speed, Damage = dmg, Flies = flies, Desc = desc, Black = black };
        }

        /// <summary>
        /// The active form, or null in the own shape; the guise never sets it, so a disguised
        /// player is not Active.
        /// </summary>
        public static FormDef Current;
        /// <summary>
        /// Visual copy of the creature, parented under the player and destroyed by End.
        /// </summary>
        private static GameObject _body;
        private static Animator _anim;
        /// <summary>
        /// Names of every parameter on the copied animator; Tick only sets parameters found here,
        /// so creatures lacking one are skipped.
        /// </summary>
        private static readonly HashSet<string> _params = new HashSet<string>();

        /// <summary>
        /// Both must be set: Become assigns Current only after the body is built, and End clears
        /// both.
        /// </summary>
        public static bool Active { get { return Current != null && _body != null; } }

        /// <summary>
        /// Each slot's Form is the prefab key, which the wheel hands back to Become; for example,
        /// the Fenrir slot carries "Wolf".
        /// </summary>
        public static List<Slot> Slots()
        {
            return Forms.Select(delegate(FormDef f) { return new Slot { Form = f.Prefab, Name = f.Name, Desc = f.Desc, Icons = new[] { f.Icon } }; }).ToList();
        }

        public static void Become(Player p, string prefab)
        {
            // Tears down the previous form first so its body is destroyed and its speeds are
            // restored before new base speeds are captured below.
            End(p, false);
            // An unknown key gives null, which falls through to the own-shape branch below.
            FormDef form = Forms.FirstOrDefault(delegate(FormDef f) { return f.Prefab == prefab; });
            Vector3 c = p.GetCenterPoint();
            Fx.Flash(c, Color.white, 8f, 15f, 0.5f);
            Fx.SpawnNamed(Fx.OdinFx, c);
            // Burst of 400 particles, with its object destroyed after 2 seconds.
            ParticleSystem sys = Ascension.Particles(c, null, 0f, 1f, 3f, 4f, 1f, 0.6f, new Color(0.6f, 0.65f, 0.75f), Color.white, -0.3f);
            sys.Emit(400);
            UnityEngine.Object.Destroy(sys.gameObject, 2f);

            // The guise returns early and leaves Current null, so the player's own visual stays
            // shown and no speeds change.
            if (form != null && form.Prefab == "guise")
            {
                Plugin.SetDisguise(p, true);
                p.Message(MessageHud.MessageType.Center, "You walk as an ordinary viking");
                return;
            }

            // Any other choice drops an active disguise.
            if (Plugin.Disguised) Plugin.SetDisguise(p, false);

            if (form == null || string.IsNullOrEmpty(form.Prefab))
            {
                // The own shape steps to the next armor set and reapplies it and the colors; the
                // message names the set only when RotateArmor is on.
                ArmorSets.Set set = ArmorSets.Advance();
                Ascension.Refresh(p);
                Ascension.Recolor(p);
                p.Message(MessageHud.MessageType.Center, Plugin.RotateArmor.Value ? "You return to the Allfather's shape, clad in " + set.Name : "You return to the Allfather's shape");
                return;
            }
            GameObject pf = ZNetScene.instance.GetPrefab(form.Prefab);
            // On a missing prefab the player is left in the own shape, since End already ran and
            // Current is still null.
            if (pf == null) { p.Message(MessageHud.MessageType.Center, form.Prefab + " not found"); return; }

            _body = Fx.VisualCopy(pf, true);
            _body.name = "Allfather_form_" + form.Name;
            // worldPositionStays is false, so the zeroed local position and rotation pin the copy
            // to the player; the scale then takes form.Scale, so Hare's 2 doubles the copy.
            _body.transform.SetParent(p.transform, false);
            _body.transform.localPosition = Vector3.zero;
            _body.transform.localRotation = Quaternion.identity;
            _body.transform.localScale = Vector3.one * form.Scale;
            _body.SetActive(true);
            if (form.Black) Steed.Blacken(_body);
            // The loadout is drawn once and used both for arming and for Beast.Learn, so both see
            // the same random picks.
            List<GameObject> loadout = Loadout(pf);
            Arm(pf, _body, loadout, form.Scale);

            _anim = _body.GetComponentInChildren<Animator>(true);
            _params.Clear();
            List<string> triggers = new List<string>();
            if (_anim != null)
            {
                // With root motion off the animator cannot move the copy away from the player;
                // clip events are not fired, and the copy keeps animating even when off screen.
                _anim.applyRootMotion = false;
                _anim.fireEvents = false;
                _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Collects every parameter name for Tick and the trigger names separately for
                // Beast.Learn.
                foreach (AnimatorControllerParameter par in _anim.parameters)
                {
                    _params.Add(par.name);
                    if (par.type == AnimatorControllerParameterType.Trigger) triggers.Add(par.name);
                }
            }
            Beast.Learn(pf, _anim, _params, triggers, loadout);
            Camera(pf, form.Scale);

            Current = form;

            // A value below zero means not yet captured; End restores the old speeds and resets
            // these to -1, so each form captures the player's untransformed speeds.
            if (_baseRun < 0f)
            {
                _baseRun = p.m_runSpeed;
                _baseWalk = p.m_walkSpeed;
                _baseSpeed = p.m_speed;
            }

            Character chr = pf.GetComponent<Character>();
            // A creature with its own run speed above 0.5 lends its speeds with floors: run 6,
            // speed 0 and walk 0 give run 6, speed max(1.5, 3.6) = 3.6 and walk max(1, 1.8) = 1.8.
            if (chr != null && chr.m_runSpeed > 0.5f)
            {
                p.m_runSpeed = Mathf.Max(2f, chr.m_runSpeed);
                p.m_speed = Mathf.Max(1.5f, chr.m_speed > 0.1f ? chr.m_speed : chr.m_runSpeed * 0.6f);
                p.m_walkSpeed = Mathf.Max(1f, chr.m_walkSpeed > 0.1f ? chr.m_walkSpeed : p.m_speed * 0.5f);
            }
            else
            {
                // Otherwise the base speeds are scaled by the table's factor; for example, a base
                // run of 7 with factor 1.3 gives 9.1.
                p.m_runSpeed = _baseRun * form.Speed;
                p.m_walkSpeed = _baseWalk * form.Speed;
                p.m_speed = _baseSpeed * form.Speed;
            }
            Beast.Roar(p);
            // Flight is started only when the player is not already flying, and it is not stopped
            // here for walking forms.
            if (form.Flies && !Plugin.Flying) Flight.Start(p);
            p.Message(MessageHud.MessageType.Center, "You take the shape of " + form.Name + (form.Flies ? "  (you fly)" : ""));
            p.Message(MessageHud.MessageType.TopLeft, "Left click: attack.  Middle mouse: special.");
        }

        /// <summary>
        /// Gathers the creature's default items, then one random item set, one random weapon and
        /// one random shield, skipping nulls; a prefab with no Humanoid yields an empty list.
        /// </summary>
        private static List<GameObject> Loadout(GameObject pf)
        {
            List<GameObject> list = new List<GameObject>();
            Humanoid h = pf.GetComponent<Humanoid>();
            if (h == null) return list;
            if (h.m_defaultItems != null) list.AddRange(h.m_defaultItems.Where(delegate(GameObject x) { return x != null; }));
            if (h.m_randomSets != null && h.m_randomSets.Length > 0)
            {
                // The int overload of Random.Range excludes its upper bound, so every index stays
                // in range.
                Humanoid.ItemSet set = h.m_randomSets[UnityEngine.Random.Range(0, h.m_randomSets.Length)];
                if (set != null && set.m_items != null) list.AddRange(set.m_items.Where(delegate(GameObject x) { return x != null; }));
            }
            if (h.m_randomWeapon != null && h.m_randomWeapon.Length > 0)
            {
                GameObject w = h.m_randomWeapon[UnityEngine.Random.Range(0, h.m_randomWeapon.Length)];
                if (w != null) list.Add(w);
            }
            if (h.m_randomShield != null && h.m_randomShield.Length > 0)
            {
                GameObject s = h.m_randomShield[UnityEngine.Random.Range(0, h.m_randomShield.Length)];
                if (s != null) list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Gives each hand at most one item, taking the first fitting entry in loadout order.
        /// Shields, bows and left two-handers go to the left hand; one- and two-handed weapons,
        /// torches and tools go to the right; every other type is skipped.
        /// </summary>
        private static void Arm(GameObject pf, GameObject body, List<GameObject> loadout, float scale)
        {
            VisEquipment v = pf.GetComponent<VisEquipment>();
            if (v == null) return;
            // The hand references on VisEquipment point into the prefab, so the matching bones are
            // found on the copy by name.
            Transform right = Bone(body, v.m_rightHand);
            Transform left = Bone(body, v.m_leftHand);
            bool usedR = false, usedL = false;
            foreach (GameObject it in loadout)
            {
                ItemDrop d = it.GetComponent<ItemDrop>();
                if (d == null) continue;
                ItemDrop.ItemData.ItemType t = d.m_itemData.m_shared.m_itemType;
                Transform hand;
                if (t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                {
                    if (usedL) continue;
                    hand = left;
                    usedL = true;
                }
                else if (t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Tool)
                {
                    if (usedR) continue;
                    hand = right;
                    usedR = true;
                }
                else continue;
                if (hand == null) continue;
                Transform att = null;
                // Only items with a direct child named "attach" are shown, and only that child is
                // copied.
                foreach (Transform c in it.transform) if (c.name == "attach") { att = c; break; }
                if (att == null) continue;
                GameObject copy = Fx.VisualCopy(att.gameObject, true);
                copy.transform.SetParent(hand, false);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                // Sets the local scale so that world scale equals the item's world scale times the
                // form scale; an item at 1, form scale 0.9 and hand at 0.01 give 90. The 0.0001
                // floor avoids dividing by zero.
                Vector3 desired = att.lossyScale * scale;
                Vector3 handScale = hand.lossyScale;
                copy.transform.localScale = new Vector3(
                    desired.x / Mathf.Max(0.0001f, Mathf.Abs(handScale.x)),
                    desired.y / Mathf.Max(0.0001f, Mathf.Abs(handScale.y)),
                    desired.z / Mathf.Max(0.0001f, Mathf.Abs(handScale.z)));
                Plugin.Log.LogDebug("Shapeshift: " + it.name + " in " + hand.name + " (hand scale " + handScale.ToString("0.###") + ", item " + att.lossyScale.ToString("0.###") + ")");
                copy.SetActive(true);
            }
        }

        /// <summary>
        /// Returns the first transform on the body, inactive ones included, whose name matches the
        /// prefab bone, or null when none matches or there is no reference.
        /// </summary>
        private static Transform Bone(GameObject body, Transform onPrefab)
        {
            if (onPrefab == null) return null;
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
                if (t.name == onPrefab.name) return t;
            return null;
        }

        /// <summary>
        /// Player speeds from before the first shape change; -1 means none are saved.
        /// </summary>
        private static float _baseRun = -1f, _baseWalk = -1f, _baseSpeed = -1f;

        /// <summary>
        /// Camera maximum distance from before any enlargement; -1 means it is unchanged.
        /// </summary>
        private static float _camMax = -1f;
        private static readonly FieldInfo F_CamDist = AccessTools.Field(typeof(GameCamera), "m_distance");

        /// <summary>
        /// A null prefab restores the saved maximum distance. Otherwise the span is the larger of
        /// the capsule height and diameter, times the prefab's Y scale and the form scale; below
        /// 3.5 the camera is left alone.
        /// </summary>
        private static void Camera(GameObject pf, float scale)
        {
            GameCamera c = GameCamera.instance;
            if (c == null) return;
            if (pf == null)
            {
                if (_camMax > 0f) { c.m_maxDistance = _camMax; _camMax = -1f; }
                return;
            }
            float span = 2f;
            CapsuleCollider cap = pf.GetComponent<CapsuleCollider>();
            if (cap != null) span = Mathf.Max(cap.height, cap.radius * 2f) * Mathf.Abs(pf.transform.localScale.y) * scale;
            if (span < 3.5f) return;
            // Saved only once, so chained large forms never store an already enlarged maximum as
            // the original.
            if (_camMax < 0f) _camMax = c.m_maxDistance;
            // Example: a span of 4.5 gives 4.5 × 2.2 + 2 = 11.9, kept between the original maximum
            // and 30.
            c.m_maxDistance = Mathf.Clamp(span * 2.2f + 2f, _camMax, 30f);
            try
            {
                // The current distance is raised toward span × 1.6 + 2 but never lowered, and
                // capped at the new maximum; a failure to reflect the field is ignored.
                F_CamDist.SetValue(c, Mathf.Clamp(span * 1.6f + 2f, (float)F_CamDist.GetValue(c), c.m_maxDistance));
            }
            catch { }
        }

        public static void End(Player p, bool fx)
        {
            Camera(null, 1f);
            if (_body != null) UnityEngine.Object.Destroy(_body);
            _body = null;
            _anim = null;
            // Speeds are restored only if a form was active and base speeds were captured, so
            // ending from the own shape or the guise leaves speeds as they are.
            if (Current != null && p != null && _baseRun > 0f)
            {
                p.m_runSpeed = _baseRun;
                p.m_walkSpeed = _baseWalk;
                p.m_speed = _baseSpeed;
            }
            Current = null;
            _baseSpeed = _baseWalk = _baseRun = -1f;
        }

        public static float DamageMult { get { return 1f; } }

        public static void Tick(Player p)
        {
            if (!Active || _anim == null) return;
            Rigidbody rb = F_Body.GetValue(p) as Rigidbody;
            // Flight keeps its own velocity; on foot the rigidbody's is used, or zero if none is
            // found.
            Vector3 vel = Plugin.Flying ? Flight.Vel : rb != null ? rb.linearVelocity : Vector3.zero;
            // Turned into player-local space, so z is forward motion and x is sideways.
            Vector3 local = Quaternion.Inverse(p.transform.rotation) * vel;
            // Forward speed is divided by the form's factor, floored at 0.5; a Hare (2) moving 8
            // forward feeds 4 to the blend.
            if (_params.Contains("forward_speed")) _anim.SetFloat("forward_speed", local.z / Mathf.Max(0.5f, Current.Speed));
            if (_params.Contains("sideway_speed")) _anim.SetFloat("sideway_speed", local.x);
            if (_params.Contains("turn_speed")) _anim.SetFloat("turn_speed", 0f);
            bool grounded = p.IsOnGround() && !Plugin.Flying;
            // A walking form that is not flying stays in the ground pose even while airborne.
            if (_params.Contains("onGround")) _anim.SetBool("onGround", grounded || !Current.Flies && !Plugin.Flying);
            if (_params.Contains("flying")) _anim.SetBool("flying", Plugin.Flying || (Current.Flies && !grounded));
            if (_params.Contains("inWater")) _anim.SetBool("inWater", p.InWater());
            Beast.Ambient(p, vel, grounded, Current.Scale);
            // Attacks are ignored while UI, the wheel or a running beast action is active; when
            // both buttons are held, the secondary attack wins.
            bool block = Plugin.UiBlocking() || Plugin.WheelOpen || Beast.Busy;
            if (!block)
            {
                if (ZInput.GetButton("SecondaryAttack")) Beast.Attack(p, true, Current);
                else if (ZInput.GetButton("Attack")) Beast.Attack(p, false, Current);
            }
        }
    }

    public static class Hide
    {
        private static readonly FieldInfo F_Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        /// <summary>
        /// Renderers of the player's normal visual that were turned off while shapeshifted.
        /// </summary>
        private static readonly List<Renderer> _vis = new List<Renderer>();
        /// <summary>
        /// Every renderer under the player that was turned off for invisibility, including the
        /// shape body, which is a child of the player.
        /// </summary>
        private static readonly List<Renderer> _all = new List<Renderer>();

        public static bool Invisible;
        private static float _rescan;
        /// <summary>
        /// Aura object whose renderers are cached in _auraR; the array is rebuilt when
        /// Ascension.Aura changes.
        /// </summary>
        private static GameObject _auraOf;
        private static Renderer[] _auraR = new Renderer[0];

        public static void LateTick(Player p)
        {
            if (p == null) return;
            // Rescans every 0.25 seconds, or at once when a mode has just come on and its list is
            // still empty.
            bool rescan = Time.time >= _rescan || Invisible && _all.Count == 0 || Shapeshift.Active && _vis.Count == 0;
            if (rescan) _rescan = Time.time + 0.25f;
            if (Invisible)
            {
                // Only renderers that are enabled get turned off and recorded, so turning back on
                // restores just those; renderers added later are caught on the next rescan.
                if (rescan)
                    foreach (Renderer r in p.GetComponentsInChildren<Renderer>())
                        if (r.enabled) { r.enabled = false; _all.Add(r); }
            }
            else if (_all.Count > 0)
            {
                // Null checks skip renderers destroyed meanwhile, such as a body removed by End.
                foreach (Renderer r in _all) if (r != null) r.enabled = true;
                _all.Clear();
            }
            Ascension.SetEyesVisible(!Plugin.Disguised && Plugin.GlowingEyes.Value);
            if (Ascension.Aura != null)
            {
                // The aura shows only in the own, visible, undisguised shape.
                bool want = !Shapeshift.Active && !Invisible && !Plugin.Disguised;
                if (Ascension.Aura != _auraOf) { _auraOf = Ascension.Aura; _auraR = _auraOf.GetComponentsInChildren<Renderer>(); }
                foreach (Renderer r in _auraR)
                    if (r != null && r.enabled != want) r.enabled = want;
            }
            GameObject vis = p.GetVisual();
            if (Shapeshift.Active && vis != null)
            {
                if (rescan)
                    foreach (Renderer r in vis.GetComponentsInChildren<Renderer>())
                        if (r.enabled) { r.enabled = false; _vis.Add(r); }
            }
            else if (_vis.Count > 0 && !Ascension.Hidden && !Invisible)
            {
                // Restoring waits while Ascension.Hidden or invisibility is on; the list is kept
                // until then.
                foreach (Renderer r in _vis) if (r != null) r.enabled = true;
                _vis.Clear();
            }
        }

        /// <summary>
        /// Flips invisibility and plays its effects. When turning on, it clears any MonsterAI
        /// target that is this player, so creatures already chasing lose the player; the patches
        /// below then keep them from finding the player again.
        /// </summary>
        public static void ToggleInvisible(Player p)
        {
            Invisible = !Invisible;
            Vector3 c = p.GetCenterPoint();
            ParticleSystem sys = Ascension.Particles(c, null, 0f, 0.8f, 2f, 1.5f, 1.2f, 0.4f, new Color(0.6f, 0.7f, 0.8f), Color.white, -0.4f);
            sys.Emit(300);
            UnityEngine.Object.Destroy(sys.gameObject, 2f);
            Fx.SpawnNamed(Fx.OdinFx, c);
            if (Invisible)
            {
                foreach (Character ch in Character.GetAllCharacters())
                {
                    MonsterAI ai = ch.GetComponent<MonsterAI>();
                    if (ai != null && F_Target != null && F_Target.GetValue(ai) as Character == p) F_Target.SetValue(ai, null);
                }
            }
            p.Message(MessageHud.MessageType.Center, Invisible ? "The Wanderer's cloak hides you" : "You step out of hiding");
        }
    }

    /// <summary>
    /// The parameter types select one CanSenseTarget overload for patching.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character), typeof(bool), typeof(bool))]
    internal static class Patch_InvisibleSense
    {
        /// <summary>
        /// Returning false skips the original method and reports the local player as not sensed; in
        /// every other case the original runs.
        /// </summary>
        private static bool Prefix(Character target, ref bool __result)
        {
            if (Hide.Invisible && target != null && target == Player.m_localPlayer) { __result = false; return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character))]
    internal static class Patch_InvisibleSee
    {
        /// <summary>
        /// Same rule for CanSeeTarget: while invisible, the local player is never seen.
        /// </summary>
        private static bool Prefix(Character target, ref bool __result)
        {
            if (Hide.Invisible && target != null && target == Player.m_localPlayer) { __result = false; return false; }
            return true;
        }
    }
}
