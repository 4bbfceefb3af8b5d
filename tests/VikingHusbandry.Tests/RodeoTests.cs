/*
 * Tests the rodeo and downed-taming features by starting them through Tameable.Interact on wild
 * creatures in a simulated World, stepping frames and reading the HUD messages, hover text,
 * stamina, health and animation flags. Boars are tethered with a line effect, while other beasts,
 * such as the lox and deer here, are mounted at a spawned mount point. A completed rodeo leaves
 * the beast downed, and from there feeding it through Tameable.UseItem moves taming forward.
 * RodeoController.Instance keeps the one active rodeo, and the cleanup tests expect it to clear as
 * soon as either side dies or is removed. The expected frame counts assume about 0.1 s per default
 * frame: a 10 s RodeoDuration ends after about 100 frames.
 */
using System.Linq;
using UnityEngine;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features;
using VikingHusbandry.Features.Rodeo;
using Xunit;

namespace VikingHusbandry.Tests
{
    /// <summary>Jobs 7-11: tether and mounted rodeo, their cleanup, the downed state and force-feed taming.</summary>
    public class RodeoTests
    {
        private const string Downed = "Exhausted! Feed to tame.";

        /// <summary>
        /// Interact is patched by the mod. The bool says whether the use was handled, which is
        /// false when the rodeo feature declines it.
        /// </summary>
        private static bool Use(Character beast, Player player) => beast.GetComponent<Tameable>().Interact(player, false, false);

        private static string Hover(Character beast) => beast.GetComponent<Tameable>().GetHoverText();

        /// <summary>
        /// Instance can be null before any rodeo has run, so it is checked first.
        /// </summary>
        private static bool Active => RodeoController.Instance != null && RodeoController.Instance.IsRodeoActive;

        /// <summary>
        /// While a rodeo or the downed state skips the AI update, this value stays fixed. The tests
        /// use it to see whether the AI is running.
        /// </summary>
        private static float SinceHurt(Character beast) => AIHelper.GetTimeSinceHurt(beast.GetBaseAI());

        /// <summary>
        /// Includes inactive objects, so a hidden leftover line or mount point would still make the
        /// Null checks fail.
        /// </summary>
        private static GameObject Live(string name) => Object.FindObjectsOfType<GameObject>(true).FirstOrDefault(g => g.name == name);

        private static void Jump(World world, float dt = 0.1f)
        {
            // Jump is held for exactly one frame and cleared afterwards, so later frames never see
            // it still pressed.
            ZInput.s_pressedButtons.Add("Jump");
            world.Frames(1, dt);
            ZInput.s_pressedButtons.Clear();
        }

