/*
 * Gives food to the player who talks to an einherjar, with a 90-second cooldown kept separately by
 * each one. Interact checks and starts the cooldown, then draws random names from Foods until
 * ObjectDB returns a prefab or ten draws pass. It speaks a cheerful line, puts the food in the
 * inventory or drops it by the player, and reports what was given. While cooling down it only
 * answers with a refusal line. Speech uses the game's bubble, with a centre message as fallback.
 */
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// A feasting einherjar. Talking to one gives you a random food when he
    /// has one to spare, otherwise he tells you to come back later.
    /// </summary>
    public class VikingTalk : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Per instance and starting at 0, so the first talk to each einherjar gives food.
        /// </summary>
        private float _ready;

        // Foods the gods keep, looked up in ObjectDB at pick time.
        private static readonly string[] Foods =
        {
            "CookedMeat", "CookedDeerMeat", "BoarJerky", "WolfJerky",
            "CarrotSoup", "TurnipStew", "QueensJam", "Sausages",
            "SerpentStew", "FishWraps", "LoxPie", "Bread",
            "MeatPlatter", "HoneyGlazedChicken", "MisthareSupreme",
            "Honey", "Raspberry", "Blueberries", "Cloudberry",
            "CookedLoxMeat", "Salad", "MushroomOmelette",
            "FishAndBread", "MagicallyStuffedShroom", "CookedHareMeat",
            "CookedChickenMeat",
        };

        private static readonly string[] Lines =
        {
            "Skål! Here, take this. The boar was still warm.",
            "You look hungry, Allfather. Eat! Eat!",
            "I died with an axe in my hand and woke up with a tankard in it. Best trade ever.",
            "The cook says no seconds. The cook is not the Allfather. Here.",
            "Have you tried this? I've had nine. Your turn.",
            "Ha! The great one himself! Take this, and don't tell Thor.",
            "Valhalla! Where the mead flows and nobody does the dishes!",
            "I'm saving my strength for Ragnarök. Mostly by eating. Want some?",
            "My wife thinks I'm in Midgard fixing the roof. Shh. Here.",
            "Odin's own table! Try this, it's the good stuff.",
            "Sit with us! Or don't. But take this.",
            "They say gods don't need to eat. They say a lot of things. Here.",
        };

        private static readonly string[] Full =
        {
            "I already gave you mine! Go and ask someone else.",
            "Ha! Still chewing? Come back in a bit.",
            "That was my last one! Ask the fellow by the fire.",
        };

        public string GetHoverName()
        {
            return "Einherjar";
        }

        public string GetHoverText()
        {
            return Localization.instance.Localize("Einherjar\n[<color=yellow><b>$KEY_Use</b></color>] Talk");
        }

        public float GetHoverOffset()
        {
            return 2f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;

            Player p = user as Player;
            if (p == null) return false;

            // While cooling down, nothing is given and the call still counts as handled.
            if (Time.time < _ready)
            {
                Say(Full[Random.Range(0, Full.Length)]);
                return true;
            }

            // The cooldown starts before the lookup, so the wait begins even when no food is
            // found.
            _ready = Time.time + 90f;

            // Pick a real food this world has, trying a few.
            GameObject food = null;
            // Up to ten draws, repeats allowed, stopping at the first non-null prefab. If ObjectDB
            // has no instance, every draw is null and the player gets only the spoken line.
            for (int i = 0; i < 10 && food == null; i++)
            {
                food = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(Foods[Random.Range(0, Foods.Length)])
                    : null;
            }

            // The line is spoken whether or not a food was found.
            Say(Lines[Random.Range(0, Lines.Length)]);

            if (food != null)
            {
                bool added = false;
                try
                {
                    // False or an exception means the item did not go into the inventory, for
                    // example when there is no room.
                    added = p.GetInventory().AddItem(food, 1);
                }
                catch
                {
                }

                if (!added)
                {
                    try
                    {
                        // As a fallback, a loose copy is spawned one unit ahead of and one unit
                        // above the player's position.
                        Object.Instantiate(food,
                            p.transform.position + p.transform.forward + Vector3.up,
                            Quaternion.identity);
                    }
                    catch
                    {
                    }
                }

                // The notice is sent whether the item went to the inventory or the ground, even if
                // spawning failed. With an ItemDrop it uses the localized item name and icon;
                // otherwise it uses the prefab's object name and no icon.
                ItemDrop drop = food.GetComponent<ItemDrop>();
                p.Message(MessageHud.MessageType.TopLeft,
                    "Got " + (drop != null
                        ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                        : food.name),
                    0, drop != null && drop.m_itemData.GetIcon() != null
                        ? drop.m_itemData.GetIcon() : null);
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Offering an item only gets a reply; nothing here takes the item.
            Say("For me? Ha! Keep it, friend.");
            return true;
        }

        private void Say(string line)
        {
            // The game's own speech bubble.
            try
            {
                // The bubble has no speaker name and sits 2.2 units up. On failure the line goes
                // to the centre message without a prefix.
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 5f,
                    string.Empty, line, false);
            }
            catch
            {
                Player p = Player.m_localPlayer;
                if (p != null)
                    p.Message(MessageHud.MessageType.Center, line, 0, null);
            }
        }
    }
}
