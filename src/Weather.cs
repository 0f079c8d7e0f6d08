using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

public static class Weather
{
    // Forced weather by environment name; empty means natural. While Odin's Storm is on, lightning also
    // strikes around the player.
    public static string Forced = string.Empty;
    public static bool OdinStorm;
    // While set, the game's ambient music is held back and the chosen track is not restarted here.
    public static bool TempOverride;
    public static bool Overriding => !string.IsNullOrEmpty(Forced) || TempOverride;

    private static float _nextStrike;

    private static readonly List<Slot> _slots = new();
    private static string _music;
    private static float _musicCheck;
    private static bool _listed;

    // The time-of-day entries first, then one entry per wanted weather whose environment exists, then any
    // other boss or far-north environments the registry holds. Rows with no registered environment are skipped.
    public static List<Slot> Slots()
    {
        // The four time-of-day entries alone make six or fewer, so the list is only reused once
        // weather entries were added; before the environment registry loads it is rebuilt on each
        // call.
        if (_slots != null && _slots.Count > 6) return _slots;
        _slots.Clear();
        _slots.AddRange(Sky.TimeSlots());
        var have = new HashSet<string>();
        if (EnvMan.instance != null)
        {
            foreach (var e in EnvMan.instance.m_environments)
                if (e is { m_name: not null }) have.Add(e.m_name);
            Plugin.Log.LogInfo("Weather: environments = " + string.Join(", ", have.ToArray()));
        }
        foreach (var row in Wanted)
        {
            // Pick the first candidate environment that exists in this game's registry.
            string chosen = null;
            for (var k = 2; k < row.Length; k++)
                if (row[k] == string.Empty || have.Contains(row[k]) || have.Count == 0) { chosen = row[k]; break; }
            if (chosen == null) continue;
            _slots.Add(new Slot { Weather = chosen, Name = row[0], Desc = row[1], Icons = new[] { IconFor(row[0]) } });
        }
        // Further environments whose names suggest a boss or the far north get their own entry, up to the limit.
        const int max = 18;
        // Without registry names there is nothing to scan, and only the wanted rows are offered.
        if (have.Count > 0)
            foreach (var env in have)
            {
                if (_slots.Count >= max) break;
                // Skips environments already offered by a wanted row, so each sky appears once.
                if (_slots.Any(s => s.Weather == env)) continue;
                var low = env.ToLower();
                if (low.Contains("boss") || low.Contains("kall") || low.Contains("deepnorth"))
                    _slots.Add(new Slot { Weather = env, Name = env, Desc = "A sky from the far north.", Icons = new[] { "Thunderstone" } });
            }
        return _slots;
    }

    // (entry name, description, candidate environment names in order of preference)
    private static readonly string[][] Wanted =
    {
        new[] { "Natural Weather", "Let the sky do as it will.", string.Empty },
        new[] { "Odin's Storm", "Thunder and rain, and lightning strikes your foes all around you.", "ThunderStorm" },
        new[] { "Clear Skies", "Sun and calm.", "Clear" },
        new[] { "Rain", "Steady rain.", "Rain", "LightRain" },
        new[] { "Blizzard", "A howling snowstorm.", "SnowStorm", "Twilight_SnowStorm" },
        new[] { "Mist", "Thick fog rolls in.", "Misty", "Mistlands_clear" },
        new[] { "Ash Rain", "The Ashlands' burning sky.", "Ashrain", "Ashlands_ashrain" },
        new[] { "Eikthyr's Sky", "The stag god's storm.", "Eikthyr" },
        new[] { "Bonemass's Sky", "The swamp king's gloom.", "Bonemass" },
        new[] { "Moder's Sky", "The dragon mother's frost.", "Moder" },
        new[] { "Yagluth's Sky", "The fallen king's fire.", "GoblinKing" },
        new[] { "Queen's Sky", "The seeker queen's dark.", "Queen" },
        new[] { "Fader's Sky", "The Ashlands' end.", "Fader", "AshlandsFader" },
    };

