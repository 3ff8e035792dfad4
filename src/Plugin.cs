using BepInEx;
using BepInEx.Unity.IL2CPP;
using SpellBrigadeCoopPause.Game;

namespace SpellBrigadeCoopPause
{
    /// Entry point: sets up the log and the config, then adds the runner that drives the co-op pause.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "com.zalrifen.spellbrigadecooppause";
        public const string Name = "SpellBrigadeCoopPause";
        public const string Version = "0.1.0";

        public override void Load()
        {
            // The log comes first so every later step is recorded. A crash in ModConfig.Init
            // leaves "Load: config" as the last STEP.
            ModLog.Init(Log);
            ModLog.Step("Load: config");
            ModConfig.Init(Config);
            ModLog.Step("Load: registering PauseRunner");
            PauseRunner.Init();
            AddComponent<PauseRunner>();
            ModLog.Step("Load: done");
            // Reads PauseKey, so this must follow ModConfig.Init.
            ModLog.Info($"{Name} {Version} loaded. Pause key: {ModConfig.PauseKey.Value}.");
        }
    }
}
