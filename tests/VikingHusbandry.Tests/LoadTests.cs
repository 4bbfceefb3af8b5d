/*
 * Checks plugin start-up and shutdown inside a World that loads the mod while console output is
 * captured. The load test checks the logged start and finish lines, the bound config entries and
 * their defaults, the admin-only tags on the Enabled entry, and that Harmony shows exactly the
 * expected methods patched under the mod's GUID. It then checks that disposing the World leaves no
 * such patch. A second test checks that the server-config sync message depends on whether the
 * World was built with Jotunn.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using VikingHusbandry.Configuration;
using Xunit;

namespace VikingHusbandry.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Expected patch targets written as "Type.Method". Both sides are sorted before comparing,
        /// so the order here does not matter.
        /// </summary>
        private static readonly string[] s_patched =
        {
            "Tameable.Awake", "Tameable.Interact", "Tameable.GetHoverText", "Tameable.UseItem",
            "Container.Awake", "Container.Interact", "Container.GetHoverText", "Container.UpdateUseVisual",
            "MonsterAI.UpdateAI", "MonsterAI.IsSleeping", "MonsterAI.UpdateTarget",
            "Procreation.Procreate", "Procreation.MakePregnant", "Character.SetTamed", "Character.OnDeath",
            "Character.OnDestroy", "Player.OnDeath", "CharacterDrop.GenerateDropList", "Growup.GrowUpdate"
        };

        /// <summary>
        /// Keeps only the methods whose patch info lists the mod's GUID as an owner, so patches
        /// from other owners do not affect the comparison.
        /// </summary>
        private static string[] PatchedByMod() => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(VikingHusbandryPlugin.ModGuid))
            .Select(m => $"{m.DeclaringType.Name}.{m.Name}")
            .OrderBy(n => n)
            .ToArray();

        private static string Capture(Action action)
        {
            // The previous writer is kept and restored in finally, so output goes back to the
            // normal console even if the action throws.
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        [Fact]
        public void Load_BindsConfigAppliesEveryPatchAndUnpatchesOnDestroy()
        {
            World world = null;
            // The World is built inside the capture so its load log is recorded. The lambda
            // assigns it to the outer variable for later use and disposal.
            string log = Capture(() => world = new World());
            try
            {
                Assert.Contains("VikingHusbandry v0.2.4 initializing...", log);
                Assert.Contains("VikingHusbandry v0.2.4 loaded successfully.", log);
                Assert.DoesNotContain("Error", log);

                // Seventeen bound entries in total; the asserts below check the defaults of a few
                // of them.
                Assert.Equal(17, world.Plugin.Config.Keys.Count);
                Assert.True(ModConfig.ModEnabled.Value);
                Assert.Equal(18f, ModConfig.GuardLeashRadius.Value);
                Assert.Equal(10f, ModConfig.RodeoDuration.Value);
                Assert.True(ModConfig.EnableFattening.Value);
                Assert.Equal(0.5f, ModConfig.MaxFattenBonus.Value);
                Assert.Equal(10f, ModConfig.FatteningHalfLife.Value);
                Assert.True(ModConfig.EnablePartnerStarInheritance.Value);
                var tags = (ConfigurationManagerAttributes)world.Plugin.Config["1 - General", "Enabled"].Description.Tags.Single();
                Assert.True(tags.IsAdminOnly);
                Assert.Equal(100, tags.Order);

                Assert.Equal(s_patched.OrderBy(n => n), PatchedByMod());
            }
            finally
            {
                world.Dispose();
            }
            // Checked after Dispose: an empty result means every patch was removed when the plugin
            // was destroyed.
            Assert.Empty(PatchedByMod());
        }

        [Fact]
        public void ConfigSync_LogsOnlyWhenJotunnIsLoaded()
        {
            using (new World(withJotunn: true))
            {
                // Calls Jotunn's receive hook directly to simulate a sync arriving from the
                // server.
                string log = Capture(() => SynchronizationManager.ReceiveServerConfiguration(false));
                Assert.Contains("Server configuration synchronized successfully.", log);
            }

            using (new World(withJotunn: false))
            {
                string log = Capture(() => SynchronizationManager.ReceiveServerConfiguration(false));
                Assert.DoesNotContain("synchronized", log);
            }
        }
    }
}
