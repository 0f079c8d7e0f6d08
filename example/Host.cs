using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Allfather.Example
{
    /// <summary>
    /// What the game has when a world is loaded, and what the loader does: the game's singletons,
    /// a few prefabs registered by name, the local player on flat ground with creatures nearby,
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
            foreach (string name in new[] { "Boar", "Greyling", "Wolf", "Deer", "FallenWarrior", "Draugr_Elite" })
                ZNetScene.instance.m_prefabs.Add(Creature(name, _prefabs, 60f).gameObject);
            foreach (string name in new[] { "SwordIron", "SledgeIron", "THSwordGold_BloodLightning", "THSwordSlayerBlood", "ShieldFlametal" })
                ObjectDB.instance.m_items.Add(Item(name));
            // The staffs' projectiles, which the fire and ice powers launch.
            foreach (string name in new[] { "staff_fireball_projectile", "staff_iceshard_projectile" })
            {
                var shot = new GameObject(name);
                shot.transform.SetParent(_prefabs, false);
                shot.AddComponent<Projectile>();
                ZNetScene.instance.m_prefabs.Add(shot);
            }

            Player = NewPlayer(new Vector3(0f, 0f, 0f));
            Creature("Boar", null, 60f).transform.position = new Vector3(3f, 0f, 8f);
            Creature("Greyling", null, 40f).transform.position = new Vector3(-4f, 0f, 10f);

            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public static Player NewPlayer(Vector3 at)
        {
            // Built inactive and then woken, as a prefab is: every part is there when Awake runs.
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var body = go.AddComponent<Rigidbody>();
            body.useGravity = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f); capsule.height = 2f; capsule.radius = 0.4f;
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>();
            go.AddComponent<VisEquipment>();
            go.AddComponent<PlayerController>();
            var p = go.AddComponent<Player>();
            p.m_name = "Viking";
            go.SetActive(true);
            Player.m_localPlayer = p;
            return p;
        }

        private static Character Creature(string name, Transform parent, float health)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            if (parent != null) go.transform.SetParent(parent, false);
            go.AddComponent<ZNetView>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.6f, 0f); capsule.height = 1.2f; capsule.radius = 0.5f;
            var c = go.AddComponent<Humanoid>();
            c.m_name = name; c.m_health = health; c.m_faction = Character.Faction.AnimalsVeg;
            go.AddComponent<MonsterAI>();
            return c;
        }

        private static GameObject Item(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs, false);
            var drop = go.AddComponent<ItemDrop>();
            var s = drop.m_itemData.m_shared;
            s.m_name = name;
            s.m_itemType = name.StartsWith("Shield") ? ItemDrop.ItemData.ItemType.Shield
                : name.StartsWith("TH") ? ItemDrop.ItemData.ItemType.TwoHandedWeapon : ItemDrop.ItemData.ItemType.OneHandedWeapon;
            s.m_damages.m_slash = 40f;
            s.m_attack = new Attack { m_attackAnimation = "swing", m_attackRange = 3f };
            s.m_secondaryAttack = new Attack { m_attackAnimation = "swing_secondary", m_attackRange = 3f };
            return go;
        }
    }
}
