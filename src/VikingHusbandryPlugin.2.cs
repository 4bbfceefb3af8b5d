/*
 * Plugin entry point. It loads settings and applies every Harmony patch in the assembly. When
 * Jotunn is installed, it also logs a message each time server configuration is synchronized. The
 * patches are removed when the plugin object is destroyed.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using VikingHusbandry.Configuration;
using Jotunn.Utils;
using Jotunn.Managers;

namespace VikingHusbandry
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class VikingHusbandryPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikinghusbandry";
        public const string ModName = "VikingHusbandry";
        public const string ModVersion = "0.2.1";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("VikingHusbandry v" + ModVersion + " initializing...");
            // Config is bound before PatchAll, so the patches can read ModConfig values as soon as
            // they run.
            ModConfig.Init(Config);
            
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
            
            Log.LogInfo("VikingHusbandry v" + ModVersion + " loaded successfully.");

            if (Chainloader.PluginInfos.ContainsKey("com.jotunn.jotunn"))
            {
                HookJotunnSync();
            }
        }

        /// <summary>
        /// NoInlining keeps the Jotunn types used here from loading unless this method is actually
        /// called. That only happens after the installed check in Awake.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            SynchronizationManager.OnConfigurationSynchronized += delegate(object sender, ConfigurationSynchronizationEventArgs args)
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // The null-conditional covers an Awake that stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
