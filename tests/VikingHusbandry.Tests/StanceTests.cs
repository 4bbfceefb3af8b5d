/*
 * Tests the stance feature in a simulated World. A Player's plain use of a tamed, commandable
 * creature steps a stance index stored in the creature's ZDO. That index sets or clears the follow
 * target and patrol point, and on later frames the AI keeps or drops its combat target according
 * to it. The helpers wrap ZDO reads, Tameable.Interact and AIHelper's patrol point, so every test
 * can check stance, follow and post after each use. Config switches, hold, alt and use by a
 * non-Player all fall through to the game's own Interact.
 */
using System.Linq;
using UnityEngine;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features;
using Xunit;

namespace VikingHusbandry.Tests
{
    public class StanceTests
    {
        /// <summary>
        /// ZDO key of the stance index; the asserts read it with a default of -1, so -1 means no
        /// stance was ever written.
        /// </summary>
        private static readonly int s_stance = "VH_Stance".GetStableHashCode();

        /// <summary>
        /// Indexed by the stored stance value: 0 and 1 follow, 2 and 3 stay. The same text is
        /// expected in the HUD message and the hover suffix.
        /// </summary>
        private static readonly string[] s_names =
        {
            "Following (Aggressive)", "Following (Passive)", "Staying (Guard)", "Staying (Passive)"
        };

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private static MonsterAI AI(Character c) => c.GetComponent<MonsterAI>();

        private static bool Use(Character c, Humanoid user, bool hold = false, bool alt = false) =>
            c.GetComponent<Tameable>().Interact(user, hold, alt);

        /// <summary>
        /// Null when AIHelper reports no patrol point, which lets a following creature's post be
        /// compared against null.
        /// </summary>
        private static Vector3? Post(Character c) => AIHelper.GetPatrolPoint(AI(c), out Vector3 p) ? p : (Vector3?)null;

