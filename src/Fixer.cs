/*
 * Adjusts two scroll settings in the running scene and can put them back: scrollDeltaPerTick on
 * each InputSystemUIInputModule and scrollSensitivity on each ScrollRect. ApplyAll scans the scene
 * and passes each component to ApplyModule or ApplyRect, which the OnEnable hooks in Patches also
 * call for single components. Both keep a record per instance id in shared dictionaries, holding
 * the game's value, the value last chosen here and whether it is in force. RestoreAll, set as
 * Safe's trip action, writes the originals back from those records. ObserveWheel feeds raw wheel
 * values to the shared WheelDetector and reapplies everything once the wheel proves normalized.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace MenuScrollFix
{
    /// <summary>
    /// What the plugin changes. Components are tracked by instance id together with their original
    /// values, so every change can be put back.
    /// </summary>
    static class Fixer
    {
        /// <summary>
        /// Assigned by Plugin.Awake; while it is null, every entry point here returns without
        /// changing anything.
        /// </summary>
        public static ScrollConfig Cfg;

        /// <summary>
        /// Set after the first exception from TerminalCheck and never cleared, so from then on
        /// IsTerminal matches on object names only.
        /// </summary>
        static bool _terminalTypeBroken;

        /// <summary>
        /// Original is the value to restore, LastApplied the value last chosen here, and Applied
        /// whether it is in force; Rules.RebaseOriginal compares LastApplied with the live value to
        /// notice writes made by other code.
        /// </summary>
        sealed class ModuleRecord
        {
            public InputSystemUIInputModule Module;
            public float Original;
            public float LastApplied;
            public bool Applied;
        }

        sealed class RectRecord
        {
            public ScrollRect Rect;
            public float Original;
            public float LastApplied;
            public bool Applied;
        }

        /// <summary>
        /// Keyed by GetInstanceID; Prune drops entries whose component has been destroyed at the
        /// start of each ApplyAll.
        /// </summary>
        static readonly Dictionary<int, ModuleRecord> Modules = new Dictionary<int, ModuleRecord>();
        static readonly Dictionary<int, RectRecord> Rects = new Dictionary<int, RectRecord>();
        /// <summary>
        /// Ids whose terminal skip has already been logged, so each list is reported at most once
        /// in verbose mode.
        /// </summary>
        static readonly HashSet<int> TerminalSkipLogged = new HashSet<int>();
        /// <summary>
        /// Patches.WheelPrefix reads Scale to stop sampling once the scale is decided.
        /// </summary>
        public static readonly WheelDetector Wheel = new WheelDetector();

        static bool Verbose => Cfg != null && Cfg.VerboseLogging.Value;

        /// <summary>Re-apply the current settings to every tracked object and scan the scene once.</summary>
        public static void ApplyAll(string reason)
        {
            // After a trip RestoreAll has already run, so nothing is reapplied.
            if (Cfg == null || Safe.Tripped) return;
            Prune();
            if (Verbose) Safe.Log.LogInfo("Applying (" + reason + ")");

            // Passing true includes inactive objects, so menus that are not yet open are covered
            // too; a failed search yields null and is skipped.
            var modules = Safe.Run("find input modules", () => UnityEngine.Object.FindObjectsOfType<InputSystemUIInputModule>(true), null);
            if (modules != null)
                foreach (var m in modules)
                    Safe.Run("apply input module", () => ApplyModule(m));

            // Lists are scanned when the feature is wanted, or when records exist so that
            // switching it off restores them; with neither, the search is skipped.
            if (Cfg.ListsWanted || Rects.Count > 0)
            {
                var rects = Safe.Run("find scroll lists", () => UnityEngine.Object.FindObjectsOfType<ScrollRect>(true), null);
                if (rects != null)
                    foreach (var r in rects)
                        Safe.Run("apply scroll list", () => ApplyRect(r));
            }
        }

        /// <summary>Put every value we changed back to what the game had.</summary>
        public static void RestoreAll()
        {
            // Each record gets its own try so one failing component does not stop the rest, and
            // Applied is cleared even for destroyed components.
            foreach (var record in Modules.Values)
                try
                {
                    if (record.Applied && record.Module != null) record.Module.scrollDeltaPerTick = record.Original;
                    record.Applied = false;
                }
                catch { }

            foreach (var record in Rects.Values)
                try
                {
                    if (record.Applied && record.Rect != null) record.Rect.scrollSensitivity = record.Original;
                    record.Applied = false;
                }
                catch { }
        }

        static void Prune()
        {
            Safe.Run("prune destroyed objects", () =>
            {
                // Ids are collected first and removed afterwards because a Dictionary cannot be
                // modified while it is being enumerated; Unity's == reports destroyed components
                // as null.
                List<int> dead = null;
                foreach (var kv in Modules)
                    if (kv.Value.Module == null)
                        (dead ?? (dead = new List<int>())).Add(kv.Key);
                if (dead != null) foreach (var id in dead) Modules.Remove(id);

                dead = null;
                foreach (var kv in Rects)
                    if (kv.Value.Rect == null)
                        (dead ?? (dead = new List<int>())).Add(kv.Key);
                if (dead != null) foreach (var id in dead) Rects.Remove(id);
            });
        }

        public static void ApplyModule(InputSystemUIInputModule module)
        {
            if (module == null || Cfg == null || Safe.Tripped) return;
            var id = module.GetInstanceID();
            var now = module.scrollDeltaPerTick;

            ModuleRecord record;
            var isNew = !Modules.TryGetValue(id, out record);
            if (isNew)
            {
                record = new ModuleRecord { Module = module, Original = now };
                Modules[id] = record;
            }
            else
            {
                // A value changed by other code becomes the new original. Example: original 120,
                // applied 1, live value 1 keeps 120; live value 5 makes 5 the original.
                record.Original = Rules.RebaseOriginal(record.Original, record.LastApplied, now, record.Applied);
            }

            // With detection off the scale counts as Unknown, which Rules.ModuleDelta does not
            // block, so the override stays on.
            var scale = Cfg.AutoDetectWheelScale.Value ? Wheel.Scale : WheelScale.Unknown;
            // Null when disabled, override off, wheel normalized or configured value not finite;
            // otherwise the value is clamped to 0.01–50, so 80 becomes 50.
            var target = Rules.ModuleDelta(Cfg.Enabled.Value, Cfg.OverrideScrollDeltaPerTick.Value, scale, Cfg.DeltaPerTick, record.Original);

            if (target != null)
            {
                // The write is skipped when the values are already within tolerance, but
                // LastApplied is still updated so the next rebase compares against the target.
                if (!Rules.Approximately(now, target.Value)) module.scrollDeltaPerTick = target.Value;
                record.LastApplied = target.Value;
                record.Applied = true;
            }
            else if (record.Applied)
            {
                // A null target while a value is in force means the override was turned off or the
                // wheel proved normalized, so the game's value returns.
                module.scrollDeltaPerTick = record.Original;
                record.Applied = false;
            }

            // The first sighting of a module is always logged; later visits are logged only in
            // verbose mode.
            if (isNew)
                Safe.Log.LogInfo("Input module '" + Path(module.transform) + "': original scrollDeltaPerTick " + record.Original + ", now " + module.scrollDeltaPerTick);
            else if (Verbose)
                Safe.Log.LogInfo("Input module '" + Path(module.transform) + "': " + now + " -> " + module.scrollDeltaPerTick);
        }

        public static void ApplyRect(ScrollRect rect)
        {
            // ScrollRect components on objects that are about to be destroyed can be engine equivalent to
            // null; do not resurrect a record whose component is gone.
            if (rect == null || Cfg == null || Safe.Tripped) return;
            var id = rect.GetInstanceID();

            RectRecord record;
            var known = Rects.TryGetValue(id, out record);

            var changeThis = Cfg.Enabled.Value && Cfg.ListsWanted;
            // With the feature off, lists without a record are left alone; known ones continue so
            // the branch below can restore them.
            if (!changeThis && !known) return;

            // Terminal lists are handled before any record is created, and a value applied earlier
            // is put back; the check runs only when a change is wanted, so with the feature off a
            // known terminal list reaches the restore branch below.
            if (changeThis && Cfg.ExcludeTerminal.Value && IsTerminal(rect))
            {
                if (known && record.Applied)
                {
                    rect.scrollSensitivity = record.Original;
                    record.Applied = false;
                }
                if (Verbose && TerminalSkipLogged.Add(id))
                    Safe.Log.LogInfo("Skipping terminal list '" + Path(rect.transform) + "'");
                return;
            }

            var now = rect.scrollSensitivity;
            if (!known)
            {
                record = new RectRecord { Rect = rect, Original = now };
                Rects[id] = record;
            }
            else
            {
                record.Original = Rules.RebaseOriginal(record.Original, record.LastApplied, now, record.Applied);
            }

            if (changeThis)
            {
                // NormalizedSensitivity(-35, 10) gives -10. ScaledSensitivity(35, 0.5, 20) gives
                // 20 because the floor is min(35, 20); ScaledSensitivity(5, 0.5, 20) gives 5, as
                // the floor never exceeds the original magnitude.
                var target = Cfg.NormalizeListSpeeds.Value
                    ? Rules.NormalizedSensitivity(record.Original, Cfg.NormalizedValue)
                    : Rules.ScaledSensitivity(record.Original, Cfg.Multiplier, Cfg.MinSensitivity);
                if (!Rules.Approximately(now, target)) rect.scrollSensitivity = target;

                // This runs on every scan and every OnEnable, so verbose logging is limited to the
                // first application or a new target.
                var changedTarget = !record.Applied || !Rules.Approximately(record.LastApplied, target);
                record.LastApplied = target;
                record.Applied = true;
                if (Verbose && changedTarget)
                    Safe.Log.LogInfo("List '" + Path(rect.transform) + "': sensitivity " + record.Original + " -> " + target);
            }
            else if (record.Applied)
            {
                rect.scrollSensitivity = record.Original;
                record.Applied = false;
                if (Verbose) Safe.Log.LogInfo("List '" + Path(rect.transform) + "': restored " + record.Original);
            }
        }

        /// <summary>True when the component is inside the in-game terminal.</summary>
        public static bool IsTerminal(Component c)
        {
            if (_terminalTypeBroken) return NameLooksLikeTerminal(c.transform);
            // Any exception from TerminalCheck switches this method to name matching for the rest
            // of the session.
            try { return TerminalCheck.IsUnderTerminal(c); }
            catch (Exception e)
            {
                _terminalTypeBroken = true;
                Safe.Log.LogWarning("Terminal type check unavailable, using object names instead: " + e.GetType().Name);
                return NameLooksLikeTerminal(c.transform);
            }
        }

        static bool NameLooksLikeTerminal(Transform t)
        {
            // Walks up at most 64 ancestors and matches "Terminal" anywhere in a name, ignoring
            // case.
            for (int i = 0; t != null && i < 64; i++, t = t.parent)
                if (t.name != null && t.name.IndexOf("Terminal", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Feed one wheel value in; re-apply everything if the scale turns out to be 1.</summary>
        public static void ObserveWheel(Vector2 raw)
        {
            if (Cfg == null || !Cfg.AutoDetectWheelScale.Value) return;
            // Observe returns true only on the call that decides the scale, so the code below runs
            // at most once.
            if (!Wheel.Observe(raw.x, raw.y)) return;

            if (Wheel.Scale == WheelScale.Normalized)
            {
                Safe.Log.LogWarning("Mouse wheel already reports ~1 per notch (max " + Wheel.MaxSeen +
                    " over " + Wheel.Samples + " events). The game seems fixed upstream, so the input module override is now off.");
                // Reapplying makes ModuleDelta return null, which restores each module's original
                // scrollDeltaPerTick.
                ApplyAll("wheel scale detected");
            }
            else
            {
                Safe.Log.LogInfo("Mouse wheel reports ~" + Wheel.MaxSeen + " per notch; override active.");
            }
        }

        public static string Path(Transform t)
        {
            try
            {
                var sb = new StringBuilder();
                // Builds a root-first path such as "Canvas/Menu/List" by prepending, capped at 32
                // levels; any exception yields "?".
                for (int hop = 0; t != null && hop < 32; hop++, t = t.parent)
                {
                    if (sb.Length > 0) sb.Insert(0, '/');
                    sb.Insert(0, t.name);
                }
                return sb.ToString();
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Patches.ListPostfix uses TrackedRects to skip lists when nothing is wanted and nothing
        /// needs restoring.
        /// </summary>
        public static int TrackedModules => Modules.Count;
        public static int TrackedRects => Rects.Count;
    }
}
