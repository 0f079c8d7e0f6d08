/*
 * Harmony patches and static helpers give the local player a set of god powers. Two patches free
 * the cursor and block player input while ConfigMenu is open, and a third caps or cancels incoming
 * damage. Draupnir hands out treasure, Earthshaper reshapes terrain on each tick while a power is
 * held, and Elements casts fire, ice, earth and poison attacks. Falling FireDrop objects call
 * Elements.Explode when they land. Cooldowns are static timestamps compared against Time.time, and
 * prefab lookups are cached in static fields once ZNetScene exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class Patch_MenuCursor
    {
        /// <summary>
        /// Runs after the game's own capture update, so it overrides the lock state that update
        /// just set.
        /// </summary>
        static void Postfix()
        {
            // When the menu is closed, the game's cursor state is left as it is.
            if (!ConfigMenu.Open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class Patch_MenuInput
    {
        static void Postfix(ref bool __result)
        {
            // Runs after the original method and overwrites its answer, so all player input is
            // ignored while the menu is open.
            if (ConfigMenu.Open) __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Patch_CannotDie
    {
        /// <summary>
        /// Runs before the original method, so any scaling of hit.m_damage here changes what the
        /// character actually receives.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            // Only the local player is affected, and only while Plugin.Mantle is set; every other
            // character takes damage normally.
            if (hit == null || __instance != Player.m_localPlayer || !Plugin.Mantle) return;
            if (Plugin.Health.Value == HealthMode.Mortal) return;
            // Modify(0f) multiplies every damage type in the hit by zero.
            if (Plugin.Health.Value == HealthMode.Invulnerable) { hit.m_damage.Modify(0f); return; }
            float dmg = hit.GetTotalDamage();
            float hp = __instance.GetHealth();
            // Scales the hit so roughly 1 HP survives. For example, with hp 50 and dmg 80 the
            // factor is 49/80 = 0.6125, so 49 damage lands. If hp is below 1, Max clamps the
            // factor to 0.
            if (dmg >= hp - 1f)
                hit.m_damage.Modify(dmg > 0 ? Mathf.Max(0f, hp - 1f) / dmg : 0f);
        }
    }

    // ------------------------------------------------------------------ godpowers

    public static class Draupnir
    {
        /// <summary>
        /// Earliest Time.time at which Use accepts another call, which gives a 1.5 s cooldown.
        /// </summary>
        static float _next;
        public static void Use(Player p)
        {
            if (p == null || Time.time < _next) return;
            _next = Time.time + 1.5f;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // Configured multiplier with a floor of 0.2, so every roll still yields something once
            // rounding allows.
            float amt = Mathf.Max(0.2f, Plugin.DraupnirAmount.Value);
            int coins = 0;
            // The integer Random.Range excludes its upper bound, so this rolls 2–4 rubies before
            // scaling. For example, a roll of 3 with amt 1.5 gives 4.5, which Mathf.RoundToInt
            // rounds to 4. The last argument is the per-item worth used when the prefab has no
            // value.
            coins += Give(p, inv, "Ruby", Mathf.RoundToInt(UnityEngine.Random.Range(2, 5) * amt), 20);
            coins += Give(p, inv, "AmberPearl", Mathf.RoundToInt(UnityEngine.Random.Range(3, 7) * amt), 10);
            coins += Give(p, inv, "Amber", Mathf.RoundToInt(UnityEngine.Random.Range(4, 9) * amt), 5);
            coins += Give(p, inv, "SilverNecklace", Mathf.RoundToInt(UnityEngine.Random.Range(1, 3) * amt), 30);

            Vector3 h = Combat.Hand(p);
            Vector3 at = p.transform.position;
            Combat.Gesture(p, "cheer");
            Fx.Init();
            Color gold = new Color(1f, 0.82f, 0.3f);
            Fx.Flash(h, gold, 6f, 12f, 0.6f);
            Fx.Ring(at, 2.5f, gold, 0.6f, 0.35f);
            // gold raining from the ring
            ParticleSystem coinsFx = Ascension.Particles(at + Vector3.up * 3.5f, null, 0f, 1.2f, 0f, 0.3f,
                1.4f, 0.12f, gold, new Color(1f, 0.95f, 0.75f), 1.2f);
            // A lighter burst is emitted when LightEffects is on.
            coinsFx.Emit(Plugin.LightEffects.Value ? 80 : 220);
            UnityEngine.Object.Destroy(coinsFx.gameObject, 2.5f);
            // Tries two coin sound prefabs in turn; if neither is found, the line below falls back
            // to the poof effect.
            GameObject sfx = ZNetScene.instance != null
                ? (ZNetScene.instance.GetPrefab("sfx_coins_placed") ?? ZNetScene.instance.GetPrefab("sfx_coins_destroyed")) : null;
            Fx.SpawnNamed(sfx ?? Fx.PoofFx, at);
            p.Message(MessageHud.MessageType.Center, "Draupnir drips gold: treasure worth about " + coins + " coins");
        }

        /// <summary>
        /// Adds count items of the named prefab and returns their estimated total value. It returns
        /// 0 if count is not positive, ObjectDB is missing or the prefab isn't found.
        /// </summary>
        static int Give(Player p, Inventory inv, string name, int count, int worth)
        {
            if (count <= 0 || ObjectDB.instance == null) return 0;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) return 0;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // The prefab's own value wins when it is positive; otherwise the caller's worth is
            // used.
            int value = drop != null && drop.m_itemData.m_shared.m_value > 0 ? drop.m_itemData.m_shared.m_value : worth;
            int left = count;
            while (left > 0)
            {
                // Splits the request into stacks no larger than the item's max stack size, and at
                // least 1. For example, count 7 with max stack 5 gives 5 and then 2.
                int stack = Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                // A null return from AddItem means the stack did not fit, so it is spawned in the
                // world one unit ahead and one unit up instead.
                if (inv.AddItem(name, stack, 1, 0, 0L, string.Empty, false, false) == null)
                {
                    // inventory full: drop it in front of you
                    GameObject go = UnityEngine.Object.Instantiate(prefab,
                        p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                    ItemDrop d = go.GetComponent<ItemDrop>();
                    if (d != null) d.SetStack(stack);
                }
                left -= stack;
            }
            // The value covers every item, including those dropped on the ground.
            return value * count;
        }
    }

    public static class Earthshaper
    {
        /// <summary>
        /// _nextMine and _nextSound are cooldown timestamps, and _levelY is the height Flatten
        /// keeps while sweeping. _lastLevel is the time of the last Flatten tick; it starts at -10
        /// so the first comparison passes.
        /// </summary>
        static float _nextMine, _nextSound, _levelY, _lastLevel = -10f;
        static GameObject _sDig, _sMine, _sHoe, _sSmooth;
        static bool _looked;
        static void Sounds()
        {
            // The lookup is retried only while ZNetScene is absent; once done it is never
            // repeated, even if some prefabs came back null.
            if (_looked || ZNetScene.instance == null) return;
            _looked = true;
            _sDig = ZNetScene.instance.GetPrefab("sfx_MudHit") ?? ZNetScene.instance.GetPrefab("sfx_build_hoe");
            _sMine = ZNetScene.instance.GetPrefab("sfx_pickaxe_hit") ?? ZNetScene.instance.GetPrefab("sfx_rock_hit");
            _sHoe = ZNetScene.instance.GetPrefab("sfx_build_hoe");
            _sSmooth = ZNetScene.instance.GetPrefab("sfx_build_cultivator") ?? _sHoe;
        }

        /// <summary>
        /// Called repeatedly while a shaping power is held, with first true on the initial tick.
        /// Nothing happens when Combat.Aim finds no point within 60 m.
        /// </summary>
        public static void Tick(Player p, Power mode, bool first)
        {
            Vector3 at; Collider col;
            if (!Combat.Aim(p, 60f, out at, out col)) return;
            Sounds();
            if (first || Time.time >= _nextSound)
            {
                _nextSound = Time.time + 0.35f;
                GameObject sfx = mode == Power.Dig ? _sDig : (mode == Power.Smooth ? _sSmooth : _sHoe);
                Fx.SpawnNamed(sfx, at);
            }
            float r = Mathf.Clamp(Plugin.ShapeRadius.Value, 1f, 12f);
            float s = Mathf.Clamp(Plugin.ShapeStrength.Value, 0.05f, 3f);
            // Quantizes the settings into the operation name. For example, r 3.0 and s 0.5 give
            // "dig_30_50", so settings that round alike share a name.
            int qr = Mathf.RoundToInt(r * 10f), qs = Mathf.RoundToInt(s * 100f);
            GameObject op = null;
            Vector3 opAt = at;

            switch (mode)
            {
                case Power.Dig:
                    op = Meteor.OpPrefab("dig_" + qr + "_" + qs, delegate(TerrainOp.Settings st)
                    {
                        // A negative raise delta lowers the ground, and the cleared area is
                        // painted as dirt.
                        st.m_raise = true; st.m_raiseRadius = r; st.m_raiseDelta = -s;
                        st.m_raisePower = 1f; st.m_paintCleared = true;
                        st.m_paintType = TerrainModifier.PaintType.Dirt;
                        st.m_paintRadius = r; st.m_paintStrength = 1f; st.m_paintExp = 1f;
                    });
                    // Object smashing runs at most every 0.4 s, however often Tick is called.
                    if (Time.time >= _nextMine)
                    {
                        _nextMine = Time.time + 0.4f;
                        // hitting something destructible that is not a creature plays the mining sound
                        bool rock = col != null && col.GetComponentInParent<IDestructible>() != null
                            && col.GetComponentInParent<Character>() == null;
                        if (rock) Fx.SpawnNamed(_sMine, at);
                        // The flag is set only around this smash and is cleared in finally, so an
                        // exception cannot leave it set.
                        Combat.Mining = true;
                        try { Combat.SmashObjects(p, at, Mathf.Min(r * 0.6f, 2.5f), 1500f, new HashSet<IDestructible>(), false); }
                        finally { Combat.Mining = false; }
                    }
                    break;
                case Power.Raise:
                    op = Meteor.OpPrefab("raise_" + qr + "_" + qs, delegate(TerrainOp.Settings st)
                    {
                        st.m_raise = true; st.m_raiseRadius = r; st.m_raiseDelta = s;
                        st.m_raisePower = 1f;
                    });
                    break;
                case Power.Flatten:
                    // The target height is re-sampled on the first tick or after a gap of more
                    // than 0.35 s. During a continuous sweep the height stays fixed, so all
                    // strokes level to one plane.
                    if (first || Time.time - _lastLevel > 0.35f)
                    {
                        // Uses the ground under the player when grounded or not flying, and
                        // otherwise the aimed point's height.
                        _levelY = p.IsOnGround() || !Plugin.Flying
                            ? Combat.Ground(p.transform.position).y : at.y;
                        p.Message(MessageHud.MessageType.TopLeft, "Leveling to " + _levelY.ToString("0.0") + " m (hold and sweep)");
                    }
                    _lastLevel = Time.time;
                    Vector3 lvAt = new Vector3(at.x, _levelY, at.z);
                    // Only the radius is in the name because leveling does not use strength;
                    // Smooth below works the same way.
                    op = Meteor.OpPrefab("levelflat_" + qr, delegate(TerrainOp.Settings st)
                    {
                        st.m_level = true; st.m_levelRadius = r; st.m_square = false;
                        st.m_paintCleared = false;
                    });
                    // The level operation is placed at the stored height rather than at the hit
                    // point, so the terrain is pulled toward _levelY.
                    opAt = lvAt;
                    Fx.Ring(lvAt + Vector3.up * 0.05f, r, new Color(1f, 0.8f, 0.4f), 0.15f, 0.06f);
                    break;
                case Power.Smooth:
                    op = Meteor.OpPrefab("smooth_" + qr, delegate(TerrainOp.Settings st)
                    {
                        st.m_smooth = true; st.m_smoothRadius = r; st.m_smoothPower = 3f;
                    });
                    break;
            }

            if (op != null)
            {
                Meteor.Place(op, opAt);
            }
            Vector3 hand = Combat.Hand(p);
            Color gold = new Color(1f, 0.8f, 0.4f);
            Fx.Bolt(hand, at, 0.08f, gold, 0.1f);
            ParticleSystem dust = Ascension.Particles(at + Vector3.up * 0.2f, null, 0f, r * 0.5f, 0f, 2f,
                0.7f, 0.5f, new Color(0.4f, 0.33f, 0.25f), new Color(0.6f, 0.52f, 0.4f), 0.8f);
            // Digging throws twice as much dust as the other modes.
            dust.Emit(mode == Power.Dig ? 40 : 20);
            UnityEngine.Object.Destroy(dust.gameObject, 1.5f);
        }
    }

    public static class Elements
    {
        public static readonly Color Fire = new Color(1f, 0.45f, 0.1f);
        public static readonly Color FireHot = new Color(1f, 0.85f, 0.35f);
        public static readonly Color Poison = new Color(0.4f, 1f, 0.2f);
        public static readonly Color Stone = new Color(0.5f, 0.45f, 0.4f);
        public static readonly Color Wind = new Color(0.85f, 0.9f, 0.95f);

        /// <summary>
        /// Per staff name, _items caches cloned item data and _proj caches the projectile prefab. A
        /// null item is stored too, so a missing staff is not looked up again.
        /// </summary>
        static readonly Dictionary<string, ItemDrop.ItemData> _items = new Dictionary<string, ItemDrop.ItemData>();
        static readonly Dictionary<string, GameObject> _proj = new Dictionary<string, GameObject>();
        static GameObject _fireSfx, _fireHit, _poisonFx;
        static ParticleSystem _breath;
        static float _breathSfx;

        static void Look()
        {
            // _fireSfx serves as the "already loaded" marker, so the lookup repeats until that
            // sound is found.
            if (_fireSfx != null || ZNetScene.instance == null) return;
            _fireSfx = ZNetScene.instance.GetPrefab("sfx_firestaff_launch");
            _fireHit = ZNetScene.instance.GetPrefab("fx_fireball_staff_explosion") ?? ZNetScene.instance.GetPrefab("vfx_FireballHit");
            _poisonFx = ZNetScene.instance.GetPrefab("vfx_blob_attack") ?? ZNetScene.instance.GetPrefab("fx_Puke");
        }

        // launch real projectiles through the game's own staff items
        static void Projectile(Player p, string staff, string fallback, Vector3 from, Vector3 dir, HitData hit, float minSpeed, float scale)
        {
            ItemDrop.ItemData it;
            GameObject proj;
            // On the first use of a staff name, its item data is cloned and given its drop prefab,
            // and the staff attack's projectile is chosen, with the named scene prefab as
            // fallback.
            if (!_items.TryGetValue(staff, out it))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(staff);
                it = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : null;
                if (it != null) it.m_dropPrefab = prefab;
                _items[staff] = it;
                proj = it != null && it.m_shared.m_attack != null ? it.m_shared.m_attack.m_attackProjectile : null;
                if (proj == null) proj = ZNetScene.instance.GetPrefab(fallback);
                _proj[staff] = proj;
            }
            proj = _proj[staff];
            if (proj == null) return;
            // The staff's projectile speed is used only if it beats minSpeed. For example, a staff
            // speed of 30 with a minimum of 45 gives 45.
            float speed = minSpeed;
            if (it != null && it.m_shared.m_attack != null)
                speed = Mathf.Max(minSpeed, it.m_shared.m_attack.m_projectileVel);
            GameObject go = UnityEngine.Object.Instantiate(proj, from, Quaternion.LookRotation(dir));
            if (scale != 1f) go.transform.localScale *= scale;
            IProjectile ip = go.GetComponent<IProjectile>();
            // The cloned item is passed along with the hit, and the owner is set as the shooter.
            if (ip != null) ip.Setup(p, dir.normalized * speed, 10f, hit, it, null);
        }

        /// <summary>
        /// Shots start 0.2 m above the hand. Aim's return value is ignored, so the direction relies
        /// on whatever point it writes out.
        /// </summary>
        static Vector3 AimDir(Player p, out Vector3 from, float range)
        {
            from = Combat.Hand(p) + Vector3.up * 0.2f;
            Vector3 at; Collider c;
            Combat.Aim(p, range, out at, out c);
            return (at - from).normalized;
        }

        static IEnumerable<Character> Foes(Player p, Vector3 at, float r)
        {
            // ToList takes a snapshot of the matching foes before callers start damaging them.
            return Character.GetAllCharacters()
                .Where(c => Combat.IsFoe(c, p) && Vector3.Distance(c.transform.position, at) <= r).ToList();
        }

        /// <summary>
        /// Coroutine: the glow follows the hand each frame for delay seconds, and the fireball is
        /// thrown only if the player still exists and is alive.
        /// </summary>
        public static IEnumerator ThrowFireball(Player p, float delay)
        {
            Look();
            // a glow gathers in the palm during the cast
            ParticleSystem glow = Ascension.Particles(Vector3.zero, null, 90f, 0.12f, 1f, 0.2f,
                0.35f, 0.25f, Fire, FireHot, -0.3f);
            Light l = glow.gameObject.AddComponent<Light>();
            l.color = Fire; l.intensity = 2.5f; l.range = 4f; l.shadows = LightShadows.None;
            float t = 0f;
            while (t < delay && p != null) { t += Time.deltaTime; glow.transform.position = Combat.Hand(p); yield return null; }
            glow.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(glow.gameObject, 0.6f);
            if (p == null || p.IsDead()) yield break;
            Fireball(p);
        }

        public static void Fireball(Player p)
        {
            Look();
            // Aims up to 150 m; the hit carries fire damage plus 40 % as blunt damage.
            Vector3 from; Vector3 dir = AimDir(p, out from, 150f);
            HitData hit = Combat.Hit(p, from, dir);
            hit.m_damage.m_fire = Plugin.FireDamage.Value;
            hit.m_damage.m_blunt = Plugin.FireDamage.Value * 0.4f;
            hit.m_pushForce = 60f; hit.m_staggerMultiplier = 3f;
            Projectile(p, "StaffFireball", "staff_fireball_projectile", from, dir, hit, 45f, 2f);
            Fx.SpawnNamed(_fireSfx, from);
            Fx.Flash(from, Fire, 5f, 8f, 0.2f);
        }

        /// <summary>
        /// Called each frame with held; a false value tears the effect down. The flame cone is
        /// built once and then reused until StopBreath clears it.
        /// </summary>
        public static void Breath(Player p, bool held)
        {
            if (!held) { StopBreath(); return; }
            Look();
            Vector3 from; Vector3 dir = AimDir(p, out from, 30f);
            if (_breath == null)
            {
                // a cone of flame that scorches everything before it
                _breath = Ascension.Particles(Vector3.zero, null, 450f, 0.15f, 0f, 0f,
                    0.6f, 0.9f, Fire, FireHot, -0.6f);
                var sh = _breath.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 14f; sh.radius = 0.1f;
                var m = _breath.main; m.startSpeed = new ParticleSystem.MinMaxCurve(16f, 22f);
                var vol = _breath.velocityOverLifetime; vol.enabled = false;
                var sol = _breath.sizeOverLifetime; sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 2.5f));
                Light l = _breath.gameObject.AddComponent<Light>();
                l.color = Fire; l.intensity = 4f; l.range = 10f;
            }
            _breath.transform.position = from;
            _breath.transform.rotation = Quaternion.LookRotation(dir);
            // Limits the fire sound to one every 0.5 s.
            if (Time.time > _breathSfx) { _breathSfx = Time.time + 0.5f; Fx.SpawnNamed(_fireSfx, from); }
            float reach = Plugin.BreathRange.Value;
            foreach (Character c in Foes(p, from, reach))
            {
                Vector3 to = c.GetCenterPoint() - from;
                // Only foes within 22° of the aim direction and inside BreathRange are hit. Each
                // call deals 12 % of FireDamage.
                if (Vector3.Angle(dir, to) > 22f) continue;
                HitData hit = Combat.Hit(p, c.GetCenterPoint(), dir);
                hit.m_damage.m_fire = Plugin.FireDamage.Value * 0.12f;
                hit.m_pushForce = 2f;
                Combat.Damage(c, hit);
            }
            // Objects are smashed at 60 % of the reach, within a 2 m radius.
            Combat.SmashObjects(p, from + dir * reach * 0.6f, 2f, 30f);
        }

        public static void StopBreath()
        {
            if (_breath == null) return;
            // Stops emitting but lets live particles fade, then destroys the object after 1.5 s.
            // Clearing _breath makes the next Breath build a new cone.
            _breath.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(_breath.gameObject, 1.5f);
            _breath = null;
        }

        /// <summary>
        /// Deals one knockback burst to foes in radius, then leaves a Field that burns for 6 s at 8
        /// % of FireDamage.
        /// </summary>
        public static void RingOfFire(Player p)
        {
            Look();
            Vector3 at = p.transform.position;
            float r = Plugin.FireRingRadius.Value;
            Fx.Ring(at, r, Fire, 0.6f, 1.5f);
            Fx.Ring(at, r * 0.7f, FireHot, 0.5f, 0.8f);
            Fx.Flash(at + Vector3.up, Fire, 10f, r * 2f, 0.8f);
            Fx.SpawnNamed(_fireHit, at);
            Fx.SpawnNamed(_fireSfx, at);
            Fx.Shake(at, 2f);
            ParticleSystem flamesPop = Ascension.Particles(at + Vector3.up * 0.5f, null, 0f, 1f, 0f,
                16f, 0.8f, 1.2f, Fire, FireHot, -0.3f);
            flamesPop.Emit(900);
            UnityEngine.Object.Destroy(flamesPop.gameObject, 2f);
            foreach (Character c in Foes(p, at, r))
            {
                // The push direction is horizontal plus lift. A foe standing exactly at the centre
                // gets a zero horizontal part, so it is pushed straight up.
                Vector3 away = (c.transform.position - at); away.y = 0f;
                HitData hit = Combat.Hit(p, c.GetCenterPoint(), away.normalized + Vector3.up * 0.4f);
                hit.m_damage.m_fire = Plugin.FireDamage.Value * 0.6f;
                hit.m_pushForce = 80f; hit.m_staggerMultiplier = 4f;
                Combat.Damage(c, hit);
            }
            // a wall of flame that stays and burns
            GameObject fld = new GameObject("Allfather_firefield");
            fld.transform.position = at;
            Field f = fld.AddComponent<Field>();
            f.Owner = p; f.Radius = r; f.Life = 6f; f.Fire = Plugin.FireDamage.Value * 0.08f;
            f.Color1 = Fire; f.Color2 = FireHot; f.Ring = true;
        }

        public static void FireRain(Player p)
        {
            Look();
            Vector3 at; Collider c;
            Combat.Aim(p, 150f, out at, out c);
            // The aimed point is snapped to the ground before the rain coroutine starts on the
            // plugin instance.
            at = Combat.Ground(at);
            Plugin.Instance.StartCoroutine(Rain(p, at));
            p.Message(MessageHud.MessageType.Center, "Muspelheim's fire falls");
        }

        /// <summary>
        /// Spawns 18 drops, each aimed within ±12 m of the target. Each starts 70 m up with up to
        /// 15 m of horizontal offset, and they are spaced 0.06–0.16 s apart.
        /// </summary>
        static IEnumerator Rain(Player p, Vector3 at)
        {
            for (int i = 0; i < 18; i++)
            {
                Vector3 spot = at + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * 12f;
                Vector3 hitAt = Combat.Ground(spot);
                GameObject go = new GameObject("Allfather_firedrop");
                go.transform.position = hitAt + Vector3.up * 70f + new Vector3(UnityEngine.Random.Range(-15f, 15f), 0, UnityEngine.Random.Range(-15f, 15f));
                FireDrop d = go.AddComponent<FireDrop>();
                d.Owner = p;
                d.Target = hitAt;
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.06f, 0.16f));
            }
        }

        /// <summary>
        /// The visuals always play; damage is applied only when p is non-null, and the object blast
        /// uses 60 % of the radius.
        /// </summary>
        public static void Explode(Player p, Vector3 at, float dmg, float r)
        {
            Fx.SpawnNamed(_fireHit, at);
            Fx.Flash(at + Vector3.up, Fire, 8f, 15f, 0.4f);
            ParticleSystem burst = Ascension.Particles(at + Vector3.up * 0.5f, null, 0f, 0.6f, 0f,
                9f, 0.7f, 0.9f, Fire, FireHot, -0.2f);
            burst.Emit(250);
            UnityEngine.Object.Destroy(burst.gameObject, 2f);
            Fx.Shake(at, 1.5f);
            if (p == null) return;
            foreach (Character c in Foes(p, at, r))
            {
                Vector3 away = (c.transform.position - at); away.y = 0f;
                HitData hit = Combat.Hit(p, c.GetCenterPoint(), away.normalized + Vector3.up * 0.5f);
                hit.m_damage.m_fire = dmg;
                hit.m_damage.m_blunt = dmg * 0.3f;
                hit.m_pushForce = 40f; hit.m_staggerMultiplier = 2f;
                Combat.Damage(c, hit);
            }
            Combat.Blast(p, at, r * 0.6f, dmg);
        }

        public static void IceBarrage(Player p)
        {
            Vector3 from; Vector3 dir = AimDir(p, out from, 120f);
            // Adds a small random spread so repeated shots fan out slightly.
            dir = (dir + UnityEngine.Random.insideUnitSphere * 0.04f).normalized;
            HitData hit = Combat.Hit(p, from, dir);
            hit.m_damage.m_frost = Plugin.IceDamage.Value;
            hit.m_damage.m_pierce = Plugin.IceDamage.Value * 0.5f;
            hit.m_pushForce = 5f;
            Projectile(p, "StaffIceShards", "staff_iceshard_projectile", from, dir, hit, 60f, 1.3f);
        }

        public static void Earthquake(Player p)
        {
            Plugin.Instance.StartCoroutine(Quake(p));
        }

        /// <summary>
        /// Three waves at a third, two thirds and all of QuakeRadius, 0.3 s apart. For example, R
        /// 30 gives rings at 10, 20 and 30 m. Each wave hits every foe inside its radius for a
        /// third of QuakeDamage, so foes near the centre take all three waves.
        /// </summary>
        static IEnumerator Quake(Player p)
        {
            Vector3 c0 = p.transform.position;
            float R = Plugin.QuakeRadius.Value;
            Fx.SpawnNamed(Fx.ExplosionSfx, c0);
            for (int wave = 1; wave <= 3; wave++)
            {
                float r = R * wave / 3f;
                Fx.Ring(c0, r, Stone, 0.6f, 1.4f);
                Fx.SpawnNamed(Fx.DustFx, c0 + UnityEngine.Random.insideUnitSphere * r * 0.5f);
                Fx.Shake(c0, 6f);
                // Each wave raises more spikes: 12, 18 and then 24.
                int n = 6 + wave * 6;
                for (int i = 0; i < n; i++)
                {
                    // Spikes are spread evenly around the ring, each with up to half a slot of
                    // angular jitter.
                    float a = (i + UnityEngine.Random.value * 0.5f) / n * Mathf.PI * 2f;
                    Vector3 pos = Combat.Ground(c0 + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (r + UnityEngine.Random.Range(-1.5f, 1.5f)));
                    IceSpike.Make(pos, (pos - c0).normalized, UnityEngine.Random.Range(1.4f, 2.4f), new Color(0.35f, 0.28f, 0.22f), 2.5f);
                }
                ParticleSystem dust = Ascension.Particles(c0 + Vector3.up * 0.3f, null, 0f, r, 0f, 2f,
                    1.6f, 1.4f, new Color(0.35f, 0.3f, 0.25f), new Color(0.55f, 0.5f, 0.42f), -0.1f);
                dust.Emit(300 * wave);
                UnityEngine.Object.Destroy(dust.gameObject, 3f);
                foreach (Character e in Foes(p, c0, r))
                {
                    Vector3 away = e.transform.position - c0; away.y = 0f;
                    HitData hit = Combat.Hit(p, e.GetCenterPoint(), away.normalized + Vector3.up * 1.2f);
                    hit.m_damage.m_blunt = Plugin.QuakeDamage.Value / 3f;
                    hit.m_pushForce = 60f; hit.m_staggerMultiplier = 10f;
                    Combat.Damage(e, hit);
                }
                Combat.Blast(p, c0, r, Plugin.QuakeDamage.Value / 3f);
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// Leaves a poison Field 9 m wide in radius that lasts 8 s at the aimed ground point.
        /// </summary>
        public static void Miasma(Player p)
        {
            Vector3 at; Collider c;
            Combat.Aim(p, 80f, out at, out c);
            at = Combat.Ground(at);
            GameObject go = new GameObject("Allfather_miasma");
            go.transform.position = at;
            Field f = go.AddComponent<Field>();
            f.Owner = p; f.Radius = 9f; f.Life = 8f;
            f.Poison = Plugin.PoisonDamage.Value; f.Color1 = Poison; f.Color2 = new Color(0.15f, 0.4f, 0.1f);
            Fx.SpawnNamed(_poisonFx, at);
            Fx.Flash(at + Vector3.up, Poison, 5f, 15f, 0.6f);
        }
    }

    /// <summary>
    /// Moves straight toward Target at 70 m/s and explodes on arrival for half of FireDamage within
    /// 4.5 m.
    /// </summary>
    public class FireDrop : MonoBehaviour
    {
        public Player Owner;
        public Vector3 Target;
        void Start()
        {
            TrailRenderer tr = gameObject.AddComponent<TrailRenderer>();
            tr.material = Fx.Mat(Color.white);
            tr.time = 0.5f; tr.startWidth = 1.2f; tr.endWidth = 0f;
            tr.startColor = new Color(1f, 0.7f, 0.3f, 1f); tr.endColor = new Color(0.6f, 0.1f, 0f, 0f);
            Light l = gameObject.AddComponent<Light>();
            l.color = Elements.Fire; l.intensity = 4f; l.range = 15f;
            Ascension.Particles(Vector3.zero, transform, 120f, 0.5f, 0f, 0.2f, 0.4f, 1f, Elements.Fire, Elements.FireHot, 0f);
        }
        void Update()
        {
            Vector3 to = Target - transform.position;
            float step = 70f * Time.deltaTime;
            // Arrives when the remaining distance fits in this frame's step, so the drop never
            // overshoots Target.
            if (to.magnitude <= step)
            {
                // If Owner is null, Explode still shows its effects but skips damage.
                Elements.Explode(Owner, Target, Plugin.FireDamage.Value * 0.5f, 4.5f);
                Destroy(gameObject);
            }
            else transform.position += to.normalized * step;
        }
    }
}
