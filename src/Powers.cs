/*
 * Turns a selected power and the caller's down and held flags into casts for one player. Tick is
 * the single entry point: it makes sure vanilla attack animation names are cached, then switches
 * on the power and gates most casts behind a cooldown timestamp compared against Time.time.
 * Several powers share one timestamp, so firing one also blocks its siblings. Slam and SlamLand
 * defer an effect until a sledge strike lands; HammerTick keeps press timing across calls to tell
 * a tap from a charge. The Raven component animates the two birds that the Ravens cast spawns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    public static class Powers
    {
        /// <summary>
        /// Each field holds the Time.time at which its power may fire again; all start at 0, so
        /// every power is ready on first use. Some are shared by several powers, as the cases in
        /// Tick show.
        /// </summary>
        private static float _nextBlast, _nextShape, _nextFire, _nextIce, _nextEarth, _nextLoki, _nextInvis;
        private static float _nextFenrir, _nextSwarm, _nextMeteor, _nextThunderblood, _nextLightning, _nextGungnir;
        private static float _nextStorm, _nextFrost, _nextSummon, _nextBifrost, _nextRavens;

        // Attack animations borrowed from vanilla items, looked up once the ObjectDB is ready.
        private static string _spearAnim = null, _staffAnim = null, _throwAnim = null, _slamAnim = null;
        /// <summary>
        /// Set once ObjectDB exists and before the scan, so the lookup runs only once; any
        /// animation not found then stays null for the session.
        /// </summary>
        private static bool _animsLooked = false;

        /// <summary>
        /// Time.time is scaled game time, so cooldowns stop counting while the game's time scale is
        /// zero.
        /// </summary>
        private static float Now { get { return Time.time; } }

        private static void LookUpAnims()
        {
            // Until ObjectDB.instance exists this returns without setting the flag, so later calls
            // try again.
            if (_animsLooked || ObjectDB.instance == null) return;
            _animsLooked = true;
            GameObject spear = Gungnir.FindSpearPrefab();
            if (spear != null)
            {
                var s = spear.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Prefers the spear's secondary attack animation, then its primary one, and leaves
                // null when the prefab has neither.
                _spearAnim = (s.m_secondaryAttack != null && !string.IsNullOrEmpty(s.m_secondaryAttack.m_attackAnimation))
                    ? s.m_secondaryAttack.m_attackAnimation
                    : (s.m_attack != null ? s.m_attack.m_attackAnimation : null);
            }
            // Every ElementalMagic item with a primary animation overwrites _staffAnim, and the
            // scan stops at the first whose prefab name contains "lightning"; without such an item
            // the last match in m_items order wins.
            foreach (GameObject gobj in ObjectDB.instance.m_items)
            {
                if (gobj == null) continue;
                var d = gobj.GetComponent<ItemDrop>();
                if (d == null) continue;
                var s = d.m_itemData.m_shared;
                if (s.m_skillType != Skills.SkillType.ElementalMagic) continue;
                if (s.m_attack != null && !string.IsNullOrEmpty(s.m_attack.m_attackAnimation))
                {
                    _staffAnim = s.m_attack.m_attackAnimation;
                    if (gobj.name.ToLower().Contains("lightning")) break;
                }
            }
            // Bombs are tried in list order and the first with a non-empty attack animation wins;
            // the sledge list below works the same way.
            string[] bombs = { "BombOoze", "BombBile", "BombSmoke", "BombLava" };
            foreach (string b in bombs)
            {
                GameObject bp = ObjectDB.instance.GetItemPrefab(b);
                var a = bp != null ? bp.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack : null;
                if (a != null && !string.IsNullOrEmpty(a.m_attackAnimation)) { _throwAnim = a.m_attackAnimation; break; }
            }
            string[] maces = { "SledgeIron", "SledgeStagbreaker", "SledgeDemolisher" };
            foreach (string m in maces)
            {
                GameObject mp = ObjectDB.instance.GetItemPrefab(m);
                var a = mp != null ? mp.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack : null;
                if (a != null && !string.IsNullOrEmpty(a.m_attackAnimation)) { _slamAnim = a.m_attackAnimation; break; }
            }
            // Logs the resolved names so a null (empty in the log) animation is visible.
            Plugin.Log.LogInfo("Anims: throw='" + _throwAnim + "' slam='" + _slamAnim + "'");
            Plugin.Log.LogInfo("Anims: spear='" + _spearAnim + "' staff='" + _staffAnim + "'");
        }

        /// <summary>
        /// Dispatches one call for the chosen power. Cases that check down fire once per press;
        /// cases that check held keep firing at their own interval while the input stays held.
        /// </summary>
        public static void Tick(Player p, Power power, bool down, bool held)
        {
            LookUpAnims();
            switch (power)
            {
                case Power.Lightning:
                    // HoldPoint runs on every held call, but bolts only every LightningInterval
                    // seconds; down is passed as first, so the thunder sound plays only for the
                    // bolt fired on the press itself.
                    if (held) Combat.HoldPoint(p, 60f);
                    if (held && Now >= _nextLightning)
                    {
                        _nextLightning = Now + Plugin.LightningInterval.Value;
                        ChainLightning(p, down);
                    }
                    break;

                case Power.Mjolnir:
                    HammerTick(p, down, held);
                    break;

                case Power.Grip:
                    Grip.Tick(p, down, held);
                    break;

                case Power.Trial:
                    if (down)
                    {
                        // The reach-up pose plays only when no trial is running; Trial.Use is
                        // called either way.
                        if (!Trial.Active) FlightPose.ReachUp(0.6f);
                        Trial.Use(p);
                    }
                    break;

                case Power.Challenge:
                    if (down) ChallengeOdin.Begin(p);
                    break;

                // The One Above All's Radiance and Dominion.
                case Power.LetThereBeLight: if (down) Supreme.LetThereBeLight(p); break;
                // Sunbeam and Starfall get the held flag on every call, including false, so they
                // see the release themselves.
                case Power.Sunbeam: Supreme.Sunbeam(p, held); break;
                case Power.Starfall: Supreme.Starfall(p, held); break;
                case Power.EventHorizon: if (down) Supreme.EventHorizon(p); break;
                case Power.Unmake: if (down) Supreme.Unmake(p); break;
                case Power.Supernova: if (down) Supreme.Supernova(p); break;
                case Power.FinalJudgement: if (down) Supreme.Judgement(p); break;
                case Power.Benediction: if (down) Supreme.Benediction(p); break;
                case Power.Omnipresence: if (down) Supreme.Omnipresence(p); break;
                case Power.Rewrite: if (down) Supreme.Rewrite(p); break;
                case Power.EternalDawn: if (down) Supreme.EternalDawn(p); break;
                case Power.HaloOfBlades: if (down) Supreme.HaloOfBlades(p); break;
                case Power.Usurp: if (down) Usurp.Begin(p); break;

                case Power.Draupnir:
                    if (down) Draupnir.Use(p);
                    break;

                case Power.Decree:
                    if (down) Judgements.Decree(p);
                    break;

                case Power.Valhalla:
                    if (down) Valhalla.Use(p);
                    break;

                case Power.RestoreHall:
                    if (down) Castle.Restore(p);
                    break;

                case Power.ValknutBlast:
                    // ValknutBlast uses a fixed 2 second cooldown rather than a configured one.
                    if (down && Now >= _nextBlast) { _nextBlast = Now + 2f; Judgements.Blast(p); }
                    break;

                case Power.Gungnir:
                    if (down && Now >= _nextGungnir)
                    {
                        _nextGungnir = Now + Plugin.GungnirCooldown.Value;
                        Combat.Anim(p, _spearAnim);
                        Gungnir.Throw(p);
                    }
                    break;
                case Power.Storm:
                    if (down && Now >= _nextStorm)
                    {
                        _nextStorm = Now + Plugin.StormCooldown.Value;
                        Combat.Anim(p, _staffAnim);
                        // The staff pose plays at once; the strikes follow from the Storm
                        // coroutine, which runs on the plugin's MonoBehaviour.
                        Plugin.Instance.StartCoroutine(Storm(p));
                    }
                    break;
                case Power.Fimbulwinter:
                    if (down && Now >= _nextFrost)
                    {
                        _nextFrost = Now + Plugin.FrostCooldown.Value;
                        // The cooldown starts at the press even though the cast itself is handed
                        // to Combat.ReachThen.
                        Combat.ReachThen(p, 0.5f, delegate { Fimbulwinter(p); });
                    }
                    break;
                case Power.Wolves:
                    // Wolves and Einherjar share _nextSummon, so calling either blocks the other
                    // for SummonCooldown seconds.
                    if (down && Now >= _nextSummon)
                    {
                        _nextSummon = Now + Plugin.SummonCooldown.Value;
                        Combat.ReachThen(p, 0.6f, delegate
                        {
                            Summons.Summon(p, Plugin.WolfPrefab.Value, "Wolf", Plugin.WolfCount.Value,
                                Plugin.WolfLevel.Value, "The wolves of Valhalla answer", Summons.Look.Valhalla);
                        });
                    }
                    break;
                case Power.Einherjar:
                    if (down && Now >= _nextSummon)
                    {
                        _nextSummon = Now + Plugin.SummonCooldown.Value;
                        Combat.ReachThen(p, 0.6f, delegate
                        {
                            Summons.Summon(p, Plugin.EinherjarPrefab.Value, "Draugr_Elite",
                                Plugin.EinherjarCount.Value, Plugin.EinherjarLevel.Value,
                                "The Einherjar descend from Valhalla");
                        });
                    }
                    break;
                case Power.Bifrost:
                    if (down && Now >= _nextBifrost)
                    {
                        _nextBifrost = Now + Plugin.BifrostCooldown.Value;
                        Bifrost(p);
                    }
                    break;
                case Power.Thunderblood:
                    // Fires on held rather than down, repeating every ThunderbloodCooldown seconds
                    // while held; down tells Thunderblood.Fire whether this is the press.
                    if (held && Now >= _nextThunderblood)
                    {
                        _nextThunderblood = Now + Plugin.ThunderbloodCooldown.Value;
                        Thunderblood.Fire(p, down);
                    }
                    break;
                case Power.Meteor:
                    if (down && Now >= _nextMeteor)
                    {
                        _nextMeteor = Now + Plugin.MeteorCooldown.Value;
                        Combat.PointThen(p, 200f, delegate { Meteor.Call(p); });
                    }
                    break;
                case Power.RavenSwarm:
                    if (down && Now >= _nextSwarm)
                    {
                        _nextSwarm = Now + Plugin.RavenSwarmCooldown.Value;
                        Combat.PointThen(p, 80f, delegate { RavenSwarm.Cast(p); });
                    }
                    break;
                case Power.Fenrir:
                    if (down && Now >= _nextFenrir)
                    {
                        // A 0.6 second gap only keeps one press from toggling the steed twice.
                        _nextFenrir = Now + 0.6f;
                        Steed.Use(p);
                    }
                    break;
                case Power.Fireball:
                    // Fireball, RingOfFire and FireRain all share _nextFire: a ring or rain blocks
                    // fireballs for 1.5 seconds, and a fireball blocks them for 0.5.
                    if (held && Now >= _nextFire)
                    {
                        _nextFire = Now + 0.5f;
                        // Falls back from the bomb throw pose to the spear pose, then the staff
                        // pose, whichever was found.
                        Combat.Anim(p, _throwAnim ?? _spearAnim ?? _staffAnim);
                        Plugin.Instance.StartCoroutine(Elements.ThrowFireball(p, 0.1f));
                    }
                    break;
                case Power.FireBreath:
                    // Fire breath has no cooldown and runs on every held call, so its rate is the
                    // caller's rate.
                    if (held)
                    {
                        Combat.HoldPoint(p, 30f);
                        Elements.Breath(p, true);
                    }
                    break;
                case Power.RingOfFire:
                    if (down && Now >= _nextFire)
                    {
                        _nextFire = Now + 1.5f;
                        Slam(p, delegate { Elements.RingOfFire(p); });
                    }
                    break;
                case Power.FireRain:
                    if (down && Now >= _nextFire)
                    {
                        _nextFire = Now + 1.5f;
                        Combat.PointThen(p, 150f, delegate { Elements.FireRain(p); });
                    }
                    break;
                case Power.IceBarrage:
                    if (held) Combat.HoldPoint(p, 60f);
                    // At a 0.07 second gap and 60 calls a second, a shot fires every fifth call
                    // (0.083 s), about 12 shots a second; the gap only caps the rate, it never
                    // adds shots.
                    if (held && Now >= _nextIce) { _nextIce = Now + 0.07f; Elements.IceBarrage(p); }
                    break;
                case Power.Earthquake:
                    // Earthquake, Miasma and Vines share _nextEarth with gaps of 1.5, 1 and 1.2
                    // seconds.
                    if (down && Now >= _nextEarth) { _nextEarth = Now + 1.5f; Slam(p, delegate { Elements.Earthquake(p); }); }
                    break;
                case Power.Miasma:
                    if (down && Now >= _nextEarth) { _nextEarth = Now + 1f; Combat.Anim(p, _staffAnim); Elements.Miasma(p); }
                    break;
                case Power.Vines:
                    if (down && Now >= _nextEarth) { _nextEarth = Now + 1.2f; Combat.Anim(p, _staffAnim); Vines.Cast(p); }
                    break;
                case Power.Dig: case Power.Raise: case Power.Flatten: case Power.Smooth:
                    if (held) Combat.HoldPoint(p, 40f);
                    if (held && Now >= _nextShape)
                    {
                        // Flatten repeats every 0.06 seconds, twice as often as Dig, Raise and
                        // Smooth at 0.12.
                        _nextShape = Now + (power == Power.Flatten ? 0.06f : 0.12f);
                        Earthshaper.Tick(p, power, down);
                    }
                    break;
                case Power.Command:
                    // Command and Valknut use _nextShape too, so a cast of either pauses the
                    // terrain tools for 0.5 seconds and the other way round.
                    if (down && Now >= _nextShape)
                    {
                        _nextShape = Now + 0.5f;
                        Combat.PointThen(p, 80f, delegate { Judgements.Command(p); });
                    }
                    break;
                case Power.Valknut:
                    if (down && Now >= _nextShape)
                    {
                        _nextShape = Now + 0.5f;
                        Combat.PointThen(p, 120f, delegate { Judgements.Valknut(p); });
                    }
                    break;
                case Power.Huginn:
                    if (down)
                    {
                        // Huginn has no cooldown: every press toggles the companion raven.
                        FlightPose.ReachUp(0.45f);
                        CompanionRaven.Toggle(p);
                    }
                    break;
                case Power.Invisibility:
                    if (down && Now >= _nextInvis) { _nextInvis = Now + 0.5f; Hide.ToggleInvisible(p); }
                    break;
                case Power.Loki:
                    if (down && Now >= _nextLoki)
                    {
                        _nextLoki = Now + 0.5f;
                        Combat.PointThen(p, 80f, delegate { Loki.Cast(p); });
                    }
                    break;
                case Power.Dismiss:
                    if (down)
                    {
                        Combat.Gesture(p, "wave");
                        // Counts dismissed summons plus one for an active steed; the message only
                        // says whether that count is above zero.
                        int n = Summons.DismissAll();
                        if (Steed.Active) { Steed.Dismiss(); n++; }
                        p.Message(MessageHud.MessageType.Center,
                            n > 0 ? "Your summons return to Valhalla" : "No summons to send home");
                    }
                    break;
                case Power.Ravens:
                    if (down && Now >= _nextRavens)
                    {
                        _nextRavens = Now + Plugin.RavenCooldown.Value;
                        Combat.ReachThen(p, 0.5f, delegate { Ravens(p); });
                    }
                    break;
            }
        }

        // Plays the sledge slam and fires the effect when its strike lands; without a usable slam
        // pose the staff cast plays and the effect fires at once.
        private static void Slam(Player p, System.Action then)
        {
            // Falls back to the staff pose and an immediate effect when no sledge animation was
            // found, while flying, during another attack, or while InForm is set.
            if (string.IsNullOrEmpty(_slamAnim) || Plugin.Flying || p.InAttack() || Plugin.InForm)
            {
                Combat.Anim(p, _staffAnim);
                then();
                return;
            }
            // Faces the aim before the pose starts; the effect waits in SlamLand for the strike
            // time.
            Combat.FaceAim(p);
            Combat.Anim(p, _slamAnim);
            Plugin.Instance.StartCoroutine(SlamLand(p, then));
        }

        // When the sledge's strike lands, in seconds from the start of the pose (the clip's own
        // event); falls back to 0.55s.
        private static float _slamHit = -1f;
        private static System.Collections.IEnumerator SlamLand(Player p, System.Action then)
        {
            yield return new UnityEngine.WaitForSeconds(SlamHit(p));
            // Unity's null check also catches a destroyed player; a dead player gets no effect
            // either.
            if (p == null || p.IsDead()) yield break;
            // A throw from the effect is logged as a warning and does not stop the coroutine
            // system.
            try { then(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Slam: " + e.Message); }
        }
        /// <summary>
        /// Reads the strike time from the player's animator: the first clip whose name contains
        /// "sledge" and has an OnAttackTrigger or Hit event gives that event's time, clamped to 0.2
        /// to 1.2 seconds (an event at 0.1 s yields 0.2).
        /// </summary>
        private static float SlamHit(Player p)
        {
            if (_slamHit > 0f) return _slamHit;
            // The 0.55 default is stored before the search, so even when nothing is found or the
            // search throws, the value is positive and the search never repeats.
            _slamHit = 0.55f;
            try
            {
                Animator anim = p.GetComponentInChildren<Animator>();
                AnimationClip[] clips = anim != null && anim.runtimeAnimatorController != null
                    ? anim.runtimeAnimatorController.animationClips : new AnimationClip[0];
                foreach (AnimationClip c in clips)
                {
                    if (c == null || !c.name.ToLower().Contains("sledge")) continue;
                    AnimationEvent hitEvent = c.events.FirstOrDefault(e => e.functionName == "OnAttackTrigger" || e.functionName == "Hit");
                    if (hitEvent != null)
                    {
                        _slamHit = Mathf.Clamp(hitEvent.time, 0.2f, 1.2f);
                        break;
                    }
                }
                Plugin.Log.LogInfo("Anims: slam lands at " + _slamHit.ToString("0.00") + "s");
            }
            catch { }
            return _slamHit;
        }

        /// <summary>
        /// Picks the first target from the aimed collider if it belongs to a foe, else from
        /// Combat.TargetInCone; with no target the bolt goes to the aim point and only smashes
        /// objects within 1.5 units.
        /// </summary>
        private static void ChainLightning(Player p, bool first)
        {
            Vector3 hand = Combat.Hand(p);
            Vector3 aim; Collider col;
            Combat.Aim(p, 60f, out aim, out col);
            Character first_target = null;
            if (col != null)
            {
                Character hit = col.GetComponentInParent<Character>();
                if (Combat.IsFoe(hit, p)) first_target = hit;
            }
            if (first_target == null) first_target = Combat.TargetInCone(p, 60f, 7f);
            float dmg = Plugin.LightningDamage.Value;

            if (first_target == null)
            {
                Fx.Bolt(hand, aim, 0.35f, Fx.BoltColor, 0.12f);
                Fx.Flash(aim, Fx.BoltColor, 4f, 10f, 0.15f);
                Combat.SmashObjects(p, aim, 1.5f, dmg);
                // first is the down flag from Tick, so the thunder sound plays only on the initial
                // press, not on the repeats while held.
                if (first) Fx.SpawnNamed(Fx.ThunderSfx, aim);
                return;
            }

            // Every struck character is recorded so the chain never hits the same foe twice.
            HashSet<Character> struck = new HashSet<Character>();
            Character cur = first_target;
            Vector3 from = hand;
            // Runs up to LightningChains + 1 links: with LightningChains at 3, four foes can be
            // hit, and the chain ends early when no next foe is found.
            for (int i = 0; i <= Plugin.LightningChains.Value && cur != null; i++)
            {
                Vector3 p2 = cur.GetCenterPoint();
                Fx.Bolt(from, p2, i == 0 ? 0.4f : 0.28f, Fx.BoltColor, 0.14f);
                Fx.Flash(p2, Fx.BoltColor, 4f, 8f, 0.15f);
                HitData h = Combat.Hit(p, p2, p2 - from);
                // The first link deals full damage and each later link 70%: at 40 damage, 40 then
                // 28 for each jump.
                h.m_damage.m_lightning = dmg * (i == 0 ? 1f : 0.7f);
                h.m_pushForce = 10f;
                h.m_staggerMultiplier = 1.5f;
                Combat.Damage(cur, h);
                struck.Add(cur);
                // On the press every link spawns hit effects; on held repeats only the first link
                // does.
                if (first || i == 0) Fx.SpawnNamed(Fx.LightningHitFx, p2);
                // next in chain
                Character next = null;
                // The next link is the nearest unstruck foe strictly closer than
                // LightningChainRange to the point just hit, so the chain hops from foe to foe
                // rather than back to the hand.
                float best = Plugin.LightningChainRange.Value;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (!Combat.IsFoe(c, p) || struck.Contains(c)) continue;
                    float d = Vector3.Distance(c.GetCenterPoint(), p2);
                    if (d < best) { best = d; next = c; }
                }
                from = p2;
                cur = next;
            }
            if (first) Fx.SpawnNamed(Fx.ThunderSfx, first_target.transform.position);
        }

        /// <summary>
        /// Centers on the aim point, or on a foe found in the cone, grounded. Fires at least one
        /// strike; the first lands on the center, later ones at a random offset up to StormRadius
        /// on each horizontal axis, with a random 0.08 to 0.2 second pause after each.
        /// </summary>
        private static System.Collections.IEnumerator Storm(Player p)
        {
            Vector3 center; Collider col;
            Combat.Aim(p, 150f, out center, out col);
            Character lockOn = Combat.TargetInCone(p, 150f, 6f);
            if (lockOn != null) center = lockOn.transform.position;
            center = Combat.Ground(center);
            int n = Mathf.Max(1, Plugin.StormStrikes.Value);
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = i == 0
                    ? center
                    : center + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * Plugin.StormRadius.Value;
                // extra strikes may land on a foe near the center
                Character near = null; float best = Plugin.StormRadius.Value * 0.6f;
                if (i > 0)
                {
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (!Combat.IsFoe(c, p)) continue;
                        float d = Vector3.Distance(c.transform.position, center);
                        // A foe is taken with a coin flip if it is within 1.3 radii of the center
                        // and under best plus 5; best starts at 0.6 radii and becomes the last
                        // chosen distance. With radius 10, best starts at 6, a foe at 12 can be
                        // picked (under 13 and under 11), and best becomes 12.
                        if (d < Plugin.StormRadius.Value * 1.3f && UnityEngine.Random.value < 0.5f && d < best + 5f)
                        { near = c; best = d; }
                    }
                }
                if (near != null) pos = near.transform.position;
                pos = Combat.Ground(pos);
                Strike(p, pos, Plugin.StormDamage.Value, 5f);
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.08f, 0.2f));
            }
        }

        // Short tap throws the hammer; holding past the threshold charges it, releasing smites.
        private const float HammerTap = 0.3f;
        /// <summary>
        /// Time.time of the accepted press, or -1 while no press is being tracked.
        /// </summary>
        private static float _mjPress = -1f; // -1 = not holding
        /// <summary>
        /// Time of the last HammerTick call, used to notice calls that stopped arriving.
        /// </summary>
        private static float _mjSeen;
        private static float _nextHammer;
        private static void HammerTick(Player p, bool down, bool held)
        {
            // Belt and braces: if our last sighting of the key was a while back, release now.
            if (_mjPress > 0f && Now - _mjSeen > 0.25f)
            {
                _mjPress = -1f;
                Mjolnir.StopCharging();
            }
            _mjSeen = Now;

            // A press only starts once the cooldown has run out.
            if (down && Now >= _nextHammer) _mjPress = Now;
            if (_mjPress < 0f) return;

            float held_t = Now - _mjPress;
            // Charge rises from 0 at the tap threshold to 1 at MjolnirChargeTime: with a 2 second
            // charge time, 1.15 s held gives (1.15 - 0.3) / 1.7 = 0.5. The divisor is floored at
            // 0.1, so a charge time of 0.4 or less fills 0.1 s after the threshold.
            float charge01 = Mathf.Clamp01((held_t - HammerTap) / Mathf.Max(0.1f, Plugin.MjolnirChargeTime.Value - HammerTap));
            if (held)
            {
                // Charging feedback starts only once the hold passes the tap threshold.
                if (held_t > HammerTap) Mjolnir.Charging(p, charge01);
                return;
            }
            // Any call with held false ends the press, so release is seen on the first call after
            // the key is let go.
            _mjPress = -1f;
            // The cast fires on release, so the cooldown is measured from there.
            _nextHammer = Now + Plugin.MjolnirCooldown.Value;
            Combat.Anim(p, _spearAnim);
            // A hold of 0.3 seconds or less throws; anything longer smites with the charge reached
            // at release.
            if (held_t <= HammerTap) Mjolnir.Throw(p);
            else Mjolnir.Smite(p, charge01);
        }

        /// <summary>
        /// Calls a bolt down from 80 units above the ground point, shifted up to 8 units on each
        /// horizontal axis, with flash, sounds and shake. Foes within radius take dmg as lightning
        /// plus 30% as blunt (50 gives 50 and 15) and are pushed, then Combat.Blast covers 0.7 of
        /// the radius.
        /// </summary>
        public static void Strike(Player p, Vector3 ground, float dmg, float radius)
        {
            Vector3 from = ground + Vector3.up * 80f + new Vector3(UnityEngine.Random.Range(-8f, 8f), 0f, UnityEngine.Random.Range(-8f, 8f));
            Fx.Bolt(from, ground, 1.1f, Fx.BoltColor, HammerTap);
            Fx.Bolt(from, ground, 0.6f, Color.white, 0.18f);
            Fx.Flash(ground + Vector3.up * 2f, Fx.BoltColor, 12f, 35f, 0.4f);
            Fx.SpawnNamed(Fx.StrikeFx ?? Fx.LightningHitFx, ground);
            Fx.SpawnNamed(Fx.ThunderSfx, ground);
            Fx.Shake(ground, 2.5f);
            // Effects play first, so a null player or zero damage still gives a visual-only
            // strike.
            if (p == null || dmg <= 0f) return;
            List<Character> hit = new List<Character>();
            Character.GetCharactersInRange(ground, radius, hit);
            foreach (Character c in hit)
            {
                if (!Combat.IsFoe(c, p)) continue;
                // The push is flattened to horizontal and tilted up by 0.8; a foe standing exactly
                // on the point normalizes to zero and is pushed only upward.
                Vector3 away = c.transform.position - ground; away.y = 0f;
                HitData h = Combat.Hit(p, c.GetCenterPoint(), away.normalized + Vector3.up * 0.8f);
                h.m_damage.m_lightning = dmg;
                h.m_damage.m_blunt = dmg * 0.3f;
                h.m_pushForce = 80f;
                h.m_staggerMultiplier = 3f;
                Combat.Damage(c, h);
            }
            Combat.Blast(p, ground, radius * 0.7f, dmg);
        }

        private static void Fimbulwinter(Player p)
        {
            Frost.Cast(p);
        }

        /// <summary>
        /// Teleports the player to the aimed point with bolts at both ends and a damaging Strike on
        /// arrival. On a solid hit the point is pulled back 0.8 units along the camera's forward,
        /// then snapped to the ground and raised 0.2 unless flying or riding.
        /// </summary>
        private static void Bifrost(Player p)
        {
            Vector3 hit; Collider col;
            bool solid = Combat.Aim(p, Plugin.BifrostRange.Value, out hit, out col);
            Vector3 start = p.transform.position;
            if (solid)
            {
                // land just short of where the ray struck
                hit = hit - GameCamera.instance.transform.forward * 0.8f;
                if (!Plugin.Flying && !Steed.Active) hit = Combat.Ground(hit) + Vector3.up * 0.2f;
            }

            // No teleport while riding the steed.
            if (Steed.Active) return;

            Vector3 waist = start + Vector3.up * 1f;
            Vector3 waist_to = hit + Vector3.up * 1f;

            // Departure: bolts from the waist to the landing point, and one skyward.
            Fx.Bolt(waist, waist_to, 0.9f, Fx.BoltColor, 0.35f);
            Fx.Bolt(waist, waist_to, 0.5f, Color.white, 0.22f);
            Fx.Bolt(waist, waist_to, 0.35f, Fx.BoltColor, HammerTap);
            Fx.Bolt(start, start + Vector3.up * 70f, 0.8f, Fx.BoltColor, HammerTap);
            Fx.Flash(waist, Fx.BoltColor, 10f, 20f, 0.4f);
            // Departure effects are placed before the warp because they use the start position.
            Fx.SpawnNamed(Fx.LightningHitFx, start);

            Flight.Warp(p, hit);

            // Arrival bolt and smite from the heavens.
            Strike(p, hit, Plugin.ThunderstepDamage.Value, 6f);
            Fx.Shake(hit, 3f);
        }

        private static void Ravens(Player p)
        {
            // The position is taken once, so the map reveal is centered where the cast began.
            Vector3 at = p.transform.position;
            try
            {
                // Minimap.Explore is reached by reflection with a Vector3 and float signature; if
                // it is not found or throws, a warning is logged and the birds and scans still
                // run.
                MethodInfo explore = AccessTools.Method(typeof(Minimap), "Explore", new System.Type[] { typeof(Vector3), typeof(float) });
                if (Minimap.instance != null && explore != null)
                {
                    explore.Invoke(Minimap.instance, new object[] { at, Plugin.RavenRadius.Value });
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Ravens: " + e.Message); }

            // Two birds spiral up around the player: Huginn one way, Muninn the other.
            for (int i = 0; i < 2; i++)
            {
                // The first bird is Huginn and circles clockwise; the second, Muninn, circles the
                // other way from the opposite side.
                GameObject bird = RavenKit.MakeBird(p.GetCenterPoint() + Vector3.up, 1f);
                bird.name = i == 0 ? "Huginn" : "Muninn";
                Raven r = bird.AddComponent<Raven>();
                r.Owner = p;
                r.Clockwise = i == 0;
            }
            Scout.Scan(p);
            Scout.Structures(p);
        }
    }

    /// <summary>
    /// Short-lived bird that spirals up and out from where it started, then destroys itself after 4
    /// seconds. Owner is set by the caster but not read here.
    /// </summary>
    public class Raven : MonoBehaviour
    {
        public Player Owner;
        public bool Clockwise;
        private float _t;
        private Vector3 _origin;

        private void Start()
        {
            // The origin is captured at Start, so the spiral is centered on the spawn point, not
            // on the player as they move.
            _origin = transform.position;
            RavenKit.Caw(transform.position, 1f);
            Light l = gameObject.AddComponent<Light>();
            l.color = new Color(0.5f, 0.4f, 1f);
            l.intensity = 2f;
            l.range = 4f;
        }
        private void Update()
        {
            _t += Time.deltaTime;
            // After 4 seconds the bird destroys itself; the return skips the move for that frame.
            if (_t > 4f) { Destroy(gameObject); return; }
            Vector3 last = transform.position;
            float dir = Clockwise ? 1f : -1f;
            // Radius grows 12 units a second from 2 and height 10 a second, while the angle turns
            // 3 radians a second; at 4 seconds the bird is 50 units out and 40 up. Muninn starts
            // half a turn around and turns the other way.
            float rad = 2f + _t * 12f;
            float ang = _t * 3f * dir + (Clockwise ? 0f : Mathf.PI);
            transform.position = _origin + new Vector3(Mathf.Cos(ang) * rad, _t * 10f, Mathf.Sin(ang) * rad);
            Vector3 move = transform.position - last;
            // Faces along its movement, skipping steps under 0.01 units so a near-zero move never
            // sets a zero look direction.
            if (move.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(move);
        }
    }
}
