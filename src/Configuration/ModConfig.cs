/*
 * Declares the mod's settings as BepInEx config entries and exposes them as static properties that
 * other code reads through .Value. Init binds each entry against the supplied ConfigFile through
 * Bind, which attaches a ConfigurationManagerAttributes tag carrying the entry's order, its
 * section as the category, and an admin flag. No entry passes an acceptable-value range, so
 * numeric settings are stored as entered, and any clamping is left to the code that reads them.
 * The properties stay null until Init has run, so Init must come before any feature reads a
 * setting.
 */
using BepInEx.Configuration;
using VikingHusbandry.Features.Commands;

namespace VikingHusbandry.Configuration
{
    /// <summary>
    /// Plain tag object stored in each entry's ConfigDescription tags, where code inspecting the
    /// entry can find it. A null field means that value was not specified. Bind fills only Order,
    /// Category and IsAdminOnly and leaves the rest null.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category;
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }

    /// <summary>
    /// The private setters mean only Init assigns these entries. Each property holds the bound
    /// ConfigEntry itself, so callers read the current .Value at the moment of use.
    /// </summary>
    public static class ModConfig
    {
        public static ConfigEntry<bool> ModEnabled { get; private set; }
        public static ConfigEntry<bool> EnableStances { get; private set; }
        public static ConfigEntry<bool> AllowBoarCommands { get; private set; }
        public static ConfigEntry<float> GuardLeashRadius { get; private set; }
        public static ConfigEntry<bool> EnableRodeoSubdual { get; private set; }
        public static ConfigEntry<float> RodeoStaminaDrain { get; private set; }
        public static ConfigEntry<float> RodeoDuration { get; private set; }
        public static ConfigEntry<float> BuckDamage { get; private set; }
        public static ConfigEntry<float> DownedDuration { get; private set; }
        public static ConfigEntry<bool> EnableTroughs { get; private set; }
        public static ConfigEntry<float> ScentRadius { get; private set; }
        public static ConfigEntry<bool> AntiChuteHorizontalOnly { get; private set; }
        public static ConfigEntry<float> PaddockRadius { get; private set; }
        public static ConfigEntry<bool> EnablePartnerStarInheritance { get; private set; }
        public static ConfigEntry<bool> EnableFattening { get; private set; }
        public static ConfigEntry<float> MaxFattenBonus { get; private set; }
        public static ConfigEntry<float> FatteningHalfLife { get; private set; }

        /// <summary>
        /// Binds seventeen entries. Order values fall from 100 for the master switch to 5 for the
        /// last fattening entry, and no two entries share a value.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Only the master switch is flagged admin-only; it passes null for acceptable values
            // explicitly so it can reach the isAdminOnly parameter.
            ModEnabled = Bind<bool>(config, "1 - General", "Enabled", true,
                "Master switch to enable or disable all features of VikingHusbandry.", 100, null, true);

            EnableStances = Bind<bool>(config, "2 - Companion Stances", "EnableStances", true,
                "Enable cycling through 4 companion stances (Follow Aggressive, Follow Passive, Stay Guard, Stay Passive) on interaction.", 90);

            AllowBoarCommands = Bind<bool>(config, "2 - Companion Stances", "AllowBoarCommands", true,
                "Allow boars to be commanded like wolves and asksvin instead of only petted.", 85);

            GuardLeashRadius = Bind<float>(config, "2 - Companion Stances", "GuardLeashRadius", 18.0f,
                "Maximum distance (in meters) a guarding creature can pursue enemies before leashing back to its guard post.", 80);

            EnableRodeoSubdual = Bind<bool>(config, "3 - Rodeo Subdual", "EnableRodeoSubdual", true,
                "Enable active rodeo subdual on staggered or unaware wild creatures.", 70);

            // Mounted, this drain applies every second. Tethered, it applies only while the line
            // is stretched past 3.6 m, and it rises by up to 40% when the player pulls away.
            RodeoStaminaDrain = Bind<float>(config, "3 - Rodeo Subdual", "RodeoStaminaDrain", 10.0f,
                "Player stamina drained per second while holding onto a thrashing beast.", 65);

            // RodeoController divides frame time by this value with a floor of one second. A value
            // of 10 means about ten seconds from zero progress, and zero or negative values behave
            // like 1.
            RodeoDuration = Bind<float>(config, "3 - Rodeo Subdual", "RodeoDuration", 10.0f,
                "Total seconds of mounted struggle required to reach 100% subdual progress and down the beast.", 60);

            // Dealt only when a mounted rodeo ends in a buck; a snapped tether line deals none.
            BuckDamage = Bind<float>(config, "3 - Rodeo Subdual", "BuckDamage", 5.0f,
                "Blunt damage taken by the player when bucked off due to stamina exhaustion or releasing grip.", 55);

            // Passed to DownedTamingManager.SetDowned once subdual progress reaches 1.
            DownedDuration = Bind<float>(config, "3 - Rodeo Subdual", "DownedDuration", 20.0f,
                "Duration in seconds that the creature remains collapsed in the Downed state awaiting food.", 50);

            EnableTroughs = Bind<bool>(config, "4 - Troughs & Paddocks", "EnableTroughs", true,
                "Allow wooden chests to be toggled into Feeding Troughs via Shift + E.", 40);

            ScentRadius = Bind<float>(config, "4 - Troughs & Paddocks", "ScentRadius", 20.0f,
                "Radius (in meters) within which hungry livestock can detect food inside troughs or on the ground through fences.", 35);

            AntiChuteHorizontalOnly = Bind<bool>(config, "4 - Troughs & Paddocks", "AntiChuteHorizontalOnly", true,
                "Enforce procreation density checks using a 2D horizontal cylinder, preventing vertical breeding chute exploits.", 30);

            PaddockRadius = Bind<float>(config, "4 - Troughs & Paddocks", "PaddockRadius", 20.0f,
                "Horizontal radius (in meters) checked around troughs or breeding pairs for population capping.", 25);

            EnablePartnerStarInheritance = Bind<bool>(config, "4 - Troughs & Paddocks", "EnablePartnerStarInheritance", true,
                "Allow offspring to inherit the star level of either the mother or her best tamed partner nearby.", 20);

            EnableFattening = Bind<bool>(config, "4 - Troughs & Paddocks", "EnableFattening", true,
                "Enable fattening: livestock fed from troughs drop more resources when slaughtered.", 15);

            MaxFattenBonus = Bind<float>(config, "4 - Troughs & Paddocks", "MaxFattenBonus", 0.5f,
                "Largest extra drop yield a fully fattened creature can reach, as a fraction (0.5 = +50%).", 10);

            FatteningHalfLife = Bind<float>(config, "4 - Troughs & Paddocks", "FatteningHalfLife", 10.0f,
                "Number of trough feedings over which the fattening bonus grows toward its maximum.", 5);
        }

        /// <summary>
        /// Builds one tag per entry and wraps it, together with the description and the optional
        /// acceptable-value range, in a ConfigDescription. It then binds the entry under the given
        /// section and key with the given default.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
            string description, int order = 0, AcceptableValueBase acceptableValues = null, bool isAdminOnly = false)
        {
            var tags = new ConfigurationManagerAttributes
            {
                Order = order,
                Category = section,
                IsAdminOnly = isAdminOnly
            };

            var configDesc = new ConfigDescription(description, acceptableValues, new object[] { tags });
            return config.Bind<T>(section, key, defaultValue, configDesc);
        }
    }
}
