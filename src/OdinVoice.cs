/*
 * Shows a recurring message from Odin to a player on the island, alternating between a suggestion
 * tied to the terrain and a fixed flavour line. Tick must be called repeatedly; its timer and
 * alternation counter are static fields shared by every caller. Idea picks one of five cases at
 * random and points at a hill, the pond, a site from ValhallaExtras.Placed or a flat meadow, and
 * falls back to a shore line when its case finds nothing. Dir turns the offset to a target into a
 * distance and one of eight compass words.
 */
using System.Linq;

namespace Allfather;

public static class OdinVoice
{
    private static readonly string[] Thoughts =
    {
        "Breathe, Allfather. No draugr here. No deadlines either.",
        "The mead is better when you've earned it. Go and earn it.",
        "Even gods need a garden. The soil here takes any seed.",
        "Huginn says the deer by the pond have grown bold. Remind them who you are.",
        "I spent nine nights on Yggdrasil for wisdom. You could at least build a bench.",
        "A hall is never finished. There is always one more banner to hang.",
        "Listen... that is the sound of nothing trying to kill you. Enjoy it.",
        "The einherjar are cheering for you. Or for the boar. Hard to say.",
        "Build a dock on the water ring. Every god deserves a boat he never needs.",
        "Lay a road of stone from the hall to the hills. Let the realm feel lived in.",
        "Plant the berries closer to the hall. A god should not walk far for jam.",
        "Fly over the island at dusk. The view is worth it.",
        "The old stones out here remember older gods than us. Treat them kindly.",
        "A smithy by the hall would serve you well. Even Gungnir needs care.",
        "Stables for the lox, perhaps? They grow restless."
    };

    /// <summary>
    /// Game time of the next message; 0 means the timer is not armed, and the next eligible Tick
    /// arms it instead of speaking.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Counts messages; even values take an Idea and odd values a random thought, so the two kinds
    /// alternate.
    /// </summary>
    private static int _i;