        /// <summary>Frames until the message shows; the number of frames it took.</summary>
        private static int RunUntil(World world, string message, int max = 400)
        {
            // Counts frames from 1, so the result is the number of frames it took. It returns -1
            // when the message never appears within max frames.
            for (int i = 1; i <= max; i++)
            {
                world.Frames(1);
                if (world.LastMessage == message)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The game's line effect: a LineConnect with a LineRenderer child.</summary>
        private static void HarpoonPrefab(World world) => world.Prefab("vfx_Harpooned", g =>
        {
            // The rodeo uses this effect for the line between player and boar. Tests that never
            // register it still run a tether rodeo.
            g.AddComponent<LineConnect>();
            var child = new GameObject("line");
            child.transform.SetParent(g.transform);
            child.AddComponent<LineRenderer>();
        });

        /// <summary>A wild boar that eats raspberries, taming time and fed duration as given.</summary>
        private static Character Boar(World world, Vector3 position, float tamingTime = 1800f, float fedDuration = 300f)
        {
            // Reuses the Raspberry prefab if one is already registered, so several boars in one
            // World share the same food item.
            ItemDrop food = world.Scene.GetPrefab("Raspberry")?.GetComponent<ItemDrop>() ?? world.ItemPrefab("Raspberry");
            Character boar = world.Creature("Boar(Clone)", position, false);
            boar.GetComponent<Tameable>().m_tamingTime = tamingTime;
            boar.GetComponent<Tameable>().m_fedDuration = fedDuration;
            // Raspberries become the boar's only food, so anything else fed to it, such as stone,
            // is refused.
            boar.GetComponent<MonsterAI>().m_consumeItems.Add(food);
            return boar;
        }

        private static ItemDrop.ItemData Give(Player player, string name, int stack)
        {
            ItemDrop.ItemData item = World.Item(name, stack);
            player.GetInventory().AddItem(item);
            return item;
        }

        /// <summary>A boar leashed and subdued in a one-second rodeo, so it lies downed.</summary>
        private static Character DownedBoar(World world, Player player)
        {
            // A 1 s rodeo brings the boar down within about 10 frames; the range allows 1 to 11.
            ModConfig.RodeoDuration.Value = 1f;
            Character boar = Boar(world, player.transform.position + new Vector3(0f, 0f, 2f));
            Assert.True(Use(boar, player));
            Assert.InRange(RunUntil(world, Downed), 1, 11);
            return boar;
        }

        [Fact]
        public void Tether_LeashesABoarSubduesItOverRodeoDurationAndEndsOnJumpOrNoStamina()
        {
            using (var world = new World())
            {
                HarpoonPrefab(world);
                Player player = world.Player("Ragnar", Vector3.zero);
                Character boar = world.Creature("Boar(Clone)", new Vector3(0f, 0f, 2f), false);

                Assert.True(Use(boar, player));
                Assert.Equal("Leashed! Hold the line...", world.LastMessage);
                Assert.False(player.IsAttached());
                GameObject line = Live("vfx_Harpooned(Clone)");
                // The line's peer is the player's ZNetView, so the line is drawn from the boar to
                // the player.
                Assert.Same(player.GetComponent<ZNetView>(), line.GetComponent<LineConnect>().m_peer);

                float sinceHurt = SinceHurt(boar);
                // With the default 10 s rodeo, the boar goes down after about 100 frames. Its time
                // since hurt has not moved during the rodeo.
                Assert.InRange(RunUntil(world, Downed), 99, 101);
                Assert.Equal(sinceHurt, SinceHurt(boar));
                Assert.Contains("Subduing 50% (Space: Release)", world.Messages);
                Assert.Contains("Subduing 90% (Space: Release)", world.Messages);
                // Some stamina was drained, but it stayed above the 1 left when it runs out.
                Assert.InRange(player.GetStamina(), 1.01f, 99f);
                // The downed state lasts 20 s. Right after the rodeo the hover shows the full 20
                // s.
                Assert.Contains("Downed (20s)", Hover(boar));
                Assert.Null(Live("vfx_Harpooned(Clone)"));

                Character second = world.Creature("Boar(Clone)", player.transform.position + new Vector3(2f, 0f, 0f), false);
                player.m_stamina = 100f;
                Assert.True(Use(second, player));
                world.Frames(5);
                // The jump comes after 0.5 s of frames, which is past the grace period, so it ends
                // the rodeo.
                Jump(world);
                Assert.Equal("Line released.", world.LastMessage);
                Assert.False(Active);
                sinceHurt = SinceHurt(second);
                world.Frames(1);
                // Once released, the boar's AI runs again and its time since hurt advances.
                Assert.True(SinceHurt(second) > sinceHurt);

                Character third = world.Creature("Boar(Clone)", player.transform.position + new Vector3(-2f, 0f, 0f), false);
                Assert.True(Use(third, player));
                player.m_stamina = 1f;
                // Stamina of 1 counts as none, and six frames pass the grace period. The line
                // snaps, and the player's health is still 10, so snapping costs no health.
                world.Frames(6);
                Assert.Equal("Line snapped! The beast broke free.", world.LastMessage);
                Assert.False(Active);
                Assert.Equal(10f, player.GetHealth());
            }
        }

        [Fact]
        public void Mounted_AttachesWithTheNamedAnimationSubduesAndBucksOnJumpOrNoStamina()
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", Vector3.zero);
                // Food would raise it: 10 s of the default drain takes 100.
                player.m_stamina = 200f;
                Character lox = world.Creature("Lox(Clone)", new Vector3(0f, 0f, 3f), false);

                Assert.True(Use(lox, player));
                Assert.Equal("Mounted! Hold on...", world.LastMessage);
                Assert.True(player.IsAttached());
                // The attach animation is named after the beast: "attach_lox" here, and
                // "attach_chair" for the deer below.
                Assert.True(player.GetZAnim().GetBool("attach_lox"));
                // A mount point object is created as a child of the lox and is removed again when
                // the ride ends.
                Assert.Same(lox.transform, Live("VH_MountPoint").transform.parent);

                float sinceHurt = SinceHurt(lox);
                Assert.InRange(RunUntil(world, "Subdued! Feed to tame."), 99, 101);
                Assert.Equal(sinceHurt, SinceHurt(lox));
                Assert.False(player.IsAttached());
                Assert.False(player.GetZAnim().GetBool("attach_lox"));
                Assert.Null(Live("VH_MountPoint"));
                Assert.True(DownedTamingManager.IsDowned(lox));
                Assert.Equal(10f, player.GetHealth());

                // The second buck takes the last of the rider's health: the death ends the rodeo too.
                Player rider = world.Player("Bjorn", new Vector3(10f, 0f, 0f));
                Character deer = world.Creature("Deer(Clone)", new Vector3(10f, 0f, 3f), false);
                // The first pass ends with a jump and costs BuckDamage. The second ends with no
                // stamina, and the buck finishes the rider off.
                foreach (bool noStamina in new[] { false, true })
                {
                    Assert.True(Use(deer, rider));
                    Assert.True(rider.GetZAnim().GetBool("attach_chair"));
                    if (noStamina)
                    {
                        rider.m_stamina = 1f;
                        world.Frames(6);
                    }
                    else
                    {
                        world.Frames(5);
                        Jump(world);
                    }
                    Assert.Equal("Bucked off!", world.LastMessage);
                    Assert.False(rider.IsAttached());
                    Assert.Equal(noStamina ? 0f : 10f - ModConfig.BuckDamage.Value, rider.GetHealth());
                    Assert.Equal(noStamina, rider.IsDead());
                }
                Assert.False(Active);
            }
        }

