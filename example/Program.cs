using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Allfather.Example
{
    /// <summary>
    /// The start: does the loader's and the engine's part. Each line of standard input is one frame
    /// and names what the player holds in it: KeyCode names (F9, G, Mouse0, Space, ...), "mouse dx dy",
    /// "scroll s", "slide n value" (the frame's n-th slider), or a number of idle frames; or it is
    /// "click LABEL [N]", which presses the control with that text (the N-th, counting from 0).
    /// Prints the log, the game's messages and the health of the characters when it changes, and
    /// after each line what else changed and which of the world's objects were destroyed.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Load(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "allfather-example", "config"));
            var health = new Dictionary<Character, float>();
            var seen = new Dictionary<string, string>();
            var things = new HashSet<MonoBehaviour>();   // the world's objects that take hits
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                int frames = 1;
                var held = new List<KeyCode>();
                if (words.Length > 1 && words[0] == "click")
                {
                    // A last word that is a number N presses the N-th control with that text, counting from 0.
                    string label = line.Trim().Substring(6).Trim();
                    if (words.Length > 2 && int.TryParse(words[^1], out int nth)) label = label.Substring(0, label.Length - words[^1].Length).Trim();
                    else nth = 0;
                    GUI.Press(label, nth);
                    words = new string[0];
                }
                for (int i = 0; i < words.Length; i++)
                {
                    if (words[i] == "mouse" && i + 2 < words.Length) { Input.MoveMouse(float.Parse(words[i + 1]), float.Parse(words[i + 2])); i += 2; }
                    else if (words[i] == "scroll" && i + 1 < words.Length) { Input.Scroll(float.Parse(words[++i])); }
                    else if (words[i] == "slide" && i + 2 < words.Length) { GUI.Slide(int.Parse(words[i + 1]), float.Parse(words[i + 2])); i += 2; }
                    else if (int.TryParse(words[i], out int n)) frames = n;
                    else if (Enum.TryParse(words[i], true, out KeyCode k)) held.Add(k);
                    else System.Console.WriteLine("? " + words[i]);
                }
                Input.Hold(held.ToArray());
                for (int f = 0; f < frames; f++)
                {
                    Engine.Frame();
                    if (f == 0) Input.Hold();
                    foreach (var c in Character.GetAllCharacters())
                    {
                        float h = c.GetHealth();
                        if (!health.TryGetValue(c, out float was) || Mathf.Abs(was - h) > 0.01f)
                            System.Console.WriteLine($"  {c.m_name}: health {h:0.#}/{c.GetMaxHealth():0.#}");
                        health[c] = h;
                    }
                    foreach (var c in health.Keys.Where(c => c == null || c.IsDead()).ToList())
                    {
                        System.Console.WriteLine($"  {c.m_name}: slain");
                        health.Remove(c);
                    }
                }
                Changes(seen);
                foreach (var thing in things.Where(t => t == null).ToList())
                {
                    System.Console.WriteLine($"  {thing.name}: destroyed");
                    things.Remove(thing);
                }
                things.UnionWith(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is IDestructible && !(b is Character)));
            }
        }

        private static Vector3? _at;

        // What changed since the line before: where the player is, what he carries and wears, the sky and the hour.
        private static void Changes(Dictionary<string, string> seen)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Vector3 at = p.transform.position;
            if (_at == null || Vector3.Distance(_at.Value, at) > 0.5f)
            {
                System.Console.WriteLine($"  {p.m_name} at ({at.x:0.#}, {at.y:0.#}, {at.z:0.#})");
                _at = at;
            }
            var items = p.GetInventory().GetAllItems();
            var now = new Dictionary<string, string>
            {
                ["carries"] = string.Join(", ", items.Select(i => i.m_stack > 1 ? $"{i.m_shared.m_name} x{i.m_stack}" : i.m_shared.m_name)),
                ["holds"] = string.Join(", ", items.Where(i => i.m_equipped).Select(i => i.m_shared.m_name)),
                ["sky"] = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "none",
                ["hour"] = $"{(int)(EnvMan.instance.m_dayFraction * 24f):00}:00",
            };
            foreach (var kv in now)
            {
                if (seen.TryGetValue(kv.Key, out string before) && before == kv.Value) continue;
                System.Console.WriteLine($"  {kv.Key}: {(kv.Value == "" ? "nothing" : kv.Value)}");
                seen[kv.Key] = kv.Value;
            }
        }
    }
}