    // Item icons for each entry, falling back to wood.
    private static string IconFor(string name) => name switch
    {
        "Odin's Storm" => "Thunderstone",
        "Clear Skies" => "Dandelion",
        "Rain" => "Bucket",
        "Blizzard" => "FreezeGland",
        "Mist" => "BlackCore",
        "Ash Rain" => "SurtlingCore",
        "Eikthyr's Sky" => "TrophyEikthyr",
        "Bonemass's Sky" => "TrophyBonemass",
        "Moder's Sky" => "TrophyDragonQueen",
        "Yagluth's Sky" => "TrophyGoblinKing",
        "Queen's Sky" => "TrophySeekerQueen",
        "Fader's Sky" => "TrophyFader",
        _ => "Wood",
    };

    // Picks the music that fits the sky: the environment's own tracks when they are available, otherwise
    // the first enabled track whose name contains one of the keywords for that entry.
    private static string PickMusic(Slot s)
    {
        if (MusicMan.instance == null || string.IsNullOrEmpty(s.Weather)) return null;
        var tracks = MusicMan.instance.m_music
            .Where(m => m is { m_enabled: true, m_clips.Length: > 0 }).Select(m => m.m_name).ToList();
        // The track list is logged once per session, on the first pick.
        if (!_listed)
        {
            _listed = true;
            Plugin.Log.LogInfo("Music: tracks = " + string.Join(", ", tracks.ToArray()));
        }
        var sky = EnvMan.instance != null
            ? EnvMan.instance.m_environments.FirstOrDefault(e => e is not null && e.m_name == s.Weather)
            : null;
        // Tried in the order day, night, evening, morning; a name counts only when it is an
        // enabled track with clips.
        if (sky is not null)
            foreach (var n in new[] { sky.m_musicDay, sky.m_musicNight, sky.m_musicEvening, sky.m_musicMorning })
                if (!string.IsNullOrEmpty(n) && tracks.Contains(n)) return n;
        // Otherwise search the track names for keywords that suit the entry.
        string[] want = s.Name switch
        {
            "Odin's Storm" => new[] { "boss_eikthyr", "boss", "combat" },
            "Blizzard" => new[] { "mountain", "snow", "deepnorth", "frost" },
            "Mist" => new[] { "mistlands", "mist" },
            "Ash Rain" => new[] { "ashlands", "ash" },
            "Rain" => new[] { "swamp", "forest", "blackforest" },
            "Clear Skies" => new[] { "morning", "meadows", "home" },
            _ => new[] { s.Weather.ToLower(), "boss" },
        };
        foreach (var w in want)
        {
            var t = tracks.FirstOrDefault(n => n.ToLower().Contains(w));
            if (t != null) return t;
        }
        return null;
    }

    public static void Set(Player p, Slot s)
    {
        if (EnvMan.instance == null) return;
        // A null weather is treated as empty, so the forced environment is cleared rather than set
        // to null.
        EnvMan.instance.SetForceEnvironment(s.Weather ?? string.Empty);    // the sky: empty returns it to natural
        _music = PickMusic(s);
        // Play the chosen track right away; without one, let the music return to normal.
        if (_music != null && MusicMan.instance != null) MusicMan.instance.TriggerMusic(_music);
        // Without a matching track the music is reset, so the previous entry's track does not
        // linger.
        if (_music == null && MusicMan.instance != null) MusicMan.instance.Reset();
        Plugin.Log.LogInfo("Weather: " + s.Name + " -> music " + (_music ?? "(natural)"));
        // Set after the music is chosen, so Overriding also holds back the ambient music from here
        // on.
        Forced = s.Weather ?? string.Empty;
        OdinStorm = s.Name == "Odin's Storm";
        Fx.Flash(p.transform.position + Vector3.up * 20f, Color.white, 6f, 80f, 0.6f);
        Fx.SpawnNamed(Fx.ThunderSfx, p.transform.position);
        p.Message(MessageHud.MessageType.Center, s.Name);
    }

    public static void Clear()
    {
        OdinStorm = false;
        Forced = string.Empty;
        _music = null;
        if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(string.Empty);
    }

