/*
 * Binds each co-op pause option to the plugin's BepInEx config file and holds the resulting
 * entries in static fields for the rest of the mod to read. Every field stays null until Init
 * runs, so Plugin.Load calls it before adding the PauseRunner component.
 */
using BepInEx.Configuration;
using SpellBrigadeCoopPause.Core;

namespace SpellBrigadeCoopPause
{
    /// Options, one per line under [General] in
    /// BepInEx/config/com.zalrifen.spellbrigadecooppause.cfg. The host's
    /// copy decides for the run: everyone resumes after
    /// the same countdown or none of them does.
    internal static class ModConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> PauseKey;
        public static ConfigEntry<bool> PauseWithMenu;
        public static ConfigEntry<float> CountdownSeconds;
        public static ConfigEntry<VoteRule> ResumeVote;
        public static ConfigEntry<bool> HostCanForce;
        public static ConfigEntry<float> PauseCooldownSeconds;

        /// <summary>
        /// Bind returns the value already stored under the same section and key when there is one,
        /// and writes the given default otherwise, so edits to the file survive restarts.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true,
                "Let any player pause the run for everyone. As the host, turning this off also ignores " +
                "your teammates' requests.");
            // Stored as plain text: nothing here checks that the name is a real key.
            PauseKey = cfg.Bind("General", "PauseKey", "P",
                "Key that pauses everyone, and when paused starts the countdown to resume. A Unity Input " +
                "System key name (P, F9, Backquote, ...).");
            PauseWithMenu = cfg.Bind("General", "PauseWithMenu", true,
                "Opening the game's Escape menu also pauses everyone, and closing it starts the countdown " +
                "(only if your menu started the pause).");
            // The AcceptableValueRange makes BepInEx clamp an edited value into 0 to 10 seconds.
            CountdownSeconds = cfg.Bind("General", "CountdownSeconds", 3f,
                new ConfigDescription(
                    "Countdown before the game goes on after someone resumes. The host's setting is the one " +
                    "everyone gets. 0 resumes at once.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Stored by enum name in the file.
            ResumeVote = cfg.Bind("General", "ResumeVote", VoteRule.Majority,
                "How many players with the mod must press the pause key (vote) before the countdown " +
                "starts. Majority: more than half (2 of 2, 2 of 3, 3 of 4). Half: at least half (1 of 2, " +
                "2 of 3, 2 of 4). All: everyone. The host's setting is the one that counts.");
            HostCanForce = cfg.Bind("General", "HostCanForce", true,
                "The host can start the countdown without enough votes by pressing the pause key again " +
                "after voting.");
            // Clamped the same way, into 0 to 120 seconds.
            PauseCooldownSeconds = cfg.Bind("General", "PauseCooldownSeconds", 10f,
                new ConfigDescription(
                    "After a pause ends, the player who paused must wait this long before pausing again (the " +
                    "host never waits). The host's setting is the one that counts. 0 turns it off.",
                    new AcceptableValueRange<float>(0f, 120f)));
        }
    }
}