        /// <summary>
        /// The four rows cover: boar killed, player destroyed during a tether, lox destroyed, and
        /// player killed while mounted.
        /// </summary>
        [Theory]
        [InlineData("Boar(Clone)", true, false)]
        [InlineData("Boar(Clone)", false, true)]
        [InlineData("Lox(Clone)", true, true)]
        [InlineData("Lox(Clone)", false, false)]
        public void Cleanup_DeathOrRemovalOfEitherSideEndsTheRodeoAtOnce(string beastName, bool beastGoes, bool destroyed)
        {
            using (var world = new World())
            {
                HarpoonPrefab(world);
                Player player = world.Player("Ragnar", Vector3.zero);
                Character beast = world.Creature(beastName, new Vector3(0f, 0f, 3f), false);
                Assert.True(Use(beast, player));
                world.Frames(3);
                Assert.True(Active);
                Assert.NotNull(Live(beastName == "Lox(Clone)" ? "VH_MountPoint" : "vfx_Harpooned(Clone)"));

                Character gone = beastGoes ? beast : player;
                if (destroyed)
                {
                    Object.Destroy(gone.gameObject);
                }
                else
                {
                    gone.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
                    Assert.True(gone.IsDead());
                }

                // Checked before any further frame runs: the rodeo has to end in the death or
                // destroy handling itself, not in a later update.
                Assert.False(Active);
                Assert.False(player.IsAttached());
                Assert.Null(Live("VH_MountPoint"));
                Assert.Null(Live("vfx_Harpooned(Clone)"));
                // Runs more frames with one side gone to check that the ended rodeo does not act
                // on it again.
                world.Frames(3);
            }
        }

        [Fact]
        public void Downed_SkipsTheAISleepsAnswersUseAndHoverThenGetsUpWithAStagger()
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", Vector3.zero);
                Character boar = DownedBoar(world, player);
                var ai = boar.GetComponent<MonsterAI>();
                ZSyncAnimation anim = boar.GetZAnim();

                // The boar is already downed here. Its AI stays skipped, and the creature is
                // asleep with the sleeping animation on.
                float sinceHurt = SinceHurt(boar);
                world.Frames(10);
                Assert.Equal(sinceHurt, SinceHurt(boar));
                Assert.True(ai.IsSleeping());
                Assert.True(anim.GetBool("sleeping"));