        private static HitData Hit() => new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1f } };

        /// <summary>A tamed wolf, commandable as the game's wolves are, used by Ragnar as often as given.</summary>
        private static Character Wolf(World world, Player ragnar, int uses)
        {
            // Commandable is set through the spawn callback; the cycling test shows a fresh wolf
            // starts in stance 0.
            Character wolf = world.Creature("Wolf(Clone)", Vector3.zero, true, g => g.GetComponent<Tameable>().m_commandable = true);
            for (int i = 0; i < uses; i++)
            {
                // Each use steps the stance by one, so uses 0 to 3 leave the wolf in stance 0 to
                // 3.
                Assert.True(Use(wolf, ragnar));
            }
            return wolf;
        }

        // Job 3
        [Fact]
        public void BoarCommands_AwakeMakesTheInstanceCommandable()
        {
            using (var world = new World())
            {
                GameObject prefab = world.Prefab("Boar", g => World.CreatureParts(g, "Boar"));
                Tameable boar = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Tameable>();

                // The prefab itself stays uncommandable; only instances are changed when they
                // wake.
                Assert.Equal("Boar(Clone)", boar.name);
                Assert.False(prefab.GetComponent<Tameable>().m_commandable);
                Assert.True(boar.m_commandable);

                // Turned off, later instances keep the prefab's false. The boar made before the
                // switch is not rechecked.
                ModConfig.AllowBoarCommands.Value = false;
                boar = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Tameable>();
                Assert.False(boar.m_commandable);
            }
        }

        // Job 4, with the four-stance cycle and its wrap
        [Fact]
        public void StanceCycling_UseCyclesTheFourStancesAndWraps()
        {
            using (var world = new World())
            {
                Player ragnar = world.Player("Ragnar", new Vector3(12f, 0f, 0f));
                Character wolf = Wolf(world, ragnar, 0);
                Tameable tameable = wolf.GetComponent<Tameable>();
                Assert.EndsWith("[Following (Aggressive)]</color>", tameable.GetHoverText());

                for (int use = 1; use <= 4; use++)
                {
                    // Uses 1, 2, 3 and 4 give stances 1, 2, 3 and 0; the fourth use wraps back to
                    // the starting stance.
                    int stance = use % 4;
                    bool follows = stance < 2;
                    // Moving the wolf before each use makes the expected post differ every time,
                    // which shows the post is taken from where the wolf stands when used.
                    wolf.transform.position = new Vector3(use, 0f, -use);

                    Assert.True(Use(wolf, ragnar));

                    Assert.Equal(stance, Zdo(wolf).GetInt(s_stance, -1));
                    Assert.Equal((MessageHud.MessageType.Center, "Wolf: " + s_names[stance]), world.Hud.m_shown.Last());
                    Assert.EndsWith($"[{s_names[stance]}]</color>", tameable.GetHoverText());
                    Assert.Equal(follows ? ragnar.gameObject : null, AI(wolf).GetFollowTarget());
                    // A following stance stores the player's name in the follow entry; a staying
                    // stance clears it to an empty string rather than removing it.
                    Assert.Equal(follows ? "Ragnar" : "", Zdo(wolf).GetString(ZDOVars.s_follow, null));
                    Assert.Equal(follows ? (Vector3?)null : wolf.transform.position, Post(wolf));
                }
                // One centred message per use; building the wolf with zero uses showed none.
                Assert.Equal(4, world.Messages.Count);

                // Following again: the game's AI walks it to the player.
                world.Frames(10, 0.5f);
                // After the last use the wolf is at (4,0,-4) and Ragnar is at (12,0,0). Ten
                // half-second frames bring it to within 3 units of him.
                Assert.Equal(3f, Vector3.Distance(wolf.transform.position, ragnar.transform.position), 3);
            }
        }

        // Job 5
        [Fact]
        public void PassiveStance_KeepsTheTargetOnlyWithin3SecondsOfBeingHurt()
        {
            using (var world = new World())
            {
                Character wolf = Wolf(world, world.Player("Ragnar", Vector3.zero), 1);
                Character foe = world.Creature("Greyling(Clone)", new Vector3(0f, 0f, 40f), false);

                // Being hurt starts the window. Six half-second frames reach 3 seconds and the
                // target is kept; the seventh passes 3 seconds and the target is dropped.
                wolf.Damage(Hit());
                AIHelper.SetTargetCreature(AI(wolf), foe);
                world.Frames(6, 0.5f);
                Assert.Same(foe, AIHelper.GetTargetCreature(AI(wolf)));

                world.Frames(1, 0.5f);
                Assert.Null(AIHelper.GetTargetCreature(AI(wolf)));
            }
        }

        // Job 6
        [Fact]
        public void GuardLeash_GuardPastTheRadiusDropsTheTargetAndGoesBack()
        {
            using (var world = new World())
            {
                Character wolf = Wolf(world, world.Player("Ragnar", Vector3.zero), 2);
                Character foe = world.Creature("Greyling(Clone)", new Vector3(40f, 0f, 0f), false);
                // One use gives Staying (Guard), and the post is the wolf's spot at the origin
                // when it was used.
                Assert.Equal(Vector3.zero, Post(wolf));

                // At x = 17 the target is kept and the wolf closes 2.5 units toward the foe at x =
                // 40. At 19.5 it drops the target and is put back at 17.
                wolf.transform.position = new Vector3(17f, 0f, 0f);
                AIHelper.SetTargetCreature(AI(wolf), foe);
                world.Frames(1, 0.5f);
                Assert.Same(foe, AIHelper.GetTargetCreature(AI(wolf)));
                Assert.Equal(19.5f, wolf.transform.position.x, 3);

                world.Frames(1, 0.5f);
                Assert.Null(AIHelper.GetTargetCreature(AI(wolf)));
                Assert.Equal(17f, wolf.transform.position.x, 3);
            }
        }

        /// <summary>Unhurt, with a target, for a frame: the passive stances drop it, the others keep it.</summary>
        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        [InlineData(2, true)]
        [InlineData(3, false)]
        public void Target_KeptOnlyByTheAggressiveStances(int uses, bool kept)
        {
            using (var world = new World())
            {
                // Uses 0 to 3 are stances 0 to 3. The aggressive follower (0) and the guard (2)
                // keep an unprovoked target; the passive stances (1, 3) drop it within one frame.
                Character wolf = Wolf(world, world.Player("Ragnar", Vector3.zero), uses);
                Character foe = world.Creature("Greyling(Clone)", new Vector3(0f, 0f, 10f), false);

                AIHelper.SetTargetCreature(AI(wolf), foe);
                world.Frames(1, 0.5f);

                Assert.Equal(kept ? foe : null, AIHelper.GetTargetCreature(AI(wolf)));
            }
        }

        /// <summary>
        /// With a switch off the game's own Interact runs: it commands the boar (made commandable
        /// unless the mod is off) or pets it; no stance is stored, shown or enforced.
        /// </summary>
        [Theory]
        [InlineData("ModEnabled", "Boar [hud_tamelove]", false)]
        [InlineData("EnableStances", "Boar [hud_tameable_follow]", true)]
        public void Switches_OffLeaveUseHoverAndTargetToTheGame(string entry, string message, bool commanded)
        {
            using (var world = new World())
            {
                (entry == "ModEnabled" ? ModConfig.ModEnabled : ModConfig.EnableStances).Value = false;
                Player ragnar = world.Player("Ragnar", Vector3.zero);
                Character boar = world.Creature("Boar(Clone)", Vector3.zero, true);
                Assert.True(Use(boar, ragnar));

                Assert.Equal(message, world.LastMessage);
                // With ModEnabled off the boar never becomes commandable, so the game pets it.
                // With EnableStances off it is commandable, so the game starts following.
                Assert.Equal(commanded ? ragnar.gameObject : null, AI(boar).GetFollowTarget());
                Assert.Equal(-1, Zdo(boar).GetInt(s_stance, -1));
                Assert.DoesNotContain("Following", boar.GetComponent<Tameable>().GetHoverText());

                // Writing a passive stance straight into the ZDO still does not drop the target,
                // because enforcement is off along with the switch.
                Zdo(boar).Set(s_stance, 1);
                Character foe = world.Creature("Greyling(Clone)", new Vector3(0f, 0f, 10f), false);
                AIHelper.SetTargetCreature(AI(boar), foe);
                world.Frames(1, 0.5f);
                Assert.Same(foe, AIHelper.GetTargetCreature(AI(boar)));
            }
        }

        /// <summary>Hold, Alt and a user who is no Player go to the game's Interact; the stance stays.</summary>
        [Fact]
        public void HoldAltAndNonPlayerUse_GoToTheGame()
        {
            using (var world = new World())
            {
                Player ragnar = world.Player("Ragnar", Vector3.zero);
                Character wolf = Wolf(world, ragnar, 0);
                Humanoid dverger = world.Spawn("Dverger(Clone)", Vector3.zero, g =>
                {
                    g.AddComponent<ZNetView>();
                    g.AddComponent<Humanoid>();
                }).GetComponent<Humanoid>();

                // A hold-use returns false and shows nothing.
                Assert.False(Use(wolf, ragnar, hold: true));
                Assert.Empty(world.Messages);

                // An alt-use shows only the game's rename prompt.
                Assert.True(Use(wolf, ragnar, alt: true));
                Assert.Equal(new[] { "[hud_rename]" }, world.Messages);

                // A non-Player user gets the game's follow command: the Dverger becomes the follow
                // target.
                Assert.True(Use(wolf, dverger));
                Assert.Same(dverger.gameObject, AI(wolf).GetFollowTarget());

                // Still only the rename prompt. No stance message was added, no stance was
                // written, and the follow name stays empty.
                Assert.Single(world.Messages);
                Assert.Equal(-1, Zdo(wolf).GetInt(s_stance, -1));
                Assert.Equal("", Zdo(wolf).GetString(ZDOVars.s_follow));
            }
        }
    }
}