    /// <summary>
    /// Heading comes from Atan2(x, z), so +z is 0 degrees (north) and +x is 90 (east). Example: an
    /// offset of (300, 0, -300) gives 135 degrees, 135 / 45 = 3, "south-east"; its flat distance
    /// 424.3 becomes 42 tens, "420 m". From 1000 up the distance is in km with one decimal, so 1234
    /// gives "1.2 km".
    /// </summary>
    private static string Dir(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
    {
        UnityEngine.Vector3 d = to - from;
        float heading = UnityEngine.Mathf.Atan2(d.x, d.z) * UnityEngine.Mathf.Rad2Deg;
        if (heading < 0f)
        {
            heading += 360f;
        }
        string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        float dist = new UnityEngine.Vector2(d.x, d.z).magnitude;
        string far = dist >= 1000f ? (dist / 1000f).ToString("0.0") + " km" : UnityEngine.Mathf.RoundToInt(dist / 10f) * 10 + " m";
        // The modulo folds headings near 360 back to north: 350 / 45 rounds to 8, which becomes
        // index 0.
        return far + " " + names[UnityEngine.Mathf.RoundToInt(heading / 45f) % 8];
    }

    private static string Idea(Player p)
    {
        UnityEngine.Vector3 me = p.transform.position;
        // The int overload excludes its upper bound, so r is 0 to 4; r == 4, and any case that
        // finds nothing, ends at the shore line at the bottom.
        int r = UnityEngine.Random.Range(0, 5);
        if (r == 0)
        {
            // Tries 60 random points within 350 units on each axis, skips any where Island.S is
            // below 105, and keeps the highest terrain; a peak is only suggested if it is above
            // 40.
            UnityEngine.Vector3 best = me;
            float bestH = -999f;
            for (int i = 0; i < 60; i++)
            {
                float sx = me.x + UnityEngine.Random.Range(-350f, 350f);
                float sz = me.z + UnityEngine.Random.Range(-350f, 350f);
                if (Island.S(sx, sz) < 105f)
                {
                    continue;
                }
                float sh = Island.Height(sx, sz);
                if (sh > bestH)
                {
                    bestH = sh;
                    best = new UnityEngine.Vector3(sx, sh, sz);
                }
            }
            if (bestH > 40f)
            {
                return "That hill, " + Dir(me, best) + ", would hold a fine watchtower. Build there, and see all of Valhalla.";
            }
        }
        if (r == 1)
        {
            return "The pond, " + Dir(me, new UnityEngine.Vector3(Island.PX, 0f, Island.PZ)) + ", is calm. A bathhouse beside it, perhaps? Or a fishing hut.";
        }
        if (r == 2 && ValhallaExtras.Placed.Count > 0)
        {
            System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3> near = ValhallaExtras.Placed.OrderBy(k => (k.Value - me).sqrMagnitude).First();
            return "The " + ValhallaExtras.Nice(near.Key).ToLower() + ", " + Dir(me, near.Value) + ", came from Midgard long ago. Go and see it.";
        }
        if (r == 3)
        {
            // A level stretch, not just any air, would make the farm worth suggesting.
            for (int i = 0; i < 40; i++)
            {
                float fx = me.x + UnityEngine.Random.Range(-300f, 300f);
                float fz = me.z + UnityEngine.Random.Range(-300f, 300f);
                if (Island.S(fx, fz) < 110f)
                {
                    continue;
                }
                float c = Island.Height(fx, fz), e1 = Island.Height(fx + 12f, fz), e2 = Island.Height(fx, fz + 12f);
                // Flat means the terrain 12 units east and 12 units north is within 0.6 of the
                // centre height; the spot must also be more than 60 units from Castle.Middle.
                if (UnityEngine.Mathf.Abs(c - e1) < 0.6f && UnityEngine.Mathf.Abs(c - e2) < 0.6f && (new UnityEngine.Vector3(fx, 0f, fz) - Castle.Middle).magnitude > 60f)
                {
                    return "The meadow " + Dir(me, new UnityEngine.Vector3(fx, c, fz)) + " is flat and rich. Plant a farm there: barley, flax, onions. Valhalla must eat.";
                }
            }
        }
        return "Walk the shore of the water ring. A boathouse there would be a fine sight.";
    }

    public static void Tick(Player p)
    {
        if (p == null || !Plugin.OdinWhispers.Value || !Island.Contains(p.transform.position) || p.IsTeleporting())
        {
            // Leaving the realm disarms the timer, so each return waits a fresh 60 seconds; being
            // in the realm but off the island keeps the current schedule.
            if (p != null && !Island.InRealm(p.transform.position))
            {
                _next = 0f;
            }
            return;
        }
        if (_next == 0f)
        {
            _next = UnityEngine.Time.time + 60f;
            return;
        }
        if (UnityEngine.Time.time < _next)
        {
            return;
        }
        // Interval is the configured minutes in seconds, at least 30, scaled by 0.8 to 1.2.
        // Example: 5 minutes gives 300 s, so the next message comes 240 to 360 s later; 0.25
        // minutes is raised to 30 s, giving 24 to 36 s.
        _next = UnityEngine.Time.time + UnityEngine.Mathf.Max(30f, Plugin.OdinWhisperMinutes.Value * 60f) * UnityEngine.Random.Range(0.8f, 1.2f);

        string line;
        try
        {
            // _i advances even when Idea throws, so that turn still counts as an Idea and the
            // catch shows a thought instead.
            line = (_i++ % 2 == 0) ? Idea(p) : Thoughts[UnityEngine.Random.Range(0, Thoughts.Length)];
        }
        catch
        {
            line = Thoughts[UnityEngine.Random.Range(0, Thoughts.Length)];
        }
        p.Message(MessageHud.MessageType.TopLeft, "<color=orange>Odin:</color> " + line);
        // Prefers the raven sound and falls back to the crow sound; with no scene or neither
        // prefab, the message is shown without sound.
        UnityEngine.GameObject bird = ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("sfx_raven_talk") ?? ZNetScene.instance.GetPrefab("sfx_crow_idle")) : null;
        if (bird != null)
        {
            Fx.SpawnNamed(bird, p.transform.position + UnityEngine.Vector3.up * 3f);
        }
    }
}
