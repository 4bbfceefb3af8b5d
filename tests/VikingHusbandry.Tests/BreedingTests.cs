/*
 * Tests the breeding rules by building tamed boars in a simulated World, stepping frames, and
 * reading pregnancy, births and growth back from the creatures and their ZDOs. Each boar is given
 * a Procreation tuned so that only a chosen breeder can conceive, and births finish within a few
 * frames. The first group of tests runs whole features end to end: the horizontal paddock cap,
 * partner-star inheritance, and the stance a newborn or grown animal takes on. The second group
 * calls PaddockDensityEnforcer directly and turns ModConfig switches off to check that the game's
 * own behaviour comes back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features.Commands;
using VikingHusbandry.Features.Trough;
using Xunit;

namespace VikingHusbandry.Tests
{
    public class BreedingTests
    {
        /// <summary>
        /// ZDO key for the partner's level as recorded on the mother. The tests expect it to hold
        /// the best partner's level after conception and to be reset to 0 after the birth.
        /// </summary>
        private static readonly int s_partnerLevel = "VH_PartnerLevel".GetStableHashCode();

        /// <summary>The boar and its piggy, registered in ZNetScene; the piggy grows into a boar.</summary>
        private static GameObject Prefabs(World world, out GameObject boar)
        {
            // Both prefabs are registered in the World's scene, so the piggy can be spawned by
            // name at birth and the adult can be spawned when a young one grows up.
            GameObject adult = world.Prefab("Boar", g => World.CreatureParts(g, "Boar"));
            GameObject piggy = world.Prefab("Boar_piggy", g => World.CreatureParts(g, "Boar_piggy"));
            adult.AddComponent<Procreation>().m_offspring = piggy;
            boar = adult;
            return piggy;
        }

        /// <summary>A tamed, fed boar. Only a breeder rolls for pregnancy (chance 1, one love point); the others never roll.</summary>
        private static Procreation Boar(World world, GameObject piggy, Vector3 position, bool breeder = false, int level = 1)
        {
            // Spawned tamed, with the clone name that the paddock count matches on.
            Character boar = world.Creature("Boar(Clone)", position, true, g =>
            {
                var procreation = g.AddComponent<Procreation>();
                procreation.m_offspring = piggy;
                // A chance of -1 can never win a roll, so boars built with breeder false can be
                // partners or fill the paddock but never conceive themselves.
                procreation.m_pregnancyChance = breeder ? 1f : -1f;
                procreation.m_requiredLovePoints = 1;
                // Pregnancy lasts 0.2 s, so a birth follows a few frames after conception and
                // NextBirth's 40-frame limit is plenty.
                procreation.m_pregnancyDuration = 0.2f;
                procreation.m_minOffspringLevel = 1;
            });
            boar.SetLevel(level);
            // Setting the last feeding time to the current time marks the boar as fed. The
            // HorizontalCount test shows that a boar fed at time 0 counts as not ready.
            Zdo(boar).Set(ZDOVars.s_tameLastFeeding, world.Net.GetTime().Ticks);
            return boar.GetComponent<Procreation>();
        }

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The name must match exactly. "Boar(Clone)" therefore excludes the piggies and any object
        /// named just "Boar".
        /// </summary>
        private static List<Character> Named(string name) => Object.FindObjectsOfType<Character>().Where(c => c.name == name).ToList();

        /// <summary>Runs frames until a new piggy is born, and returns it.</summary>
        private static Character NextBirth(World world)
        {
            // The count taken before stepping lets a birth be seen even when earlier piggies are
            // still alive.
            int before = Named("Boar_piggy(Clone)").Count;
            for (int i = 0; i < 40; i++)
            {
                world.Frames(1);
                List<Character> piggies = Named("Boar_piggy(Clone)");
                if (piggies.Count > before)
                {
                    // Returns the last piggy in the found list and treats it as the newborn.
                    return piggies.Last();
                }
            }
            // Fails the test with a clear message instead of returning null when no birth happens
            // within 40 frames.
            throw new Xunit.Sdk.XunitException("no piggy was born");
        }

        private static bool PatrolPoint(Component c, out Vector3 point)
        {
            var args = new object[] { null };
            // GetPatrolPoint is non-public, so it is called through reflection. Its out parameter
            // comes back in args[0], and the returned bool says whether a patrol point is set at
            // all.
            bool set = (bool)typeof(BaseAI).GetMethod("GetPatrolPoint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c.GetComponent<BaseAI>(), args);
            point = (Vector3)args[0];
            return set;
        }

        /// <summary>The mother and her partner side by side, two more boars 60 m above and below within 5 m horizontally.</summary>
        private static Procreation[] FullPaddock(World world, GameObject piggy)
        {
            // Worked distances from the mother: 0, 1, 5 and 5 m horizontally. The last two are 60
            // m up or down, so only a count that ignores height sees all four boars.
            return new[]
            {
                Boar(world, piggy, Vector3.zero, breeder: true),
                Boar(world, piggy, new Vector3(1f, 0f, 0f)),
                Boar(world, piggy, new Vector3(5f, 60f, 0f)),
                Boar(world, piggy, new Vector3(0f, -60f, 5f)),
            };
        }

        // ---- the jobs ----

        [Fact]
        public void PaddockCap_NoPregnancyWhileTheHorizontalPaddockHoldsTheMaximum()
        {
            // Five frames give the breeder several chances to roll. It stays unpregnant only
            // because the paddock counts as full.
            using (var world = new World())
            {
                Procreation[] herd = FullPaddock(world, Prefabs(world, out _));
                world.Frames(5);
                Assert.False(herd[0].IsPregnant());

                // Moving the two high boars to 25 m horizontally takes them out of range. The
                // breeder then conceives on the next frame.
                herd[2].transform.position = new Vector3(25f, 60f, 0f);
                herd[3].transform.position = new Vector3(0f, -60f, -25f);
                world.Frames(1);
                Assert.True(herd[0].IsPregnant());
            }
        }

        /// <summary>
        /// Partners at levels 3 and 2 stand within 2 m of a level-1 mother. The record keeps the
        /// higher value, 3, and the newborn comes out at either the mother's level or that one.
        /// </summary>
        [Fact]
        public void PartnerStars_OffspringTakesTheMothersOrTheBestPartnersLevel()
        {
            using (var world = new World())
            {
                GameObject piggy = Prefabs(world, out _);
                Procreation mother = Boar(world, piggy, Vector3.zero, breeder: true, level: 1);
                Boar(world, piggy, new Vector3(1f, 0f, 0f), level: 3);
                Boar(world, piggy, new Vector3(0f, 0f, 2f), level: 2);

                world.Frames(1);
                Assert.True(mother.IsPregnant());
                Assert.Equal(3, Zdo(mother).GetInt(s_partnerLevel));

                Character newborn = NextBirth(world);
                Assert.Contains(newborn.GetLevel(), new[] { 1, 3 });
                Assert.Equal(0, Zdo(mother).GetInt(s_partnerLevel));
            }
        }

        /// <summary>
        /// With StayPassive the newborn is tamed, its patrol point is pinned to where it was born,
        /// and it has no follow target.
        /// </summary>
        [Fact]
        public void StanceAtBirth_NewbornIsBornTamedInTheMothersStance()
        {
            using (var world = new World())
            {
                GameObject piggy = Prefabs(world, out _);
                Procreation mother = Boar(world, piggy, Vector3.zero, breeder: true);
                Boar(world, piggy, new Vector3(1f, 0f, 0f));
                CompanionStanceManager.SetStance(mother.GetComponent<Character>(), StanceType.StayPassive);

                Character newborn = NextBirth(world);
                Assert.True(newborn.IsTamed());
                Assert.Equal(StanceType.StayPassive, CompanionStanceManager.GetStance(newborn));
                Assert.True(PatrolPoint(newborn, out Vector3 post));
                Assert.Equal(newborn.transform.position, post);
                Assert.Null(newborn.GetComponent<MonsterAI>().GetFollowTarget());
            }
        }

        /// <summary>
        /// Fifteen frames outlast the young one's 1 s grow time. The young object is then gone and
        /// exactly one "Boar(Clone)" exists in its place.
        /// </summary>
        [Fact]
        public void GrowUp_AdultTakesTheYoungsStanceFeedCountAndLevel()
        {
            using (var world = new World())
            {
                Prefabs(world, out GameObject boar);
                Character young = Young(world, boar, StanceType.StayGuard, 5);

                world.Frames(15);
                // Unity's overloaded == returns true for a destroyed object. This confirms the
                // young one was removed and not just left alongside the adult.
                Assert.True(young == null);
                Character adult = Assert.Single(Named("Boar(Clone)"));
                Assert.True(adult.IsTamed());
                Assert.Equal(2, adult.GetLevel());
                Assert.Equal(StanceType.StayGuard, CompanionStanceManager.GetStance(adult));
                Assert.Equal(5, FatteningManager.GetFeedCount(adult));
                Assert.True(PatrolPoint(adult, out _));
            }
        }

        /// <summary>A tamed level-2 piggy that grows up after one second.</summary>
        private static Character Young(World world, GameObject boar, StanceType stance, int feedCount)
        {
            // A tamed piggy at (3, 0, 3). Its Growup turns it into the given adult prefab after 1
            // s.
            Character young = world.Creature("Boar_piggy(Clone)", new Vector3(3f, 0f, 3f), true, g =>
            {
                var growup = g.AddComponent<Growup>();
                growup.m_growTime = 1f;
                growup.m_grownPrefab = boar;
            });
            young.SetLevel(2);
            CompanionStanceManager.SetStance(young, stance);
            // Writes the feed count straight to FatteningManager's ZDO key, so the grown adult can
            // be checked for carrying it over.
            Zdo(young).Set(FatteningManager.FeedCountHash, feedCount);
            return young;
        }

        // ---- the rules ----

        [Fact]
        public void HorizontalCount_MatchesCloneNamesWithAnInclusiveEdgeAndFiltersOnReadiness()
        {
            // Worked count with radius 10: the boar at (6, 0, 8) is exactly 10 m away and counts,
            // because the edge is inclusive. The boar at 8.01 m does not count. The hungry boar
            // 500 m up counts, because height is ignored. The tamed "Boar(Clone)" with no
            // Procreation also counts, making 3.
            using (var world = new World())
            {
                GameObject piggy = Prefabs(world, out GameObject boar);
                Boar(world, piggy, new Vector3(6f, 0f, 8f));                       // on the edge of 10, ready
                Boar(world, piggy, new Vector3(6f, 0f, 8.01f));                    // just past the edge
                Procreation high = Boar(world, piggy, new Vector3(0f, 500f, 0f)); // far above, hungry
                Zdo(high).Set(ZDOVars.s_tameLastFeeding, 0L);
                world.Creature("Boar(Clone)", new Vector3(1f, 0f, 0f), true);      // no Procreation
                world.Creature("Boar", Vector3.zero, true);                        // not an instance name
                world.Creature("Boar_piggy(Clone)", Vector3.zero, true);           // another prefab

                Assert.Equal(3, PaddockDensityEnforcer.GetNrOfInstancesHorizontal(boar, Vector3.zero, 10f, false));
                // Asking only for ready boars leaves 1. The hungry boar fails on feeding time, and
                // the boar with no Procreation is filtered out as well.
                Assert.Equal(1, PaddockDensityEnforcer.GetNrOfInstancesHorizontal(boar, Vector3.zero, 10f, true));
                // A radius of 0 removes the distance limit: the 8.01 m boar is added to make 4.
                // The names "Boar" and "Boar_piggy(Clone)" are still not counted.
                Assert.Equal(4, PaddockDensityEnforcer.GetNrOfInstancesHorizontal(boar, Vector3.zero, 0f, false));
            }
        }

        /// <summary>Two boars side by side and two more 15 m away horizontally, 60 m up (out of the game's own 3D count).</summary>
        [Theory]
        [InlineData(12f, 30f, true)]  // PaddockRadius wins over the game's range
        [InlineData(0f, 30f, false)]  // no PaddockRadius: the game's range, horizontally
        [InlineData(0f, 10f, true)]
        public void PaddockRadius_OverridesTheGamesRangeWhenPositive(float paddockRadius, float gameRange, bool pregnant)
        {
            using (var world = new World())
            {
                // Set after the World is created so it overrides the value bound when the plugin
                // loads.
                ModConfig.PaddockRadius.Value = paddockRadius;
                GameObject piggy = Prefabs(world, out _);
                Procreation[] herd =
                {
                    Boar(world, piggy, Vector3.zero, breeder: true),
                    Boar(world, piggy, new Vector3(1f, 0f, 0f)),
                    Boar(world, piggy, new Vector3(15f, 60f, 0f)),
                    Boar(world, piggy, new Vector3(0f, 60f, 15f)),
                };
                foreach (Procreation boar in herd)
                {
                    // m_totalCheckRange is set on every boar so the breeder's own check uses the
                    // range from the test row.
                    boar.m_totalCheckRange = gameRange;
                }
                // Row (12, 30): the 12 m paddock excludes the pair 15 m away, so the breeder
                // conceives. Row (0, 30): 30 m measured horizontally includes all four, so it does
                // not. Row (0, 10): 15 m is outside 10, so it conceives.
                world.Frames(3);
                Assert.Equal(pregnant, herd[0].IsPregnant());
            }
        }

        [Fact]
        public void Offspring_AreCountedUnlessTheyAreTheParentsOwnPrefab()
        {
            using (var world = new World())
            {
                GameObject piggy = Prefabs(world, out GameObject boar);
                Boar(world, piggy, Vector3.zero);
                Boar(world, piggy, new Vector3(1f, 0f, 0f));
                world.Creature("Boar_piggy(Clone)", new Vector3(2f, 0f, 0f), true);
                world.Creature("Boar_piggy(Clone)", new Vector3(3f, 0f, 0f), true);

                // Two boars plus two piggies make 4, which meets the maximum of 4. Reaching the
                // maximum already counts as overcrowded.
                Assert.True(PaddockDensityEnforcer.IsPaddockOvercrowded(boar, piggy, Vector3.zero, 10f, 4));
                // When the offspring is the parent's own prefab, or is null, the piggies are not
                // added. Only the 2 boars count, which is below 3.
                Assert.False(PaddockDensityEnforcer.IsPaddockOvercrowded(boar, boar, Vector3.zero, 10f, 3));
                Assert.False(PaddockDensityEnforcer.IsPaddockOvercrowded(boar, null, Vector3.zero, 10f, 3));
            }
        }

        [Fact]
        public void AntiChuteHorizontalOnlyOff_LeavesTheGamesOwnCount()
        {
            using (var world = new World())
            {
                // With horizontal-only counting off, the game measures in 3D. The boars 60 m up
                // and down fall out of range, and the same full paddock allows a pregnancy.
                ModConfig.AntiChuteHorizontalOnly.Value = false;
                Procreation[] herd = FullPaddock(world, Prefabs(world, out _));
                world.Frames(1);
                Assert.True(herd[0].IsPregnant());
            }
        }

        [Fact]
        public void RunningPregnancy_IsLeftAloneInAFullPaddock()
        {
            using (var world = new World())
            {
                Procreation[] herd = FullPaddock(world, Prefabs(world, out _));
                // The pregnancy started 10 s ago against a 0.2 s duration, so it is already due.
                // The full paddock must not stop it.
                Zdo(herd[0]).Set(ZDOVars.s_pregnant, world.Net.GetTime().Ticks - 10 * System.TimeSpan.TicksPerSecond);

                world.Frames(1);
                Assert.Single(Named("Boar_piggy(Clone)"));
                Assert.False(herd[0].IsPregnant());
            }
        }

        [Fact]
        public void PartnerLevel_IsUsedForOneBirthOnly()
        {
            using (var world = new World())
            {
                GameObject piggy = Prefabs(world, out _);
                Boar(world, piggy, Vector3.zero, breeder: true, level: 1);
                Procreation partner = Boar(world, piggy, new Vector3(1f, 0f, 0f), level: 3);

                var levels = new List<int>();
                // Up to 30 births while waiting for the 50/50 case that takes the partner's level
                // 3.
                while (!levels.Contains(3) && levels.Count < 30)
                {
                    Character newborn = NextBirth(world);
                    levels.Add(newborn.GetLevel());
                    // Each newborn is destroyed so piggies never pile up in the paddock the
                    // breeder checks.
                    Object.Destroy(newborn.gameObject);
                }
                Assert.Contains(3, levels);

                // From here on the only partner is level 1: no record is written and the old one is gone.
                partner.GetComponent<Character>().SetLevel(1);
                // Four births in a row at level 1 show that an old record of 3 is never reused for
                // a later conception.
                for (int i = 0; i < 4; i++)
                {
                    Character newborn = NextBirth(world);
                    Assert.Equal(1, newborn.GetLevel());
                    Object.Destroy(newborn.gameObject);
                }
            }
        }

        [Fact]
        public void EnablePartnerStarInheritanceOff_KeepsTheGamesLevel()
        {
            using (var world = new World())
            {
                ModConfig.EnablePartnerStarInheritance.Value = false;
                GameObject piggy = Prefabs(world, out _);
                Procreation mother = Boar(world, piggy, Vector3.zero, breeder: true, level: 1);
                Boar(world, piggy, new Vector3(1f, 0f, 0f), level: 3);

                world.Frames(1);
                Assert.True(mother.IsPregnant());
                // With inheritance off, conception writes no record.
                Assert.Equal(0, Zdo(mother).GetInt(s_partnerLevel));

                Zdo(mother).Set(s_partnerLevel, 3); // a record left from before the switch was turned off
                // A record left on the mother is ignored at birth. It also stays in place, since
                // only the enabled path clears it.
                Assert.Equal(1, NextBirth(world).GetLevel());
                Assert.Equal(3, Zdo(mother).GetInt(s_partnerLevel));
            }
        }

        [Fact]
        public void EnableStancesOff_NewbornAndAdultKeepTheDefaultButTheFeedCountCarries()
        {
            using (var world = new World())
            {
                ModConfig.EnableStances.Value = false;
                GameObject piggy = Prefabs(world, out GameObject boar);
                Procreation mother = Boar(world, piggy, Vector3.zero, breeder: true);
                Boar(world, piggy, new Vector3(1f, 0f, 0f));
                CompanionStanceManager.SetStance(mother.GetComponent<Character>(), StanceType.StayPassive);

                Character newborn = NextBirth(world);
                Assert.True(newborn.IsTamed());
                // With stances off, the newborn gets the default FollowAggressive and no patrol
                // point, even though the mother is StayPassive.
                Assert.Equal(StanceType.FollowAggressive, CompanionStanceManager.GetStance(newborn));
                Assert.False(PatrolPoint(newborn, out _));

                Character young = Young(world, boar, StanceType.StayGuard, 5);
                world.Frames(15);
                // The mother and her partner are also "Boar(Clone)". The grown adult is picked out
                // by the young one's spawn point, which shows that the adult appears where the
                // young one stood.
                Character adult = Named("Boar(Clone)").Single(c => c.transform.position == new Vector3(3f, 0f, 3f));
                Assert.True(young == null);
                Assert.Equal(StanceType.FollowAggressive, CompanionStanceManager.GetStance(adult));
                // The feed count is carried over even with stances switched off.
                Assert.Equal(5, FatteningManager.GetFeedCount(adult));
            }
        }
    }
}
