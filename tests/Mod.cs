using System;
using System.IO;
using System.Linq;
using Allfather.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Allfather.Tests
{
    /// <summary>
    /// Every test runs on the one world the example loads, started once. Each test begins with a
    /// new local player at the origin (a change of player resets the mod's state, as in the game)
    /// on ground that no terrain operation has changed, and a Boar and a Greyling in front of him,
    /// and resets any setting it changes.
    /// </summary>
    [Collection("mod")]
    public abstract class ModTest
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "allfather-tests-" + Environment.ProcessId);
        private static bool _loaded;

        protected static Player P => Host.Player;
        protected Character Boar, Greyling;

        protected ModTest()
        {
            if (!_loaded) { _loaded = true; Host.Load(ConfigDir); }
            foreach (var c in Character.GetAllCharacters()) UnityEngine.Object.Destroy(c.gameObject);
            Player.m_localPlayer = null;
            Frames(1);   // with no player the mod lets go of the last one's state
            ((System.Collections.IDictionary)AccessTools.Field(typeof(Heightmap), "s_offsets").GetValue(null)).Clear();
            Host.Player = Game.instance.SpawnPlayer(Vector3.zero);
            Boar = Spawn("Boar", new Vector3(3f, 0f, 8f));
            Greyling = Spawn("Greyling", new Vector3(-4f, 0f, 10f));
            Frames(1);
        }

        protected static Character Spawn(string prefab, Vector3 at)
            => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>One frame with these keys (and mouse buttons) held; they are let go after it.</summary>
        protected static void Press(params KeyCode[] keys) { Input.Hold(keys); Engine.Frame(); Input.Hold(); }

        /// <summary>Frames with these keys held the whole time.</summary>
        protected static void Hold(int frames, params KeyCode[] keys)
        {
            Input.Hold(keys);
            for (int i = 0; i < frames; i++) Engine.Frame();
            Input.Hold();
        }

        protected static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }

        protected static void Seconds(float s) => Frames(Mathf.CeilToInt(s * 60f));

        protected static string LastMessages(int n = 10)
            => string.Join("\n", MessageHud.instance.m_messages.Skip(Math.Max(0, MessageHud.instance.m_messages.Count - n)));
    }
}
