// The mod loader's part and no more: BepInEx creates a GameObject for the plug-in and adds it, which
// runs Awake (config and patches); the game's end destroys it, which runs OnDestroy (unpatching).
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingHusbandry;

var host = new GameObject("BepInEx_Manager");
host.AddComponent<VikingHusbandryPlugin>();

foreach (string method in Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType.Name}.{m.Name}").OrderBy(n => n))
{
    Console.WriteLine($"Patched {method}");
}

UnityEngine.Object.Destroy(host);
int stillPatched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(VikingHusbandryPlugin.ModGuid));
Console.WriteLine($"Unloaded; {stillPatched} methods still patched.");
