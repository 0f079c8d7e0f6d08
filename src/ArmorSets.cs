/*
 * Chooses what armour the player shows and puts it on a VisEquipment. Current reads the config on
 * every access. With rotation on, it indexes the fixed All list by a stored index. With rotation
 * off, it returns one shared Set refilled from four configured piece names. Advance moves the
 * stored index forward, skipping sets whose chest prefab is missing or whose index appears in the
 * off string that IsOn and SetOn keep. NewCivilian draws a random plain outfit into Civilian, and
 * Wear applies whichever Set it is given.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Allfather
{
    // Armor looks worn by the player, either rotating through a fixed list or picked piece by piece in the config.
    public static class ArmorSets
    {
        /// <summary>
        /// A piece name left empty means no item of that kind; Exists rejects it, so Wear either
        /// leaves or clears that slot.
        /// </summary>
        public class Set
        {
            public string Name;
            public string Helmet;
            public string Chest;
            public string Legs;
            public string Cape;
            public Color Glow;

            public Set(string name, string helmet, string chest, string legs, string cape, Color glow)
            {
                Name = name;
                Helmet = helmet;
                Chest = chest;
                Legs = legs;
                Cape = cape;
                Glow = glow;
            }
        }

        /// <summary>
        /// ArmorSetIndex and the off list both refer to positions in this list, so inserting or
        /// reordering entries shifts what each stored number means. The first entry's Glow also
        /// colours the custom set.
        /// </summary>
        public static readonly List<Set> All = new List<Set> {
            new Set("the Allfather's Raiment", "", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeOdin", new Color(1f, 0.88f, 0.6f)),
            new Set("the Flametal of Muspelheim", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh", new Color(1f, 0.55f, 0.2f)),
            new Set("the Hide of Fenrir", "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeWolf", new Color(0.75f, 0.2f, 0.2f)),
            new Set("the Seer's Robes", "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeOdin", new Color(0.55f, 0.6f, 1f)),
            new Set("the Carapace of Mist", "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather", new Color(0.6f, 0.95f, 1f)),
            new Set("the Ashen Sorcerer", "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "CapeAsksvin", new Color(0.95f, 0.4f, 1f)),
            new Set("the Wolf Lord of the Mountain", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf", new Color(0.85f, 0.95f, 1f)),
            new Set("the Roots of Yggdrasil", "HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "CapeFeather", new Color(0.5f, 1f, 0.35f)),
            new Set("the Iron Jarl", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeOdin", new Color(0.9f, 0.9f, 0.95f)),
            new Set("the Warlord of the Plains", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox", new Color(1f, 0.95f, 0.75f))
        };

        // The set the config points at right now. When rotation is off, the four configured pieces are used
        // instead.
        private static Set _custom;
        public static Set Current
        {
            get
            {
                // The same _custom object is returned on every call and overwritten each time, so
                // a reference kept from an earlier read changes along with the config.
                if (!Plugin.RotateArmor.Value)
                {
                    if (_custom == null) _custom = new Set("", "", "", "", "", All[0].Glow);
                    _custom.Helmet = Plugin.ArmorHelmet.Value;
                    _custom.Chest = Plugin.ArmorChest.Value;
                    _custom.Legs = Plugin.ArmorLegs.Value;
                    _custom.Cape = Plugin.ArmorCape.Value;
                    return _custom;
                }
                // Mathf.Abs and the modulo keep any stored number in range: with ten sets, 12
                // gives 2 and -3 gives 3.
                return All[Mathf.Abs(Plugin.ArmorSetIndex.Value) % All.Count];
            }
        }

        // Steps to the next set that exists in the game and is switched on.
        public static Set Advance()
        {
            if (!Plugin.RotateArmor.Value) return Current;
            // At most All.Count steps are taken. If no set qualifies, ten steps bring the index
            // back to its starting position and that set is returned anyway.
            for (int i = 0; i < All.Count; i++)
            {
                // The config value is written on every step, not just on the final pick; for
                // example, 9 becomes (9 + 1) % 10 = 0.
                Plugin.ArmorSetIndex.Value = (Mathf.Abs(Plugin.ArmorSetIndex.Value) + 1) % All.Count;
                if (Exists(Current.Chest) && IsOn(Plugin.ArmorSetIndex.Value)) break;
            }
            return Current;
        }

        // Which armours rotate at all. Stored as a CSV list of the ones switched OFF, so a kit added in a
        // later update defaults to on.
        public static bool IsOn(int index)
        {
            // Entries are compared as exact strings against the index. A null or empty setting
            // splits into one empty entry that matches nothing, so every set counts as on.
            string[] off = (Plugin.ArmorSetsOff.Value ?? "").Split(',');
            return !System.Linq.Enumerable.Contains(off, index.ToString());
        }

        public static void SetOn(int index, bool on)
        {
            // Blank entries are dropped and the HashSet folds duplicates, so switching the same
            // index off twice stores it once.
            var off = new HashSet<string>(System.Linq.Enumerable.Where(
                (Plugin.ArmorSetsOff.Value ?? "").Split(','),
                x => x.Trim() != ""));
            if (on) off.Remove(index.ToString()); else off.Add(index.ToString());
            // At least one always rotates, or there'd be nothing to wear.
            if (off.Count >= All.Count) off.Remove("0");
            Plugin.ArmorSetsOff.Value = string.Join(",", System.Linq.Enumerable.ToArray(off));
        }

        public static bool Exists(string item)
        {
            // False for a null or empty name and before ObjectDB.instance exists, so until then
            // every piece reads as missing.
            return !string.IsNullOrEmpty(item) && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) != null;
        }

        // A set picked at random from ordinary pieces.
        public static Set Civilian;
        public static Set NewCivilian()
        {
            var r = new System.Random();
            var s = new List<Set>();
            string[] capes = { "CapeDeerHide", "CapeTrollHide", "CapeWolf", "CapeLox", "CapeLinen", "" };
            // Each call draws again, so every set built with cape() gets its own cape; the empty
            // entry means no cape.
            System.Func<string> cape = delegate { return capes[r.Next(capes.Length)]; };

            s.Add(new Set("a hunter's leathers", "", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", Color.white));
            s.Add(new Set("a wolf-hunter's leathers", "", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeWolf", Color.white));
            s.Add(new Set("a ranger's troll-hide", "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide", Color.white));
            s.Add(new Set("a ranger's troll-hide", "", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", cape(), Color.white));
            s.Add(new Set("a woodsman's gear", "", "ArmorTrollLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", Color.white));

            // A plain tunic comes in ten guises.
            for (int i = 0; i < 3; i++)
                s.Add(new Set("a wanderer's tunic", "", "ArmorTunic" + r.Next(1, 11), r.Next(2) == 0 ? "ArmorLeatherLegs" : "ArmorTrollLeatherLegs", cape(), Color.white));

            s.Add(new Set("a lox-rider's furs", "", "ArmorLeatherChest", "ArmorTrollLeatherLegs", "CapeLox", Color.white));

            // Whatever this build of the game actually has.
            var valid = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(s, s2 => Exists(s2.Chest)));
            // If no candidate's chest exists, this fixed outfit is returned anyway, and Wear then
            // skips each piece it cannot find.
            Civilian = valid.Count > 0 ? valid[r.Next(valid.Count)] : new Set("a hunter's leathers", "", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", Color.white);
            return Civilian;
        }

        public static void Wear(VisEquipment ve, Set s, bool bare)
        {
            // Chest and legs are only ever replaced, never cleared. Helmet and cape fall back to
            // hash 0 only when bare is true; otherwise the previous piece stays.
            if (Exists(s.Helmet)) ve.SetHelmetItem(s.Helmet.GetStableHashCode());
            else if (bare) ve.SetHelmetItem(0);
            if (Exists(s.Chest)) ve.SetChestItem(s.Chest.GetStableHashCode());
            if (Exists(s.Legs)) ve.SetLegItem(s.Legs.GetStableHashCode());
            if (Exists(s.Cape)) ve.SetShoulderItem(s.Cape.GetStableHashCode(), 0, 1);
            else if (bare) ve.SetShoulderItem(0, 0, 1);
        }
    }
}
