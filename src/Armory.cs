/*
 * Hands the player conjured weapons and extras tagged in m_customData, and takes them away again.
 * Summon starts SummonRun as a coroutine on Plugin.Instance unless _busy is set. The run shows
 * motes rising at the hand for about 0.24 seconds, removes earlier marked items, lets Grant add
 * and equip the new kit, and clears _busy 0.15 seconds later. Tick holds marked items at full
 * durability, and RemoveAll deletes them with a burst from Vanish.
 */
using System.Linq;
using UnityEngine;

namespace Allfather
{
    // Conjured kit, kept out of the way of real inventory.
    public static class Armory
    {
        /// <summary>
        /// IsDivine checks only that the key is present; the value stored is "1".
        /// </summary>
        public const string Mark = "allfather_divine";

        // Marks conjured items handed over while disguised.
        public const string Plain = "allfather_plain";
        /// <summary>
        /// Stays true for the whole of SummonRun, so a Summon call made during a run does nothing.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Game time before which Tick does nothing; because it is static, every caller shares it.
        /// </summary>
        private static float _next;

        public static bool IsDivine(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(Mark);
        }

        public static bool IsPlain(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(Plain);
        }

        public static void Summon(Player p, Slot slot)
        {
            if (_busy || p == null) return;
            Plugin.Instance.StartCoroutine(SummonRun(p, slot));
        }

        private static System.Collections.IEnumerator SummonRun(Player p, Slot slot)
        {
            _busy = true;
            // Read once, so toggling the disguise mid-run does not change this run's colours or
            // marks. Give reads Plugin.Disguised again for itself.
            bool quiet = Plugin.Disguised;

            FlightPose.ReachUp(0.4f);

            var motes = Ascension.Particles(Vector3.zero, null, 0f, 0.5f, 2f, -1.2f, 0.35f, 0.1f, quiet ? new Color(0.8f, 0.75f, 0.6f) : Fx.SpectralColor, Color.white, 0f);
            float t = 0f, rise = 0.24f;
            // Ends after 0.24 seconds of frame time or once the player object is gone; at 60
            // frames a second that is about 15 frames of 3 motes each.
            while (t < rise && p != null)
            {
                t += Time.deltaTime;
                motes.transform.position = Combat.Hand(p) + Vector3.up * 0.2f;
                motes.Emit(quiet ? 1 : 3);
                yield return null;
            }
            Object.Destroy(motes.gameObject, 0.8f);

            // Checked again because the player can die or vanish during the rise; _busy is cleared
            // here so later summons can still start.
            if (p == null || p.IsDead()) { _busy = false; yield break; }
            // The earlier conjured kit goes first, so only the new one is held; any exception from
            // removal is swallowed so the grant still runs.
            try { RemoveAll(p); } catch { }
            Grant(p, slot, quiet);
            yield return new WaitForSeconds(0.15f);
            _busy = false;
        }

        private static void Grant(Player p, Slot slot, bool quiet)
        {
            var inv = p.GetInventory();
            if (inv == null) return;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(slot.Weapon) : null;
            if (prefab == null) { p.Message(MessageHud.MessageType.Center, slot.Weapon + " not found", 0, null); return; }
            // Conjured at the prefab's top quality but never below 1: a maximum of 4 gives 4, and
            // a maximum of 0 gives 1.
            int quality = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);

            // AddItem returns null when there's no room, so say so.
            var mainItem = inv.AddItem(slot.Weapon, 1, quality, 0, 0L, "Odin");
            if (mainItem == null)
            {
                p.Message(MessageHud.MessageType.Center, "Your hands are full (inventory is full)", 0, null);
                return;
            }
            if (mainItem.m_customData == null) mainItem.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            mainItem.m_customData[Mark] = "1";
            if (slot.Super != null) mainItem.m_customData[Ragnarok.Mark] = slot.Super;
            if (quiet) mainItem.m_customData[Plain] = "1";
            mainItem.m_durability = mainItem.GetMaxDurability();
            p.EquipItem(mainItem, true);

