/*
 * Tests turning built chests into feeding troughs and fattening tamed boars from them, in a
 * simulated World. An alt-use on a valid chest sets a ZDO flag. A TroughVisualizer hides the chest
 * model and shows a frame plus a feed mound that follows the stock. The visualizer also rereads
 * the flag every few frames. Hungry tamed boars within the scent radius walk to the nearest trough
 * holding their food and eat one item, which raises a ZDO feed count. FatteningManager turns that
 * count into a drop multiplier applied when the boar dies. The helpers build chests, troughs and
 * boars, and hold the alt key for alt-uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features.Trough;
using Xunit;

namespace VikingHusbandry.Tests
{
    public class TroughTests
    {
        /// <summary>
        /// ZDO int key marking a container as a trough: 1 is a trough, 0 is a chest again after
        /// reverting.
        /// </summary>
        private static readonly int s_troughFlag = "VH_IsTrough".GetStableHashCode();

        /// <summary>A built chest: net view first, a Piece, the model's renderer under "New" and a lid shown while open.</summary>
        private static Container Chest(World world, string name, Vector3 position, bool piece = true, Action<GameObject> extra = null)
        {
            GameObject go = world.Spawn(name, position, g =>
            {
                g.AddComponent<ZNetView>();
                if (piece)
                {
                    g.AddComponent<Piece>();
                }
                var model = new GameObject("New");
                model.transform.SetParent(g.transform, false);
                model.AddComponent<MeshRenderer>();
                var lid = new GameObject("Open");
                lid.transform.SetParent(model.transform, false);
                lid.AddComponent<MeshRenderer>();
                lid.SetActive(false);
                Container container = g.AddComponent<Container>();
                container.m_open = lid;
                extra?.Invoke(g);
            });
            return go.GetComponent<Container>();
        }

        private static Container Trough(World world, Vector3 position, params ItemDrop.ItemData[] items)
        {
            Container chest = Chest(world, "piece_chest_wood(Clone)", position);
            // Converts without a player, so no HUD message is shown. Items are added after the
            // conversion.
            TroughRegistry.ToggleTrough(chest, null);
            foreach (ItemDrop.ItemData item in items)
            {
                chest.GetInventory().AddItem(item);
            }
            return chest;
        }

        private static Character Boar(World world, Vector3 position, bool tamed, ItemDrop food, int feeds = 0, Action<GameObject> extra = null)
        {
            Character boar = world.Creature("Boar(Clone)", position, tamed, g =>
            {
                if (food != null)
                {
                    // The boar eats only prefabs in m_consumeItems; a null food leaves that list
                    // untouched.
                    g.GetComponent<MonsterAI>().m_consumeItems.Add(food);
                }
                extra?.Invoke(g);
            });
            if (feeds > 0)
            {
                // Preloads the feed count through the same ZDO key that FatteningManager reads.
                boar.GetComponent<ZNetView>().GetZDO().Set(FatteningManager.FeedCountHash, feeds);
            }
            return boar;
        }

        private static bool Use(Container chest, Player player, bool alt)
        {
            if (alt)
            {
                // ZInput.s_heldKeys is static, so the key is always removed in finally; otherwise
                // it would stay held for later uses and tests.
                ZInput.s_heldKeys.Add(KeyCode.LeftAlt);
            }
            try
            {
                return chest.Interact(player, false, alt);
            }
            finally
            {
                ZInput.s_heldKeys.Remove(KeyCode.LeftAlt);
            }
        }

        /// <summary>
        /// Includes inactive children, so the lid's renderer counts too. Shown and hidden need
        /// every renderer to agree.
        /// </summary>
        private static bool ChestShown(Container chest) => chest.transform.Find("New").GetComponentsInChildren<Renderer>(true).All(r => r.enabled);

        private static bool ChestHidden(Container chest) => chest.transform.Find("New").GetComponentsInChildren<Renderer>(true).All(r => !r.enabled);

        /// <summary>
        /// Counts every clone in the scene, so totals build up over the kills within one test.
        /// </summary>
        private static int Dropped(string prefab) => UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == prefab + "(Clone)");

        private static void Kill(Character character) => character.Damage(new HitData { m_damage = { m_blunt = 1000f } });

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Toggle_AltUseTurnsABuiltChestIntoATroughAndBack()
        {
            using (var world = new World())
            {
                Player player = world.Player("Astrid", Vector3.zero);
                Container chest = Chest(world, "piece_chest_wood(Clone)", Vector3.zero);
                ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();

                // A plain chest's hover text ends with the conversion hint.
                Assert.EndsWith("\n[<color=yellow><b>[button_lalt]+[KEY_Use]</b></color>] Convert to Feeding Trough", chest.GetHoverText());

                // The alt-use returns true but does not open the chest; it flips the flag and
                // posts a top-left message.
                Assert.True(Use(chest, player, alt: true));
                Assert.False(chest.IsInUse());
                Assert.Equal((MessageHud.MessageType.TopLeft, "Feeding Trough"), world.Hud.m_shown.Last());
                Assert.Equal(1, zdo.GetInt(s_troughFlag));
                chest.GetInventory().AddItem(World.Item("$item_raspberry", 3));
                string[] lines = chest.GetHoverText().Split('\n');
                // The trough hover starts with a title and item count (3 raspberries here). The
                // game's own "Chest" line follows, and the revert hint comes last.
                Assert.Equal("<color=green><b>Feeding Trough</b></color> (3 items)", lines.First());
                Assert.Equal("Chest", lines[1]);
                Assert.Equal("[<color=yellow><b>[button_lalt]+[KEY_Use]</b></color>] Revert to Chest", lines.Last());

                Assert.True(Use(chest, player, alt: true));
                Assert.False(chest.IsInUse());
                Assert.Equal("Standard Chest", world.LastMessage);
                // Reverting writes 0 explicitly, since reading with a -1 default still gives 0.
                Assert.Equal(0, zdo.GetInt(s_troughFlag, -1));

                // A plain use still opens the container as a chest.
                Assert.True(Use(chest, player, alt: false));
                Assert.True(chest.IsInUse());

                // Rejected containers: a barrel by its name, a cart because m_wagon is set, and a
                // chest with no Piece. For each, alt-use just opens it, and no hint, flag or
                // visualizer appears.
                foreach (Container other in new[]
                {
                    Chest(world, "piece_chest_barrel(Clone)", Vector3.zero),
                    Chest(world, "Cart(Clone)", Vector3.zero, extra: g => g.GetComponent<Container>().m_wagon = g),
                    Chest(world, "piece_chest_wood(Clone)", Vector3.zero, piece: false),
                })
                {
                    Assert.DoesNotContain("Feeding Trough", other.GetHoverText());
                    Assert.True(Use(other, player, alt: true));
                    Assert.True(other.IsInUse());
                    Assert.Equal(0, other.GetComponent<ZNetView>().GetZDO().GetInt(s_troughFlag));
                    Assert.Null(other.GetComponent<TroughVisualizer>());
                }
                // Only the two toggles on the valid chest posted messages.
                Assert.Equal(2, world.Messages.Count);
            }
        }

        [Fact]
        public void Look_TroughHidesTheChestAndShowsFrameAndAMoundThatFollowsTheStock()
        {
            using (var world = new World())
            {
                Player player = world.Player("Astrid", Vector3.zero);
                Container chest = Chest(world, "piece_chest_wood(Clone)", Vector3.zero);
                // One frame lets the visualizer settle; before any conversion the chest is fully
                // shown and has no visual.
                world.Frames(1);
                Assert.True(ChestShown(chest));
                Assert.Null(chest.transform.Find("VH_TroughVisual"));

                Use(chest, player, alt: true);
                Transform visual = chest.transform.Find("VH_TroughVisual");
                Transform mound = visual.Find("VH_FeedMound");
                Assert.True(ChestHidden(chest));
                Assert.True(visual.gameObject.activeSelf);
                // The frame mesh is generated with 264 vertices.
                Assert.Equal(264, visual.Find("VH_TroughFrame").GetComponent<MeshFilter>().sharedMesh.vertexCount);
                Assert.True(visual.GetComponentsInChildren<Renderer>(true).All(r => r.enabled));
                // The mound stays inactive while the trough is empty.
                Assert.False(mound.gameObject.activeSelf);

                ItemDrop.ItemData berries = World.Item("$item_raspberry", 15);
                chest.GetInventory().AddItem(berries);
                Assert.True(mound.gameObject.activeSelf);
                // With 15 berries the mound sits at local height 0.32, and it hides again once
                // they are removed.
                Assert.Equal(0.32f, mound.localPosition.y, 3);
                chest.GetInventory().RemoveItem(berries, 15);
                Assert.False(mound.gameObject.activeSelf);

                // Opening a trough activates the lid object, but its renderer stays disabled, so
                // the chest model remains hidden.
                Assert.True(Use(chest, player, alt: false));
                Assert.True(chest.m_open.activeSelf);
                Assert.True(ChestHidden(chest));

                Use(chest, player, alt: true);
                Assert.True(ChestShown(chest));
                Assert.False(visual.gameObject.activeSelf);

                // Setting the flag directly, without Interact, is noticed within 11 frames by the
                // visualizer's periodic check.
                chest.GetComponent<ZNetView>().GetZDO().Set(s_troughFlag, 1);
                world.Frames(11);
                Assert.True(ChestHidden(chest));
                Assert.True(visual.gameObject.activeSelf);
            }
        }

        [Fact]
        public void Foraging_HungryTamedBoarWalksToTheTroughAndEatsOne()
        {
            using (var world = new World())
            {
                ItemDrop raspberry = world.ItemPrefab("Raspberry");
                ItemDrop.ItemData stack = World.Item("$item_raspberry", 5);
                Container trough = Trough(world, Vector3.zero, stack);
                Character boar = Boar(world, new Vector3(10f, 0f, 0f), tamed: true, raspberry);
                var tameable = boar.GetComponent<Tameable>();
                // A freshly tamed boar starts hungry, which is what lets it forage.
                Assert.True(tameable.IsHungry());

                world.Frames(10);
                // Ten frames move it about 2 units from x = 10 toward the trough, and it eats
                // nothing while still far away.
                Assert.InRange(boar.transform.position.x, 7.9f, 8.1f);
                Assert.Equal(5, stack.m_stack);

                world.Frames(40);
                // Eating happens once it stands 2 to 2.5 units from the trough. Eating uses one
                // berry, fires the game's "consume" trigger, ends hunger and raises the feed count
                // to 1.
                Assert.InRange(Vector3.Distance(boar.transform.position, trough.transform.position), 2f, 2.5f);
                Assert.Equal(4, stack.m_stack);
                Assert.Equal(new[] { "consume" }, boar.GetZAnim().m_triggers);
                Assert.False(tameable.IsHungry());
                Assert.Equal(1, FatteningManager.GetFeedCount(boar));
            }
        }

        [Fact]
        public void Fattening_HoverShowsTheBonusAndGuaranteedDropsGrowOnDeath()
        {
            using (var world = new World())
            {
                GameObject meat = world.Prefab("RawMeat", g => g.AddComponent<ItemDrop>());
                // Each boar has a guaranteed drop of exactly 10 RawMeat, so any change in the
                // count comes from the fattening bonus.
                Action<GameObject> drops = g => g.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 10, m_amountMax = 10 });
                Character fat = Boar(world, Vector3.zero, tamed: true, null, feeds: 10, drops);
                Character lean = Boar(world, Vector3.zero, tamed: true, null, feeds: 0, drops);
                Character wild = Boar(world, Vector3.zero, tamed: false, null, feeds: 10, drops);

                // Ten feeds show +32%, matching the 1.31606 multiplier the theory row expects for
                // 10 feeds, a 0.5 maximum bonus and a half-life of 10.
                Assert.Contains("\n<color=#e6c66e>[Fattened: +32% yield (10 fed)]</color>", fat.GetComponent<Tameable>().GetHoverText());
                Assert.DoesNotContain("Fattened", lean.GetComponent<Tameable>().GetHoverText());

                Kill(fat);
                // 10 × 1.316 = 13.16, so the fat boar drops 13 or 14 depending on how the fraction
                // is resolved.
                Assert.InRange(Dropped("RawMeat"), 13, 14);
                Kill(lean);
                Kill(wild);
                // The lean tamed boar (0 feeds) and the wild one (10 feeds but not tamed) each add
                // an unscaled 10, bringing the total to 33 or 34.
                Assert.InRange(Dropped("RawMeat"), 33, 34);
            }
        }

        // ---------------------------------------------------------------- rules

        [Theory]
        [InlineData("piece_chest_wood(Clone)", true)]
        [InlineData("Piece_Chest_Private(Clone)", true)]
        [InlineData("piece_chest_barrel(Clone)", false)]
        [InlineData("cart_chest(Clone)", false)]
        [InlineData("wagon_chest(Clone)", false)]
        [InlineData("ship_chest(Clone)", false)]
        [InlineData("karve_chest(Clone)", false)]
        [InlineData("piece_workbench(Clone)", false)]
        public void IsValidChest_NeedsChestInTheNameAndNoneOfTheExcludedWords(string name, bool valid)
        {
            using (var world = new World())
            {
                Container container = Chest(world, name, Vector3.zero);
                Assert.Equal(valid, TroughRegistry.IsValidChest(container));
                // A TroughVisualizer is attached only to containers that pass IsValidChest.
                Assert.Equal(valid, container.GetComponent<TroughVisualizer>() != null);
            }
        }

        [Fact]
        public void IsValidChest_RefusesWagonsUnbuiltChestsAndChestsOnCreaturesIncineratorsOrShips()
        {
            using (var world = new World())
            {
                const string name = "piece_chest_wood(Clone)";
                Character lox = world.Creature("Lox(Clone)", Vector3.zero, tamed: true);
                GameObject ship = world.Spawn("Karv(Clone)", Vector3.zero, g => g.AddComponent<Ship>());
                GameObject house = world.Spawn("house", Vector3.zero, g => g.AddComponent<Piece>());

                // Rejected: null, any set m_wagon (even a house), a chest with no Piece of its own
                // or from a parent, a chest on a creature or a ship, and an incinerator. A chest
                // under a built Piece passes without its own Piece.
                Assert.False(TroughRegistry.IsValidChest(null));
                Assert.False(TroughRegistry.IsValidChest(Chest(world, name, Vector3.zero, extra: g => g.GetComponent<Container>().m_wagon = house)));
                Assert.False(TroughRegistry.IsValidChest(Chest(world, name, Vector3.zero, piece: false)));
                Assert.False(TroughRegistry.IsValidChest(Chest(world, name, Vector3.zero, extra: g => g.transform.SetParent(lox.transform))));
                Assert.False(TroughRegistry.IsValidChest(Chest(world, name, Vector3.zero, extra: g => g.AddComponent<Incinerator>())));
                Assert.False(TroughRegistry.IsValidChest(Chest(world, name, Vector3.zero, extra: g => g.transform.SetParent(ship.transform))));
                Assert.True(TroughRegistry.IsValidChest(Chest(world, name, Vector3.zero, piece: false, extra: g => g.transform.SetParent(house.transform))));
            }
        }

        [Fact]
        public void FindClosestTroughWithFood_PicksTheNearestStockedTroughStrictlyInsideTheRadius()
        {
            using (var world = new World())
            {
                var food = new List<ItemDrop> { world.ItemPrefab("Raspberry") };
                // Decoys the search must skip: a carrot-only trough at 3, a stocked plain chest at
                // 2, and a destroyed stocked trough at 1. The near trough is exactly 8 away.
                Container far = Trough(world, new Vector3(12f, 0f, 0f), World.Item("$item_raspberry", 1));
                ItemDrop.ItemData nearStock = World.Item("$item_raspberry", 1);
                Container near = Trough(world, new Vector3(0f, 0f, -8f), nearStock);
                Trough(world, new Vector3(3f, 0f, 0f), World.Item("$item_carrot", 9));
                Chest(world, "piece_chest_wood(Clone)", new Vector3(2f, 0f, 0f)).GetInventory().AddItem(World.Item("$item_raspberry", 9));
                UnityEngine.Object.Destroy(Trough(world, new Vector3(1f, 0f, 0f), World.Item("$item_raspberry", 9)).gameObject);

                Assert.Same(near, TroughRegistry.FindClosestTroughWithFood(Vector3.zero, food, 20f));
                // The distance test is strict: a radius of exactly 8 misses the trough at 8, while
                // 8.01 finds it.
                Assert.Null(TroughRegistry.FindClosestTroughWithFood(Vector3.zero, food, 8f));
                Assert.Same(near, TroughRegistry.FindClosestTroughWithFood(Vector3.zero, food, 8.01f));
                // Removing the near trough's only berry leaves it with no stock, so the search
                // falls back to the stocked trough at 12.
                near.GetInventory().RemoveOneItem(nearStock);
                Assert.Same(far, TroughRegistry.FindClosestTroughWithFood(Vector3.zero, food, 20f));
            }
        }

        [Fact]
        public void Foraging_IgnoresTroughsBeyondTheScentRadiusOrWithoutItsFoodAndWildOrFedBoars()
        {
            using (var world = new World())
            {
                ItemDrop raspberry = world.ItemPrefab("Raspberry");
                ItemDrop.ItemData berries = World.Item("$item_raspberry", 5);
                ItemDrop.ItemData carrots = World.Item("$item_carrot", 5);
                // The hungry boar at the origin finds the berry trough 25 away out of reach and
                // the carrot trough at 3 the wrong food. The wild boar at 24 and the just-fed boar
                // at 26 stand right beside the berries but must stay put.
                Trough(world, new Vector3(25f, 0f, 0f), berries);
                Trough(world, new Vector3(3f, 0f, 0f), carrots);
                Character hungry = Boar(world, Vector3.zero, tamed: true, raspberry);
                Character wild = Boar(world, new Vector3(24f, 0f, 0f), tamed: false, raspberry);
                Character fed = Boar(world, new Vector3(26f, 0f, 0f), tamed: true, raspberry);
                // Recording the last feeding as now makes this tamed boar not hungry.
                fed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, world.Net.GetTime().Ticks);

                world.Frames(20);
                Assert.Equal(new Vector3(0f, 0f, 0f), hungry.transform.position);
                Assert.Equal(new Vector3(24f, 0f, 0f), wild.transform.position);
                Assert.Equal(new Vector3(26f, 0f, 0f), fed.transform.position);
                Assert.Equal(5, berries.m_stack);
                Assert.Equal(5, carrots.m_stack);

                // Widening the scent radius to 30 brings the berry trough into reach, and the
                // hungry boar moves about 1 unit in 5 frames.
                ModConfig.ScentRadius.Value = 30f;
                world.Frames(5);
                Assert.InRange(hungry.transform.position.x, 0.9f, 1.1f);
            }
        }

        [Fact]
        public void TroughFood_IsCountedAndTakenBySharedName()
        {
            using (var world = new World())
            {
                ItemDrop raspberry = world.ItemPrefab("Raspberry");
                ItemDrop carrot = world.ItemPrefab("Carrot");
                ItemDrop.ItemData stones = World.Item("$item_stone", 4);
                ItemDrop.ItemData berries = World.Item("$item_raspberry", 3);
                ItemDrop.ItemData carrots = World.Item("$item_carrot", 1);
                Container trough = Trough(world, Vector3.zero, stones, berries, carrots);

                // Matching is by shared item name: raspberry counts 3, raspberry and carrot count
                // 4, and a null or empty food list counts all 8 items, stones included.
                Assert.Equal(3, TroughRegistry.CountAcceptableFood(trough, new List<ItemDrop> { raspberry }));
                Assert.Equal(4, TroughRegistry.CountAcceptableFood(trough, new List<ItemDrop> { carrot, raspberry }));
                Assert.Equal(8, TroughRegistry.CountAcceptableFood(trough, null));
                Assert.Equal(8, TroughRegistry.CountAcceptableFood(trough, new List<ItemDrop>()));

                // Unlike counting, an empty food list consumes nothing.
                Assert.Null(TroughRegistry.ConsumeOneFromTrough(trough, new List<ItemDrop>()));
                // Berries come before carrots in the inventory, so they are taken first and drop
                // from 3 to 2. The returned item is the inventory's own instance.
                Assert.Same(berries, TroughRegistry.ConsumeOneFromTrough(trough, new List<ItemDrop> { carrot, raspberry }));
                Assert.Equal(2, berries.m_stack);
                // The last carrot is taken, and its emptied stack leaves the inventory, so a
                // second carrot request returns null.
                Assert.Same(carrots, TroughRegistry.ConsumeOneFromTrough(trough, new List<ItemDrop> { carrot }));
                Assert.Null(TroughRegistry.ConsumeOneFromTrough(trough, new List<ItemDrop> { carrot }));
                Assert.Equal(new[] { stones, berries }, trough.GetInventory().GetAllItems());
            }
        }

        [Theory]
        [InlineData(0, 0.5f, 10f, 1f)]
        [InlineData(10, 0.5f, 10f, 1.31606f)]
        [InlineData(1, 0.5f, 0f, 1.31606f)]
        [InlineData(10, -1f, 10f, 1f)]
        public void GetDropMultiplier_GrowsTowardMaxBonusWithFlooredHalfLifeAndBonus(int feeds, float maxBonus, float halfLife, float expected)
        {
            using (var world = new World())
            {
                ModConfig.MaxFattenBonus.Value = maxBonus;
                ModConfig.FatteningHalfLife.Value = halfLife;
                Character boar = Boar(world, Vector3.zero, tamed: true, null, feeds);
                Assert.Equal(expected, FatteningManager.GetDropMultiplier(boar), 4);
            }
        }

        [Fact]
        public void ApplyDropBonus_ScalesRolledAmountsAndAddsMissedChanceDropsWithTheLevelMultiplier()
        {
            using (var world = new World())
            {
                GameObject meat = world.Prefab("RawMeat", g => { });
                GameObject hide = world.Prefab("LeatherScraps", g => { });
                GameObject trophy = world.Prefab("TrophyBoar", g => { });
                GameObject bone = world.Prefab("BoneFragments", g => { });
                // The meat is guaranteed at 9. Hide and bone have a 0.5 chance; the trophy also
                // has a 0.5 chance, an amount of 2, and the level multiplier off.
                Character boar = Boar(world, Vector3.zero, tamed: true, null, extra: g => g.AddComponent<CharacterDrop>().m_drops.AddRange(new[]
                {
                    new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 9, m_amountMax = 9 },
                    new CharacterDrop.Drop { m_prefab = hide, m_chance = 0.5f },
                    new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.5f, m_amountMin = 2, m_amountMax = 2, m_levelMultiplier = false },
                    new CharacterDrop.Drop { m_prefab = bone, m_chance = 0.5f },
                }));
                boar.SetLevel(3);
                // The rolled list has meat at 3 and bone at 0. Hide and trophy are missing from
                // it, as if their chance rolls failed.
                var rolled = new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(meat, 3), new KeyValuePair<GameObject, int>(bone, 0) };
                List<KeyValuePair<GameObject, int>> result = rolled;

                FatteningManager.ApplyDropBonus(boar.GetComponent<CharacterDrop>(), 3f, ref result);
                // With ×3: meat 3 becomes 9 and bone stays 0. The missed hide is added as 4 with
                // the level 3 multiplier, and the trophy is added at its own 2.
                Assert.Equal(new[] { (meat, 9), (bone, 0), (hide, 4), (trophy, 2) }, result.Select(kv => (kv.Key, kv.Value)));
                // The caller's rolled list is unchanged, so result now refers to a new list.
                Assert.Equal(new[] { (meat, 3), (bone, 0) }, rolled.Select(kv => (kv.Key, kv.Value)));

                var amounts = new HashSet<int>();
                for (int i = 0; i < 200; i++)
                {
                    result = new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(meat, 3) };
                    // 3 × 1.4 = 4.2. Across 200 tries the fraction is resolved to both 4 and 5,
                    // and a null CharacterDrop adds nothing.
                    FatteningManager.ApplyDropBonus(null, 1.4f, ref result);
                    amounts.Add(result.Single().Value);
                }
                Assert.Equal(new[] { 4, 5 }, amounts.OrderBy(a => a));

                List<KeyValuePair<GameObject, int>> same = result;
                // A multiplier this close to 1 leaves the list as it is and returns the same
                // instance.
                FatteningManager.ApplyDropBonus(boar.GetComponent<CharacterDrop>(), 1.0005f, ref result);
                Assert.Same(same, result);
            }
        }

        [Fact]
        public void EnableTroughsOff_ChestsStayChestsAndBoarsDoNotForage()
        {
            using (var world = new World())
            {
                Player player = world.Player("Astrid", Vector3.zero);
                ItemDrop.ItemData berries = World.Item("$item_raspberry", 5);
                Container trough = Trough(world, Vector3.zero, berries);
                Container chest = Chest(world, "piece_chest_wood(Clone)", new Vector3(50f, 0f, 0f));
                Character boar = Boar(world, new Vector3(1f, 0f, 0f), tamed: true, world.ItemPrefab("Raspberry"));
                // While troughs are enabled, the converted chest starts out hidden.
                Assert.True(ChestHidden(trough));

                ModConfig.EnableTroughs.Value = false;
                // After the switch goes off, the next periodic check shows the chest again. The
                // flag stays 1, the boar beside it eats nothing, the hover hint disappears, and
                // alt-use on another chest just opens it.
                world.Frames(11);
                Assert.True(ChestShown(trough));
                Assert.Equal(1, trough.GetComponent<ZNetView>().GetZDO().GetInt(s_troughFlag));
                Assert.Equal(5, berries.m_stack);
                Assert.DoesNotContain("Feeding Trough", trough.GetHoverText());
                Assert.True(Use(chest, player, alt: true));
                Assert.True(chest.IsInUse());
                Assert.Equal(0, chest.GetComponent<ZNetView>().GetZDO().GetInt(s_troughFlag));
                Assert.Empty(world.Messages);

                ModConfig.EnableTroughs.Value = true;
                // Turning the switch back on restores the look and foraging, and the waiting boar
                // eats one berry.
                world.Frames(11);
                Assert.True(ChestHidden(trough));
                Assert.Equal(4, berries.m_stack);
            }
        }

        [Fact]
        public void EnableFatteningOff_NoFeedCountNoHoverLineAndDropsAsRolled()
        {
            using (var world = new World())
            {
                ModConfig.EnableFattening.Value = false;
                GameObject meat = world.Prefab("RawMeat", g => { });
                ItemDrop.ItemData berries = World.Item("$item_raspberry", 5);
                Trough(world, Vector3.zero, berries);
                Character boar = Boar(world, new Vector3(1f, 0f, 0f), tamed: true, world.ItemPrefab("Raspberry"), feeds: 10,
                    g => g.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 10, m_amountMax = 10 }));

                // Foraging still works (a berry is eaten and hunger ends), but the preset feed
                // count of 10 is neither raised nor used.
                world.Frames(2);
                Assert.Equal(4, berries.m_stack);
                Assert.False(boar.GetComponent<Tameable>().IsHungry());
                Assert.Equal(10, FatteningManager.GetFeedCount(boar));
                Assert.Equal(1f, FatteningManager.GetDropMultiplier(boar));
                Assert.DoesNotContain("Fattened", boar.GetComponent<Tameable>().GetHoverText());
                Kill(boar);
                // The death drop stays at the rolled 10 with no bonus.
                Assert.Equal(10, Dropped("RawMeat"));
            }
        }
    }
}
