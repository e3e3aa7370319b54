/*
 * BepInEx entry point that wires everything once per process. It builds the config, hands it to
 * Fixer and makes Fixer.RestoreAll the trip action. It then installs the hooks and runs
 * Fixer.ApplyAll on each scene load, each config change and once at startup. An exception during
 * setup is logged and leaves the plugin inactive.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace MenuScrollFix
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "talvotor.menuscrollfix";
        public const string Name = "MenuScrollFix";
        public const string Version = "1.3.0";

        static bool _started;

        void Awake()
        {
            // The logger is assigned before the guard, so a second instance still replaces it.
            Safe.Log = Logger;
            // The static flag stops a second Awake from installing hooks and subscribing handlers
            // again.
            if (_started) return;
            _started = true;
            try
            {
                var cfg = new ScrollConfig(Config);
                Fixer.Cfg = cfg;
                // Set before any hook or pass runs, so a trip at any point restores the original
                // values.
                Safe.OnTrip = Fixer.RestoreAll;

                Logger.LogInfo(Name + " " + Version + " loaded. Enabled=" + cfg.Enabled.Value +
                    ", input module override=" + cfg.OverrideScrollDeltaPerTick.Value + " (" + cfg.DeltaPerTick + " per notch), same speed for all lists=" + cfg.NormalizeListSpeeds.Value + " (" + cfg.NormalizedValue +
                    "), per-list scaling=" + cfg.ScaleScrollRectSensitivity.Value + " (x" + cfg.Multiplier + ", min " + cfg.MinSensitivity + ")" +
                    ", exclude terminal=" + cfg.ExcludeTerminal.Value + ", terminal fix=" + cfg.TerminalScrollFix.Value +
                    " (" + cfg.TerminalLines + " lines per notch)");

                // Hooks are optional: without them the scene-load pass still covers everything present
                // at scene start.
                try { Patches.Apply(new Harmony(Guid)); }
                catch (System.Exception e) { Logger.LogWarning("Hooks unavailable, relying on scene-load passes only: " + e.Message); }

                // Objects spawned later are caught here as well as by the OnEnable hooks above.
                SceneManager.sceneLoaded += (scene, mode) =>
                {
                    // The scene name goes through Safe.Run with "?" as fallback, so a failure
                    // there cannot block the pass.
                    var name = Safe.Run("scene name", () => scene.name, "?");
                    Safe.Run("scene-load pass", () => Fixer.ApplyAll("scene " + name));
                };

                // Every config change rescans, so new settings take effect on existing components,
                // including restores when features are switched off.
                cfg.Changed += () => Fixer.ApplyAll("config changed");

                Safe.Run("startup pass", () => Fixer.ApplyAll("startup"));
            }
            catch (System.Exception e)
            {
                Logger.LogError(Name + " failed to start and is inactive this session: " + e);
            }
        }
    }
}