            if (slot.Extra != null)
            {
                foreach (string e in slot.Extra)
                {
                    // Each entry is either "name" or "name:count". A count of 1 or less goes to
                    // Give with ShieldBlackmetal as the fallback; a larger count, such as ":50",
                    // adds that many through Ammo.
                    string[] parts = e.Split(':');
                    int count = parts.Length > 1 ? int.Parse(parts[1]) : 1;
                    if (count <= 1) Give(p, inv, parts[0], "ShieldBlackmetal");
                    else Ammo(inv, parts[0], count);
                }
            }

            Vector3 h = Combat.Hand(p);
            if (quiet)
            {
                var motes = Ascension.Particles(h, null, 0f, 0.3f, 0f, 0.8f, 0.4f, 0.1f, new Color(0.9f, 0.85f, 0.7f), Color.white, -0.2f);
                motes.Emit(30);
                Object.Destroy(motes.gameObject, 1f);
                p.Message(MessageHud.MessageType.TopLeft, slot.Name, 0, null);
            }
            else
            {
                Fx.Bolt(h + Vector3.up * 60f, h, 0.7f, Fx.BoltColor, 0.30f);
                Fx.Flash(h, Fx.SpectralColor, 8f, 12f, 0.40f);
                // RedBurstFx is used when set, and LightningHitFx otherwise.
                Fx.SpawnNamed(Fx.RedBurstFx ?? Fx.LightningHitFx, h);
                Fx.SpawnNamed(Fx.ThunderSfx, h);
                p.Message(MessageHud.MessageType.TopLeft, slot.Name + " answers your call", 0, null);
            }
        }

        /// <summary>
        /// Tries the names in order and stops at the first one whose prefab exists. If that item
        /// does not fit, it returns without trying the rest.
        /// </summary>
        private static void Give(Player p, Inventory inv, params string[] names)
        {
            foreach (string nm in names)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(nm);
                if (prefab == null) continue;
                int quality = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);
                var it = inv.AddItem(nm, 1, quality, 0, 0L, "Odin");
                if (it == null) return;
                if (it.m_customData == null) it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                it.m_customData[Mark] = "1";
                if (Plugin.Disguised) it.m_customData[Plain] = "1";
                p.EquipItem(it, true);
                return;
            }
        }

        /// <summary>
        /// Splits count into stacks no larger than the prefab's maximum stack size: with a maximum
        /// of 100, a count of 250 adds 100, 100 and 50. Adding stops at the first stack that does
        /// not fit. These stacks get Mark but not Plain.
        /// </summary>
        private static void Ammo(Inventory inv, string name, int count)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) return;
            int stack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (count > 0)
            {
                var it = inv.AddItem(name, Mathf.Min(stack, count), 1, 0, 0L, "Odin");
                if (it == null) return;
                if (it.m_customData == null) it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                it.m_customData[Mark] = "1";
                count -= Mathf.Min(stack, count);
            }
        }

        public static void RemoveAll(Player p)
        {
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) return;
            // The vanish effect plays once, and only when at least one marked item is present.
            if (inv.GetAllItems().Any(IsDivine)) Vanish(p);
            // Iterates a copy because RemoveItem changes the inventory's own list; equipped items
            // are unequipped before they are removed.
            foreach (var it in inv.GetAllItems().ToList())
            {
                if (!IsDivine(it)) continue;
                if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
                inv.RemoveItem(it);
            }
        }

        // Keep conjured items at full durability.
        public static void Tick(Player p)
        {
            // Runs at most once per second of game time.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            var inv = p.GetInventory();
            if (inv == null) return;
            foreach (var it in inv.GetAllItems()) if (IsDivine(it)) it.m_durability = it.GetMaxDurability();
        }

        private static void Vanish(Player p)
        {
            Vector3 h = Combat.Hand(p);
            bool quiet = Plugin.Disguised;
            var color = quiet ? new Color(0.85f, 0.8f, 0.65f) : Fx.SpectralColor;
            var motes = Ascension.Particles(h, null, 0f, 0.5f, 1.5f, 0.6f, 1.1f, 0.14f, color, Color.white, -0.5f);
            // A disguise shrinks the burst from 160 motes to 40 and skips the flash and the poof.
            motes.Emit(quiet ? 40 : 160);
            Object.Destroy(motes.gameObject, 2f);
            if (!quiet)
            {
                Fx.Flash(h, color, 4f, 6f, 0.35f);
                Fx.SpawnNamed(Fx.PoofFx, h);
            }
        }
    }
}
