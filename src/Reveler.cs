/*
 * Animates a feast character by writing parameters on its own Animator on a random timer. Start
 * caches every parameter name with its type, sets grounded flags and puts the character into its
 * mode's starting pose. Set, Trigger and Emote then touch only parameters that exist with the
 * matching type, so names the controller lacks are skipped. Update turns dancers around Center
 * every frame and, when the timer runs out, eats, cheers or changes dance according to M.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// Brings a Valhalla reveler to life by driving the character's own
    /// eating and emote animations.
    /// </summary>
    public class Reveler : MonoBehaviour
    {
        public enum Mode { Seated, Dancer, Standing }
        public Mode M;

        /// <summary>
        /// The animator parameter that holds the seated pose.
        /// </summary>
        public string SitAnim = "attach_chair";

        public Vector3 Center; // dancers orbit this
        public float Orbit;    // degrees per second

        private Animator _a;
        private readonly Dictionary<string, AnimatorControllerParameterType> _p =
            new Dictionary<string, AnimatorControllerParameterType>();

        /// <summary>
        /// Time of the next idle action; until Time.time reaches it, Update only does the orbit
        /// step.
        /// </summary>
        private float _next;

        // Emotes played by standing revelers; missing parameters are skipped.
        private static readonly string[] Cheers =
        {
            "toast", "cheer", "laugh", "toast", "flex", "toast", "cheer",
        };

        /// <summary>
        /// dance appears twice, so it is drawn 2 times in 4.
        /// </summary>
        private static readonly string[] Dances =
        {
            "dance", "headbang", "vibe", "dance",
        };

        private void Start()
        {
            _a = GetComponentInChildren<Animator>();
            // Without an Animator, only the orbit in Update still runs.
            if (_a == null) return;

            foreach (AnimatorControllerParameter par in _a.parameters)
                _p[par.name] = par.type;

            Set("onGround", true);
            Set("inWater", false);
            Set("encumbered", false);

            if (M == Mode.Seated) Set(SitAnim, true);
            if (M == Mode.Dancer) Emote(Dances[Random.Range(0, Dances.Length)], true);

            // The first action waits a random 0.5 to 6 seconds, so revelers spawned together do
            // not act in step.
            _next = Time.time + Random.Range(0.5f, 6f);
        }

        private void Set(string n, bool v)
        {
            AnimatorControllerParameterType t;
            if (_a != null && _p.TryGetValue(n, out t) &&
                t == AnimatorControllerParameterType.Bool)
                _a.SetBool(n, v);
        }

        private void Trigger(string n)
        {
            AnimatorControllerParameterType t;
            if (_a != null && _p.TryGetValue(n, out t) &&
                t == AnimatorControllerParameterType.Trigger)
                _a.SetTrigger(n);
        }

        private void Emote(string n, bool loop)
        {
            // A trigger parameter fires once and ignores loop, while a bool parameter is set to
            // loop.
            string full = "emote_" + n;
            AnimatorControllerParameterType t;
            if (_a == null || !_p.TryGetValue(full, out t)) return;
            if (t == AnimatorControllerParameterType.Trigger) _a.SetTrigger(full);
            else if (t == AnimatorControllerParameterType.Bool) _a.SetBool(full, loop);
        }

        private void Update()
        {
            // The orbit runs before the animator and timer checks, so dancers keep circling even
            // without an Animator. With Orbit at 30, one lap takes 12 seconds.
            if (M == Mode.Dancer && Orbit != 0f)
                transform.RotateAround(Center, Vector3.up, Orbit * Time.deltaTime);

            if (_a == null || Time.time < _next) return;

            switch (M)
            {
                case Mode.Seated:
                    _next = Time.time + Random.Range(4f, 11f);
                    Trigger("eat");
                    break;

                case Mode.Standing:
                    _next = Time.time + Random.Range(3.5f, 8f);
                    Emote(Cheers[Random.Range(0, Cheers.Length)], false);
                    break;

                case Mode.Dancer:
                    // For bool emotes, every dance is switched off first and then one random dance
                    // is switched on, so only the newest keeps playing until the next change 10 to
                    // 20 seconds later.
                    _next = Time.time + Random.Range(10f, 20f);
                    foreach (string d in Dances)
                        Emote(d, false);
                    Emote(Dances[Random.Range(0, Dances.Length)], true);
                    break;
            }
        }
    }
}
