using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System.Runtime.CompilerServices;
using VikingHusbandry.Configuration;

namespace VikingHusbandry
{
    /// <summary>
    /// Core Plugin Base for VikingHusbandry.
    /// Includes server-client configuration synchronization chains and Harmony setups.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class VikingHusbandryPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikinghusbandry";
        public const string ModName = "VikingHusbandry";
        public const string ModVersion = "0.2.4";

        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo($"{ModName} v{ModVersion} initializing...");

            // Initialize configuration
            ModConfig.Init(Config);

            // Bind patches
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully.");
            
            // Jotunn is a soft dependency, so the sync hook is installed only when Jotunn is
            // actually loaded.
            if (Chainloader.PluginInfos.ContainsKey("com.jotunn.jotunn"))
            {
                HookJotunnSync();
            }
        }

        /// <summary>
        /// NoInlining keeps the Jotunn event types inside their own method, so Awake is compiled
        /// without referencing Jotunn and still runs when Jotunn is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += delegate (object? sender, ConfigurationSynchronizationEventArgs? args)
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // Null-conditional covers an Awake that failed before the Harmony instance was
            // created; UnpatchAll with this mod's id removes only patches made under it.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