                Assert.True(Use(boar, player));
                // Using a downed beast adds no rodeo. It only shows a top-left hint to feed it
                // from the hotbar.
                Assert.Equal((MessageHud.MessageType.TopLeft, "Exhausted. Use hotbar food (1-8)."), world.Hud.m_shown.Last());
                string hover = Hover(boar);
                Assert.Contains("Downed (19s)", hover);
                Assert.DoesNotContain("Tamed", hover);
                Assert.True(boar.GetComponent<Tameable>().UseItem(player, Give(player, "$item_raspberry", 1)));
                // One raspberry gives 300 s of the default 1800 s taming time. 300 / 1800 is
                // 16.7%, which is shown as 17%.
                Assert.Contains("Downed (19s)</b></color> (Tamed 17%)", Hover(boar));

                // About 19 s of the 20 s down time have passed by now, so the boar is still asleep
                // and has not staggered.
                world.Frames(170);
                Assert.True(ai.IsSleeping());
                Assert.DoesNotContain("stagger", anim.m_triggers);
                // The next 3 s pass the end of the down time. The boar staggers, wakes, its
                // subdual progress resets to 0, and its AI runs again.
                world.Frames(30);
                Assert.Contains("stagger", anim.m_triggers);
                Assert.False(anim.GetBool("sleeping"));
                Assert.False(ai.IsSleeping());
                Assert.Equal(0f, DownedTamingManager.GetSubdualProgress(boar));
                Assert.True(SinceHurt(boar) > sinceHurt);
            }
        }

        [Fact]
        public void ForceFeed_EatsWhatTamingNeedsTamesAndRefusesOtherFood()
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", Vector3.zero);
                Character boar = DownedBoar(world, player);
                var tameable = boar.GetComponent<Tameable>();

                ItemDrop.ItemData stones = Give(player, "$item_stone", 3);
                // Refused food returns false and keeps the whole stack.
                Assert.False(tameable.UseItem(player, stones));
                Assert.Equal("Food refused.", world.LastMessage);
                Assert.Equal(3, stones.m_stack);

                ItemDrop.ItemData two = Give(player, "$item_raspberry", 2);
                // Two raspberries cover 600 of 1800 s, which is 33%. Both are eaten, so the item
                // leaves the inventory, and the boar stays downed.
                Assert.True(tameable.UseItem(player, two));
                Assert.Equal("Tamed 33%", world.LastMessage);
                Assert.DoesNotContain(two, player.GetInventory().GetAllItems());
                Assert.True(DownedTamingManager.IsDowned(boar));

                ItemDrop.ItemData ten = Give(player, "$item_raspberry", 10);
                // 1200 s are left, so ceil(1200 / 300) = 4 raspberries are eaten from the 10 and 6
                // remain. Full taming also ends the downed state and wakes the boar.
                Assert.True(tameable.UseItem(player, ten));
                Assert.Equal("Boar tamed!", world.LastMessage);
                Assert.Equal(6, ten.m_stack);
                Assert.True(boar.IsTamed());
                Assert.False(DownedTamingManager.IsDowned(boar));
                Assert.False(boar.GetZAnim().GetBool("sleeping"));
            }
        }

        /// <summary>
        /// Only a wild boar can be subdued, and then only if it is unalerted or staggering. Being
        /// tamed or downed rules it out even while staggering.
        /// </summary>
        [Theory]
        [InlineData("wild", true)]
        [InlineData("tamed", false)]
        [InlineData("downed", false)]
        [InlineData("alerted", false)]
        [InlineData("alerted staggering", true)]
        [InlineData("tamed staggering", false)]
        [InlineData("downed staggering", false)]
        public void CanBeSubdued_WildUnalertedOrStaggeringButNeverTamedOrDowned(string state, bool expected)
        {
            using (var world = new World())
            {
                Character boar = world.Creature("Boar(Clone)", Vector3.zero, state.Contains("tamed"));
                if (state.Contains("downed"))
                {
                    DownedTamingManager.SetDowned(boar, 20f);
                }
                if (state.Contains("alerted"))
                {
                    boar.GetBaseAI().Alert();
                }
                if (state.Contains("staggering"))
                {
                    boar.Stagger(Vector3.forward);
                }
                Assert.Equal(expected, DownedTamingManager.CanBeSubdued(boar));
            }
        }

        /// <summary>
        /// The object name must start with "Boar" or "Wolf" with that exact case, so "boar(Clone)"
        /// and "WildBoar(Clone)" fail. The display name matches anywhere in any case, as in "Grey
        /// WOLF". The lox is not a tether creature.
        /// </summary>
        [Theory]
        [InlineData("Boar(Clone)", "", true)]
        [InlineData("Wolf(Clone)", "", true)]
        [InlineData("boar(Clone)", "", false)]
        [InlineData("WildBoar(Clone)", "", false)]
        [InlineData("Pet(Clone)", "$enemy_boar", true)]
        [InlineData("Pet(Clone)", "Grey WOLF", true)]
        [InlineData("Lox(Clone)", "Lox", false)]
        public void IsTetherCreature_ObjectNamePrefixOrDisplayNameAnywhere(string objectName, string displayName, bool expected)
        {
            using (var world = new World())
            {
                Character beast = world.Creature(objectName, Vector3.zero, false);
                beast.m_name = displayName;
                Assert.Equal(expected, RodeoController.IsTetherCreature(beast));
            }
        }

        [Theory]
        [InlineData("Boar(Clone)", false, "Line released.")]
        [InlineData("Boar(Clone)", true, "Line snapped! The beast broke free.")]
        [InlineData("Lox(Clone)", false, "Bucked off!")]
        [InlineData("Lox(Clone)", true, "Bucked off!")]
        public void Grace_JumpOrNoStaminaEndsTheRodeoOnlyAfterHalfASecond(string beastName, bool noStamina, string endMessage)
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", Vector3.zero);
                Character beast = world.Creature(beastName, new Vector3(0f, 0f, 3f), false);
                Assert.True(Use(beast, player));
                if (noStamina)
                {
                    player.m_stamina = 0f;
                }
                // Each step is 0.2 s, so after two steps 0.4 s have passed and the rodeo is still
                // within its grace period. The third step reaches 0.6 s and ends it.
                for (int i = 0; i < 2; i++)
                {
                    if (noStamina)
                    {
                        world.Frames(1, 0.2f);
                    }
                    else
                    {
                        Jump(world, 0.2f);
                    }
                    Assert.True(Active);
                }
                Jump(world, 0.2f);
                Assert.False(Active);
                Assert.Equal(endMessage, world.LastMessage);
            }
        }

        /// <summary>
        /// Rows: at 3.5 m nothing happens. At 4 m one frame drains 1 stamina, or 1.4 when the
        /// player walks away, and pulls both sides toward each other without moving the player. At
        /// 8 m the player is drawn in to 5.6 m, with larger pulls.
        /// </summary>
        [Theory]
        [InlineData(3.5f, false, 100f, 3.5f, 0f, 0f)]
        [InlineData(4f, false, 99f, 4f, 0.9f, 0.16f)]
        [InlineData(4f, true, 98.6f, 4f, 0.9f, 0.38f)]
        [InlineData(8f, false, 99f, 5.6f, 1.4f, 0.4f)]
        public void Tether_PastThreePointSixMetresPullsAndDrainsAndPastFiveDrawsThePlayerIn(
            float distance, bool pullingAway, float stamina, float distanceAfter, float playerPull, float beastPull)
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", new Vector3(0f, 0f, distance));
                var playerBody = player.gameObject.AddComponent<Rigidbody>();
                player.m_moveDir = pullingAway ? Vector3.forward : Vector3.zero;
                // A boar that can't run keeps the distance as set.
                Character boar = world.Creature("Boar(Clone)", Vector3.zero, false, g => g.AddComponent<Rigidbody>());
                boar.m_runSpeed = 0f;
                Assert.True(Use(boar, player));
                world.Frames(1);

                Assert.Equal(stamina, player.GetStamina(), 3);
                Assert.Equal(distanceAfter, Vector3.Distance(player.transform.position, boar.transform.position), 3);
                // The player stands at +z from the boar, so a negative z velocity moves the player
                // toward it, and a positive one moves the boar toward the player.
                Assert.Equal(-playerPull, playerBody.linearVelocity.z, 3);
                Assert.Equal(beastPull, boar.GetComponent<Rigidbody>().linearVelocity.z, 3);
            }
        }

        [Fact]
        public void Progress_CarriesOverToTheNextAttemptWhichNeedsAStaggerOnceAlerted()
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", Vector3.zero);
                Character boar = world.Creature("Boar(Clone)", new Vector3(0f, 0f, 2f), false);
                Assert.True(Use(boar, player));
                // Twenty-nine frames plus the jump frame make 3 s of a 10 s rodeo, which leaves
                // 30% progress.
                world.Frames(29);
                Jump(world);
                Assert.Equal("Line released.", world.LastMessage);
                Assert.Contains("[Subdual: 30% - Parry or Sneak to leash]", Hover(boar));
                int shown = world.Messages.Count;
                // The boar is now alerted and not staggering. Use is declined without any message.
                Assert.False(Use(boar, player));
                Assert.Equal(shown, world.Messages.Count);

                boar.Stagger(Vector3.forward);
                // A stagger lets it be leashed again, and the hover shows that the 30% was kept.
                Assert.Contains("Leash (30%)", Hover(boar));
                player.m_stamina = 100f;
                Assert.True(Use(boar, player));
                shown = world.Messages.Count;
                world.Frames(10);
                Assert.Contains("Subduing 40% (Space: Release)", world.Messages.Skip(shown));
                Assert.DoesNotContain("Subduing 10% (Space: Release)", world.Messages.Skip(shown));
                // The remaining 70% takes 7 s. Ten of those frames have already run, so about 60
                // more are left.
                Assert.InRange(RunUntil(world, Downed), 59, 61);
            }
        }

        [Fact]
        public void Switch_EnableRodeoSubdualOffLeavesUseHoverAndFeedingToTheGame()
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", Vector3.zero);
                Character downed = DownedBoar(world, player);
                Character wild = world.Creature("Boar(Clone)", new Vector3(5f, 0f, 0f), false);
                // Turned off after the boar is already downed, to show that even a downed beast
                // gets the game's own use, hover and feeding.
                ModConfig.EnableRodeoSubdual.Value = false;
                int shown = world.Messages.Count;

                Assert.False(Use(wild, player));
                Assert.False(Use(downed, player));
                Assert.False(Active);
                Assert.Equal("Boar", Hover(wild));
                Assert.Equal("Boar", Hover(downed));
                ItemDrop.ItemData food = Give(player, "$item_raspberry", 5);
                Assert.False(downed.GetComponent<Tameable>().UseItem(player, food));
                Assert.Equal(5, food.m_stack);
                Assert.Equal(shown, world.Messages.Count);
            }
        }

        /// <summary>
        /// Food eaten is ceil(taming time / fed duration), capped by the stack. Row 1: ceil(1800 /
        /// 700) = 3, capped at 2, gives 1400 / 1800 = 78%. Row 2: a fed duration of 0 counts as 300
        /// s. Row 3: ceil(1000 / 300) = 4 of 9. Row 4: ceil(100 / 300) = 1.
        /// </summary>
        [Theory]
        [InlineData(1800f, 700f, 2, 2, "Tamed 78%")]
        [InlineData(1800f, 0f, 2, 2, "Tamed 33%")]
        [InlineData(1000f, 300f, 9, 4, "Boar tamed!")]
        [InlineData(100f, 300f, 5, 1, "Boar tamed!")]
        public void ForceFeed_EatsCeilRemainingOverFedDurationCappedByTheStack(float tamingTime, float fedDuration, int stack, int eaten, string message)
        {
            using (var world = new World())
            {
                Player player = world.Player("Ragnar", Vector3.zero);
                Character boar = Boar(world, new Vector3(0f, 0f, 2f), tamingTime, fedDuration);
                DownedTamingManager.SetDowned(boar, 20f);
                ItemDrop.ItemData food = Give(player, "$item_raspberry", stack);

                Assert.True(boar.GetComponent<Tameable>().UseItem(player, food));
                Assert.Equal(stack - eaten, food.m_stack);
                Assert.Equal(message, world.LastMessage);
                // Rebuilds the expected remaining time with the same 300 s fallback for a fed
                // duration of 0. It is clamped at 0 when taming is complete.
                float eatenTime = eaten * (fedDuration > 0f ? fedDuration : 300f);
                Assert.Equal(Mathf.Max(0f, tamingTime - eatenTime), AIHelper.GetRemainingTime(boar.GetComponent<Tameable>()));
            }
        }
    }
}
