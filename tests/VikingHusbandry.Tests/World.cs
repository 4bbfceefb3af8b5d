/*
 * Test fixture that builds a fresh game world for each test: network, scene, HUD and an inactive
 * prefab root, with the plug-in loaded last. Tests build objects through Spawn and Prefab, then
 * step time with Frames and read back HUD messages. Static state (the world's root objects, the
 * loader's plug-in table, a synchronization handler and held input) is reset on construction.
 * Parallel test runs are turned off because that state is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingHusbandry.Tests
{
    /// <summary>
    /// The game as the tests drive it: its network, scene and HUD objects, and the plug-in loaded the
    /// way the loader loads it. Dispose unloads the plug-in and removes every object.
    /// </summary>
    internal sealed class World : IDisposable
    {
        public readonly ZNet Net;
        public readonly ZNetScene Scene;
        public readonly MessageHud Hud;
        public readonly VikingHusbandryPlugin Plugin;
        private readonly Transform m_prefabRoot;

        public World(bool withJotunn = false)
        {
            // Clears root objects left by an earlier test before anything new is built.
            RemoveAll();
            // Empties the loader's table so the only entry is the optional Jotunn one added below.
            Chainloader.PluginInfos.Clear();
            if (withJotunn)
            {
                Chainloader.PluginInfos["com.jotunn.jotunn"] = new PluginInfo();
            }
            // Sets the non-public static field behind OnConfigurationSynchronized to null, so
            // handlers added in an earlier test are not carried over.
            typeof(SynchronizationManager).GetField(nameof(SynchronizationManager.OnConfigurationSynchronized), BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // Clears the static input state so no key or button held in another test is still
            // down.
            ZInput.s_heldKeys.Clear();
            ZInput.s_heldButtons.Clear();
            ZInput.s_pressedButtons.Clear();
            ZInput.s_gamepadActive = false;

            Net = new GameObject("_ZNet").AddComponent<ZNet>();
            Net.m_netTime = 10000.0;
            Scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            Hud = new GameObject("_MessageHud").AddComponent<MessageHud>();
            var prefabRoot = new GameObject("_Prefabs");
            prefabRoot.SetActive(false);
            m_prefabRoot = prefabRoot.transform;

            // Added last: AddComponent on an active object runs Awake at once, so the network,
            // scene and HUD objects already exist when the plug-in wakes.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<VikingHusbandryPlugin>();
        }

        public void Dispose()
        {
            // The plug-in's object is destroyed first; RemoveAll then takes every remaining root.
            UnityEngine.Object.Destroy(Plugin.gameObject);
            RemoveAll();
        }

        private static void RemoveAll()
        {
            // Takes inactive objects too, such as the prefab root, but only roots, since
            // destroying a root also removes its children.
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null))
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>All components are on the object before any Awake runs, as with a prefab.</summary>
        public GameObject Spawn(string name, Vector3 position, Action<GameObject> setup)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            // Setup runs while the object is inactive; SetActive(true) then wakes all its
            // components together.
            setup(go);
            go.SetActive(true);
            return go;
        }

        /// <summary>A prefab in ZNetScene: it lives under an inactive root, so it never wakes or updates.</summary>
        public GameObject Prefab(string name, Action<GameObject> setup)
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_prefabRoot);
            setup(go);
            Scene.m_prefabs.Add(go);
            return go;
        }

        /// <summary>A creature with the game's taming parts: net view, animation, character, MonsterAI, Tameable.</summary>
        public static void CreatureParts(GameObject go, string displayName)
        {
            go.AddComponent<ZNetView>();
            go.AddComponent<ZSyncAnimation>();
            go.AddComponent<Character>().m_name = displayName;
            go.AddComponent<MonsterAI>();
            go.AddComponent<Tameable>();
        }

        public Character Creature(string name, Vector3 position, bool tamed, Action<GameObject> extra = null)
        {
            GameObject go = Spawn(name, position, g =>
            {
                // The display name comes from Utils.GetPrefabName applied to the object's name.
                CreatureParts(g, Utils.GetPrefabName(name));
                extra?.Invoke(g);
            });
            var character = go.GetComponent<Character>();
            // Tamed state is set only after Spawn returns, once the components are awake.
            character.SetTamed(tamed);
            return character;
        }

        public Player Player(string name, Vector3 position)
        {
            // The object name is fixed; the given name becomes the player's m_playerName.
            GameObject go = Spawn("Player(Clone)", position, g =>
            {
                g.AddComponent<ZNetView>();
                g.AddComponent<ZSyncAnimation>();
                g.AddComponent<Player>().m_playerName = name;
            });
            return go.GetComponent<Player>();
        }

        public static ItemDrop.ItemData Item(string name, int stack)
        {
            // Only the stack and the shared name are set; every other field keeps its default.
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = name;
            return item;
        }

        /// <summary>An item prefab, for a creature's m_consumeItems or a drop table.</summary>
        public ItemDrop ItemPrefab(string name) => Prefab(name, g => g.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant()).GetComponent<ItemDrop>();

        /// <summary>
        /// Passes dt to Time.RunFrame count times, so Frames(10) with the default step hands it 1.0
        /// in total.
        /// </summary>
        public void Frames(int count, float dt = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                Time.RunFrame(dt);
            }
        }

        /// <summary>
        /// Texts in the order they sit in m_shown.
        /// </summary>
        public List<string> Messages => Hud.m_shown.Select(m => m.text).ToList();

        /// <summary>
        /// Null when the HUD has shown nothing.
        /// </summary>
        public string LastMessage => Hud.m_shown.Count > 0 ? Hud.m_shown[Hud.m_shown.Count - 1].text : null;
    }
}