    // Keeps the chosen track playing and, during Odin's Storm, strikes lightning, aimed mostly at nearby foes.
    public static void Tick(Player p)
    {
        // Every three seconds, restart the chosen track if nothing is playing.
        if (_music != null && !TempOverride && MusicMan.instance != null && Time.time > _musicCheck)
        {
            // The check runs at most every three seconds, even when the track is still playing.
            _musicCheck = Time.time + 3f;
            if (!MusicMan.instance.IsPlaying()) MusicMan.instance.TriggerMusic(_music);
        }
        if (!OdinStorm || p == null || Time.time < _nextStrike) return;
        // Strikes come at random gaps of 0.6 to 2.2 seconds.
        _nextStrike = Time.time + Random.Range(0.6f, 2.2f);
        var targets = Character.GetAllCharacters()
            .Where(c => Combat.IsFoe(c, p) && Vector3.Distance(c.transform.position, p.transform.position) < 45f)
            .ToList();
        // Three strikes in four land on a random foe within 45 units when one exists; the rest
        // fall in an 80 by 80 square around the player.
        var at = targets.Count > 0 && Random.value < 0.75f
            ? targets[Random.Range(0, targets.Count)].transform.position
            : p.transform.position + new Vector3(Random.Range(-40f, 40f), 0, Random.Range(-40f, 40f));
        // A point within 6 units is pushed about 8 units further out, so the player is not struck;
        // a point exactly on the player has no direction and moves only one unit forward.
        if (Vector3.Distance(at, p.transform.position) < 6f) at += (at - p.transform.position).normalized * 8f + Vector3.forward;
        // Each strike deals 60% of the configured storm damage.
        Powers.Strike(p, Combat.Ground(at), Plugin.StormDamage.Value * 0.6f, 4f);
    }
}

// While a weather is forced, the game's own ambient music changes are skipped.
[HarmonyPatch(typeof(EnvMan), "UpdateAmbientMusic")]
internal static class Patch_KeepMusic
{
    /// <summary>
    /// Returning false skips the game's method, so the held track is not replaced.
    /// </summary>
    private static bool Prefix() => !Weather.Overriding;
}
[HarmonyPatch(typeof(EnvMan), "OnMorning")]
internal static class Patch_KeepMusicMorning
{
    private static bool Prefix() => !Weather.Overriding;
}
[HarmonyPatch(typeof(EnvMan), "OnEvening")]
internal static class Patch_KeepMusicEvening
{
    private static bool Prefix() => !Weather.Overriding;
}

// Moving the world's clock to a chosen hour of the day.
public static class Sky
{
    // The four hours offered, as fractions of the game's day. Only the host can move the world's clock.
    public static IEnumerable<Slot> TimeSlots()
    {
        yield return new Slot { Time = 0.25f, Name = "Dawn", Desc = "Sól rises: the sun comes up.", Icons = new[] { "Dandelion" } };
        yield return new Slot { Time = 0.50f, Name = "Noon", Desc = "The sun stands high.", Icons = new[] { "Torch" } };
        // Dusk sits at 0.74 rather than 0.75, just before the evening turn.
        yield return new Slot { Time = 0.74f, Name = "Dusk", Desc = "The sun sinks to the edge of the world.", Icons = new[] { "Resin" } };
        yield return new Slot { Time = 0.00f, Name = "Midnight", Desc = "Nótt rides her black horse across the sky.", Icons = new[] { "TrophyWraith", "Coal" } };
    }

    public static void SetTime(Player p, Slot s)
    {
        if (ZNet.instance == null || EnvMan.instance == null) return;
        // The world's time is shared, only the host sets it.
        if (!ZNet.instance.IsServer()) { p.Message(MessageHud.MessageType.Center, "Only the world's host can command the sun"); return; }
        double day = EnvMan.instance.m_dayLengthSec;
        if (day <= 0) return;
        var now = ZNet.instance.GetTimeSeconds();
        // Start of the current day; for example with a 1800 second day and now at 4000 this gives
        // 3600, and noon is 4500.
        var dayStart = System.Math.Floor(now / day) * day;
        var target = dayStart + s.Time * day;
        // A target within five seconds of now also counts as passed, so the clock always moves
        // forward; midnight is always given the next day.
        if (target <= now + 5) target += day;            // that hour today already passed: give it tomorrow
        ZNet.instance.SetNetTime(target);
        var at = p.transform.position;
        // Hours between 0.2 and 0.8 flash warm, the others cold blue.
        Fx.Flash(at + Vector3.up * 20f, s.Time is > 0.2f and < 0.8f ? new Color(1f, 0.9f, 0.6f) : new Color(0.4f, 0.5f, 1f), 8f, 120f, 1.2f);
        Fx.SpawnNamed(Fx.ThunderSfx, at);
        p.Message(MessageHud.MessageType.Center, s.Name);
    }
}
