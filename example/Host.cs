using BepInEx;
using UnityEngine;

namespace Allfather.Example
{
    /// <summary>
    /// What the game has when a world is loaded, and what the loader does: the game's singletons,
    /// the prefabs, items, skies and tunes the jobs look up by name, the world's objects and the
    /// local player on flat ground with creatures ahead,
    /// and the plug-in's GameObject with Plugin added (so its Awake binds the settings and
    /// applies the patches).
    /// </summary>
    public static class Host
    {
        public static Player Player;
        public static Plugin Plugin;

        // Prefabs live under an inactive root, so they stay out of the scene until copied.
        private static Transform _prefabs;

        public static void Load(string configPath)
        {
            Paths.ConfigPath = configPath;
            var game = new GameObject("Game");
            game.AddComponent<ZNet>();
            game.AddComponent<Game>();
            game.AddComponent<ZNetScene>();
            game.AddComponent<ObjectDB>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<EnvMan>();
            game.AddComponent<Minimap>();
            game.AddComponent<MessageHud>();
            game.AddComponent<Chat>();
            game.AddComponent<Hud>();
            game.AddComponent<MusicMan>();
            new ZDOMan();
            WorldGenerator.instance = new WorldGenerator();
            ZNet.World = new global::World { m_name = "Midgard", m_seed = 42 };
            var cam = new GameObject("Main Camera");
            Camera.main = cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();

            _prefabs = new GameObject("Prefabs").transform;
            _prefabs.gameObject.SetActive(false);
            ZNetScene.instance.m_prefabs.Add(PlayerPrefab());
            // The creatures the shapes, Loki's Trick, the summons, the Trial and Valhalla's herds name.
            foreach (string name in new[] { "Boar", "Greyling", "Wolf", "Deer", "FallenWarrior", "Draugr_Elite", "Draugr", "Bjorn", "Hare",
                "Lox", "Asksvin", "Neck", "Bat", "Hatchling", "Deathsquito", "Volture", "Gjall", "Troll", "Fenring", "Abomination",
                "StoneGolem", "Greydwarf_Elite", "Skeleton", "GoblinBrute", "Goblin", "SeekerBrute", "Seeker", "Morgen", "Charred_Melee",
                "JotunWarrior", "Wraith", "FallenValkyrie", "Surtling", "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing",
                "SeekerQueen", "Fader", "Hen", "Tick", "Serpent", "Moose", "Seal" })
                ZNetScene.instance.m_prefabs.Add(Creature(name).gameObject);
            // The items the armory, the weapons of Ragnarök, the armour sets, Draupnir, the Trial and the feast name.
            var items = new (ItemDrop.ItemData.ItemType type, int stack, string[] names)[]
            {
                (ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, new[] { "SpearGold_BloodLightning", "SwordGold_BloodLightning",
                    "SwordGold_FrostFire", "SwordDyrnwyn", "SwordMistwalker", "MaceSilver", "SwordNiedhoggLightning", "AxeJotunBane",
                    "SpearChitin", "SwordNiedhoggBlood", "SpearSplitner_Lightning", "SwordIron", "AxeIron", "MaceIron", "SpearBronze",
                    "KnifeCopper", "AxeBronze", "AxeBlackMetal", "FishingRod" }),
                (ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, new[] { "THSwordGold_BloodLightning", "SledgeGold_BloodLightning",
                    "BattleaxeGold_BloodLightning", "AtgeirGold_BloodLightning", "THSwordGold_FrostFire", "SledgeGold_FrostFire",
                    "THSwordKrom", "THSwordSlayerLightning", "AxeBerzerkrLightning", "SledgeDemolisher", "AtgeirHimminAfl",
                    "KnifeSkollAndHati", "FistFenrirClaw", "THSwordSlayerBlood", "SledgeGold", "BattleaxeGold_FrostFire",
                    "AtgeirGold_FrostFire", "FistGold_BloodLightning", "Battleaxe", "SledgeIron", "AtgeirIron", "PickaxeIron",
                    "Scythe", "PickaxeBlackMetal" }),
                (ItemDrop.ItemData.ItemType.Bow, 1, new[] { "BowGold_BloodLightning", "BowDraugrFang", "CrossbowRipperLightning",
                    "BowAshlandsStorm", "BowFineWood", "BowHuntsman" }),
                (ItemDrop.ItemData.ItemType.Shield, 1, new[] { "ShieldGold", "ShieldSerpentscale", "ShieldFlametal", "ShieldBlackmetal",
                    "ShieldBanded", "ShieldWood" }),
                (ItemDrop.ItemData.ItemType.Tool, 1, new[] { "Hammer", "Hoe", "Cultivator" }),
                (ItemDrop.ItemData.ItemType.Torch, 1, new[] { "Torch" }),
                (ItemDrop.ItemData.ItemType.None, 1, new[] { "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeOdin",
                    "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh", "HelmetFenring", "ArmorFenringChest",
                    "ArmorFenringLegs", "CapeWolf", "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "HelmetCarapace", "ArmorCarapaceChest",
                    "ArmorCarapaceLegs", "CapeFeather", "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands",
                    "CapeAsksvin", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "HelmetRoot", "ArmorRootChest", "ArmorRootLegs",
                    "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox",
                    "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "HelmetTrollLeather", "ArmorTrollLeatherChest",
                    "ArmorTrollLeatherLegs", "CapeTrollHide", "CapeLinen", "ArmorTunic1", "ArmorTunic2", "ArmorTunic3", "ArmorTunic4",
                    "ArmorTunic5", "ArmorTunic6", "ArmorTunic7", "ArmorTunic8", "ArmorTunic9", "ArmorTunic10" }),
                (ItemDrop.ItemData.ItemType.None, 999, new[] { "ArrowBloodGold", "ArrowCharred", "BoltCharred", "ArrowIron", "ArrowFire",
                    "FishingBait", "Coins", "Ruby", "AmberPearl", "Amber", "SilverNecklace", "Thunderstone",
                    "CookedMeat", "CookedDeerMeat", "BoarJerky", "WolfJerky", "CarrotSoup", "TurnipStew", "QueensJam", "Sausages",
                    "SerpentStew", "FishWraps", "LoxPie", "Bread", "MeatPlatter", "HoneyGlazedChicken", "MisthareSupreme", "Honey",
                    "Raspberry", "Blueberries", "Cloudberry", "CookedLoxMeat", "Salad", "MushroomOmelette", "FishAndBread",
                    "MagicallyStuffedShroom", "CookedHareMeat", "CookedChickenMeat", "CookedWolfMeat", "FishCooked", "Carrot", "Turnip",
                    "Onion", "Mushroom", "MushroomYellow", "MeadTasty", "MeadHealthMedium", "MeadStaminaMedium", "Eitr" }),
            };
            foreach (var (type, stack, names) in items)
                foreach (string name in names)
                    ObjectDB.instance.m_items.Add(Item(name, type, stack));
            // The staffs' projectiles, which the fire and ice powers launch.
            foreach (string name in new[] { "staff_fireball_projectile", "staff_iceshard_projectile", "staff_thunderblood_projectile" })
                Prefab(name).AddComponent<Projectile>();
            // Valhalla: the hall plan's building pieces (the throne and benches with their seats), Odin's figure and rest.
            foreach (string name in new[] { "Piece_grausten_floor_4x4", "Piece_grausten_wall_4x2", "hearth", "piece_maypole", "sign" })
                Piece(name);
            Piece("piece_table", solid: true).transform.localScale = new Vector3(1.6f, 1f, 1f);   // a 1.6 × 1 m top
            Piece("piece_throne01", seats: 1);
            Piece("piece_bench01", seats: 2);
            Prefab("odin");
            // Valhalla's ring of stones, and the bushes and mushrooms planted on the island.
            foreach (string name in new[] { "highstone", "highstone_2", "RaspberryBush", "BlueberryBush", "CloudberryBush",
                "LingonberryBush", "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue", "Pickable_Thistle",
                "Pickable_Dandelion" })
                Prefab(name);
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            ObjectDB.instance.m_StatusEffects.Add(rested);
            // The skies the weather wheel names (Midgard's own is the first), and the tunes of the storm, the feast and the Trial.
            foreach (string sky in new[] { "Misty", "Clear", "ThunderStorm", "Rain", "SnowStorm", "Ashrain", "Eikthyr", "Bonemass", "Moder",
                "GoblinKing", "Queen", "Fader" })
                EnvMan.instance.m_environments.Add(new EnvSetup { m_name = sky });
            foreach (string track in new[] { "boss_eikthyr", "haldor", "CombatEventL4" })
                MusicMan.instance.m_music.Add(new MusicMan.Track { m_name = track, m_clips = new AudioClip[1] });

            // The world's objects: a rock, a copper deposit, a tree, a wall and a treasure chest near the start,
            // burial chambers farther off, and a dolmen among the places the world may hold.
            Prefab("Rock_3", "static_solid").AddComponent<Destructible>();
            Prefab("rock4_copper", "static_solid").AddComponent<MineRock5>();
            Prefab("Beech1", "Default").AddComponent<TreeBase>();
            Piece("wood_wall", solid: true);
            Prefab("TreasureChest_meadows").AddComponent<Container>();
            foreach (var (name, at) in new[] { ("Rock_3", new Vector3(8f, 0f, 6f)), ("rock4_copper", new Vector3(12f, 0f, 2f)),
                ("Beech1", new Vector3(-8f, 0f, 6f)), ("wood_wall", new Vector3(-12f, 0f, 2f)), ("TreasureChest_meadows", new Vector3(0f, 0f, -8f)) })
                Object.Instantiate(ZNetScene.instance.GetPrefab(name), at, Quaternion.identity).name = name;
            Object.FindObjectOfType<Container>().GetInventory().AddItem("Coins", 50, 1, 0, 0L, "");
            var crypt = new ZoneSystem.ZoneLocation { m_prefabName = "Crypt3" };
            ZoneSystem.instance.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_location = crypt, m_position = new Vector3(0f, 0f, 400f) });
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
                { m_prefabName = "Dolmen01", m_prefab = new AssetRef<GameObject>(Prefab("Dolmen01")), m_exteriorRadius = 12f });

            Player = Game.instance.SpawnPlayer(new Vector3(0f, 0f, 0f));
            Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(3f, 0f, 22f), Quaternion.identity);
            Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), new Vector3(-4f, 0f, 25f), Quaternion.identity);

            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // The player's body, as the game keeps it: every part is there when a copy wakes.
        private static GameObject PlayerPrefab()
        {
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.transform.SetParent(_prefabs, false);
            go.AddComponent<ZNetView>();
            var body = go.AddComponent<Rigidbody>();
            body.useGravity = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f); capsule.height = 2f; capsule.radius = 0.4f;
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>();
            // The bones the flight pose finds by name: each limb a chain, each bone 0.3 m on from the one before.
            foreach (var (at, step, bones) in new[]
            {
                (new Vector3(-0.2f, 1.5f, 0f), Vector3.down, new[] { "LeftArm", "LeftForeArm", "LeftHand" }),
                (new Vector3(0.2f, 1.5f, 0f), Vector3.down, new[] { "RightArm", "RightForeArm", "RightHand" }),
                (new Vector3(-0.1f, 0.9f, 0f), Vector3.down, new[] { "LeftUpLeg", "LeftLeg", "LeftFoot" }),
                (new Vector3(0.1f, 0.9f, 0f), Vector3.down, new[] { "RightUpLeg", "RightLeg", "RightFoot" }),
                (new Vector3(0f, 1.6f, 0f), Vector3.up, new[] { "Neck", "Head" }),
            })
            {
                Transform bone = visual.transform;
                for (int i = 0; i < bones.Length; i++)
                {
                    var next = new GameObject(bones[i]).transform;
                    next.SetParent(bone, false);
                    next.localPosition = i == 0 ? at : step * 0.3f;
                    bone = next;
                }
            }
            // The body that is drawn.
            var skin = new GameObject("body");
            skin.transform.SetParent(visual.transform, false);
            skin.AddComponent<SkinnedMeshRenderer>();
            go.AddComponent<VisEquipment>();
            go.AddComponent<PlayerController>();
            go.AddComponent<Player>().m_name = "Viking";
            return go;
        }

        // A creature as the game keeps it: a body that falls, an animator that swings, and the attack it carries.
        private static Character Creature(string name)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            go.transform.SetParent(_prefabs, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().useGravity = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.6f, 0f); capsule.height = 1.2f; capsule.radius = 0.5f;
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>().parameters = new[] { new AnimatorControllerParameter { name = "swing", type = AnimatorControllerParameterType.Trigger } };
            var c = go.AddComponent<Humanoid>();
            c.m_name = name; c.m_health = 60f; c.m_faction = Character.Faction.AnimalsVeg;
            c.m_defaultItems = new[] { _attack ??= Item("attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1) };
            go.AddComponent<MonsterAI>();
            return c;
        }

        private static GameObject _attack;

        private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs, false);
            go.AddComponent<MeshRenderer>();
            var s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = name;
            s.m_itemType = type;
            s.m_maxStackSize = stack;
            if (type == ItemDrop.ItemData.ItemType.None) return go;
            s.m_damages.m_slash = 40f;
            s.m_attack = new Attack { m_attackAnimation = "swing", m_attackRange = 3f };
            s.m_secondaryAttack = new Attack { m_attackAnimation = "swing_secondary", m_attackRange = 3f };
            return go;
        }

        // A prefab registered by name; one given a layer is solid, with a box.
        private static GameObject Prefab(string name, string layer = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs, false);
            go.AddComponent<ZNetView>();
            if (layer != null) { go.layer = LayerMask.NameToLayer(layer); go.AddComponent<BoxCollider>(); }
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        // A building piece, solid or not, with seats where people sit.
        private static GameObject Piece(string name, int seats = 0, bool solid = false)
        {
            var go = Prefab(name, solid ? "piece" : null);
            go.AddComponent<Piece>();
            go.AddComponent<WearNTear>();
            for (int i = 0; i < seats; i++)
            {
                var seat = new GameObject("seat");
                seat.transform.SetParent(go.transform, false);
                seat.transform.localPosition = new Vector3(i * 1.2f - 0.6f * (seats - 1), 0.5f, 0f);
                seat.AddComponent<Chair>().m_attachPoint = seat.transform;
            }
            return go;
        }
    }
}
