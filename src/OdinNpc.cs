/*
 * Builds and runs an Odin character. Make spawns a dressed figure through Feast.Person, enlarges
 * it and its capsule collider, adds this component and a small light above him. Using him grants a
 * blessing (rested effect, full heal, message) once a cooldown shared by every Odin has passed.
 * Otherwise he speaks the next line from one of two cycling lists, chosen by Usurp.Done. The hover
 * text tests the same cooldown, so it shows which of the two a press will do, and speech goes to
 * the game's chat bubble with an on-screen message as fallback.
 */
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// Odin, dressed as himself. He chats, and now and then grants a blessing.
    /// </summary>
    public class OdinNpc : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Per-instance position in the talk cycle. Each plain talk uses it and adds one, and it is
        /// taken modulo the chosen array's length, so with 16 Lines a value of 16 wraps back to the
        /// first line. Both arrays share it, so once Usurp.Done is true Humbled starts wherever the
        /// count stands: a value of 10 gives 10 % 6 = 4, its fifth line.
        /// </summary>
        private int _line;
        /// <summary>
        /// Static, so one cooldown covers every Odin in the session. It starts at 0, so the first
        /// use after load blesses, and each blessing pushes it 300 seconds past the current time.
        /// </summary>
        private static float _blessReady;

        private static readonly string[] Lines =
        {
            "Welcome home, Allfather. Or should I say... welcome home, me.",
            "The mead never runs dry here. I made sure of that.",
            "Huginn tells me you have been busy in Midgard.",
            "Sit. Eat. The einherjar will not mind sharing.",
            "I gave an eye for wisdom. You only had to press a key. Hmph.",
            "Ragnarök can wait. The boar is nearly done.",
            "A fine hall. You built it well. I would have added more ravens.",
            "Dance, if you like. Even gods are allowed to.",
            "Use the Bifröst again when you are ready to return to Midgard.",
            "The hills at either end of the island are empty. Raise a watchtower on one.",
            "A farm on the open meadow would feed this whole hall. Barley, flax, onions.",
            "There are berries all over the island. Bring me some cloudberries, would you?",
            "The old stones out on the island came from Midgard. I collect things.",
            "Go hunt. The deer here are fat and slow. Like Thor after a feast.",
            "A dock on the water ring. A longship you never need to sail. That is luxury.",
            "Build a road from this hall to the far hills. Let Valhalla feel like a kingdom.",
        };

        private static readonly string[] Humbled =
        {
            "You took everything. My lightning, my spear, my ravens. Sit, then. The throne is yours.",
            "I still have the mead. You cannot usurp mead.",
            "My ravens fly for you now. Huginn says you are a better listener.",
            "Nine nights on a tree. And you took it in a heartbeat. I am almost proud.",
            "The einherjar bow to you now. Some of them still bow to me, out of pity.",
            "Rule well, Allfather. Or whatever you are now.",
        };

        /// <summary>
        /// Everything after the Person call is skipped when it returns null, so then no component,
        /// collider change or light is added.
        /// </summary>
        public static void Make(Transform parent, Vector3 at, Quaternion rot)
        {
            // The callback sets the figure's model, beard and hair styles, skin and hair colours,
            // armour, helmet, cape and spear, each item given by the stable hash of its prefab
            // name.
            GameObject g = Feast.Person(parent, at, rot, ve =>
            {
                ve.SetModel(0);
                ve.SetBeardItem("Beard5".GetStableHashCode());
                ve.SetHairItem("Hair3".GetStableHashCode());
                ve.SetSkinColor(new Vector3(0.85f, 0.75f, 0.68f));
                ve.SetHairColor(new Vector3(0.82f, 0.82f, 0.80f));
                ve.SetChestItem("ArmorRagsChest".GetStableHashCode());
                ve.SetLegItem("ArmorRagsLegs".GetStableHashCode());
                ve.SetHelmetItem("HelmetOdin".GetStableHashCode());
                ve.SetShoulderItem("CapeOdin".GetStableHashCode(), 0, 1);
                ve.SetRightItem("SpearGold".GetStableHashCode(), 1);
            });

            if (g == null) return;
            g.name = "Valhalla_Odin";
            g.transform.localScale = Vector3.one * 1.15f;

            // A taller collider so he is easy to reach.
            CapsuleCollider cc = g.GetComponent<CapsuleCollider>();
            // Adjusted only when the figure already has a capsule. With centre 1.1 and height 2.4
            // it spans from 0.1 below to 2.3 above the local origin, before the 1.15 scale.
            if (cc != null)
            {
                cc.height = 2.4f;
                cc.center = new Vector3(0f, 1.1f, 0f);
                cc.radius = 0.5f;
            }

            g.AddComponent<OdinNpc>();

            // The light sits 2.8 up and 0.8 forward in his local space, because SetParent with
            // false keeps the local offset relative to him. It casts no shadows.
            GameObject lightGo = new GameObject("glow");
            lightGo.transform.SetParent(g.transform, false);
            lightGo.transform.localPosition = new Vector3(0, 2.8f, 0.8f);
            Light l = lightGo.AddComponent<Light>();
            l.color = new Color(1f, 0.8f, 0.6f);
            l.intensity = 0.9f;
            l.range = 6f;
            l.shadows = LightShadows.None;
        }

        public string GetHoverName()
        {
            return "Odin";
        }

        public string GetHoverText()
        {
            // The action label repeats Interact's test on the shared cooldown, so it reads as a
            // blessing exactly when a press would bless. $KEY_Use is filled in by Localize.
            return Localization.instance.Localize(
                "<color=orange>Odin, the Allfather</color>\n[<color=yellow><b>$KEY_Use</b></color>] " +
                (Time.time >= _blessReady ? "Receive his blessing" : "Talk"));
        }

        public float GetHoverOffset()
        {
            return 2.2f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses do nothing and report false, as do users that are not a Player.
            if (hold) return false;

            Player p = user as Player;
            if (p == null) return false;

            if (Time.time >= _blessReady)
            {
                // The cooldown is set before any effect is applied, so a failing effect still
                // starts the 300-second wait.
                _blessReady = Time.time + 300f;
                Say("Rest, drink, and go forth renewed.");

                // Grant the rested status effect.
                try
                {
                    // Any exception here is swallowed so the heal and the message still run.
                    p.GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true, 0, 0f, (short)-1);
                }
                catch
                {
                }

                // Heals by the full max health, guarded the same way so a failure does not stop
                // the message.
                try { p.Heal(p.GetMaxHealth(), true); } catch { }

                p.Message(MessageHud.MessageType.TopLeft,
                    "Odin's blessing: rested, healed and renewed",
                    0, null);
                return true;
            }

            // In the talk branch, post-increment reads the current index and then advances it.
            Say(Usurp.Done ? Humbled[_line++ % Humbled.Length] : Lines[_line++ % Lines.Length]);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Offered items only get a spoken reply. Returning true reports the use as handled,
            // and nothing here touches the item.
            Say("Keep it. I have more.");
            return true;
        }

        private void Say(string line)
        {
            try
            {
                // Shows a bubble named Odin 2.9 units above him. If the chat call throws, the line
                // goes to the local player's centre message instead, prefixed with his name.
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.9f, 20f, 6f, "Odin", line, false);
            }
            catch
            {
                Player p = Player.m_localPlayer;
                if (p != null)
                    p.Message(MessageHud.MessageType.Center, "Odin: " + line, 0, null);
            }
        }
    }
}
