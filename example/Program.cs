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
    /// "scroll s", or a number of idle frames. Prints the log, the game's messages and the health of
    /// the characters when it changes.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Load(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "allfather-example", "config"));
            var health = new Dictionary<Character, float>();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                int frames = 1;
                var held = new List<KeyCode>();
                for (int i = 0; i < words.Length; i++)
                {
                    if (words[i] == "mouse" && i + 2 < words.Length) { Input.MoveMouse(float.Parse(words[i + 1]), float.Parse(words[i + 2])); i += 2; }
                    else if (words[i] == "scroll" && i + 1 < words.Length) { Input.Scroll(float.Parse(words[++i])); }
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
            }
        }
    }
}
