/*
 * Holds the mod's BepInEx settings for shop price, disguise battery drain, puppet scale and
 * per-monster yaw overrides. The properties stay null until Bind runs, so Bind must be called
 * before any of them is read.
 */
using BepInEx.Configuration;

namespace MonsterDisguise;

public static class ConfigSettings
{
    public static ConfigEntry<int> Price { get; private set; } = null!;
    public static ConfigEntry<float> DrainPerSecond { get; private set; } = null!;
    public static ConfigEntry<float> PuppetScale { get; private set; } = null!;
    public static ConfigEntry<string> ModelYawOverrides { get; private set; } = null!;

    public static void Bind(ConfigFile config)
    {
        Price = config.Bind("Shop", "Price", 8,
            new ConfigDescription("Shop price in money units (1 unit = $1k on screen).",
                new AcceptableValueRange<int>(1, 100)));

        // The range bounds a full 100 battery to between about 200 seconds at 0.5 per second and 2
        // seconds at 50 per second.
        DrainPerSecond = config.Bind("Disguise", "DrainPerSecond", 1.33f,
            new ConfigDescription("Battery drained per second while disguised (100 battery = ~75s).",
                new AcceptableValueRange<float>(0.5f, 50f)));

        PuppetScale = config.Bind("Disguise", "PuppetScale", 1.0f,
            new ConfigDescription("Model scale of the monster puppet.",
                new AcceptableValueRange<float>(0.2f, 3f)));

        // This entry only stores the raw text; nothing in this class parses it.
        ModelYawOverrides = config.Bind("Disguise", "ModelYawOverrides", "",
            "Per-monster model yaw correction in degrees (\"ShortId=deg;...\"). Overrides the automatic facing detection.");
    }
}
