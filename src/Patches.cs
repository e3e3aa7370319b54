/*
 * Installs four Harmony hooks and implements them. Postfixes on the OnEnable of
 * InputSystemUIInputModule and ScrollRect pass each newly enabled component to Fixer. A prefix on
 * the module's OnScrollCallback feeds raw wheel values to the detector until the scale is known. A
 * prefix on the player's ScrollMouse_performed replaces terminal scrolling with a step derived
 * from the terminal text's line height. Each Hooked flag records whether its hook went in, and
 * every hook checks Safe.Tripped first.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace MenuScrollFix
{
    /// <summary>
    /// All Harmony hooks. Each prefix/postfix catches its own exceptions so a broken hook can never
    /// be the thing that stops menus from opening; a hook that fails to install is logged and skipped.
    /// Postfixes work on the component passed as the Harmony instance parameter.
    /// </summary>
    static class Patches
    {
        /// <summary>
        /// Each flag is true only when TryPatch installed that hook.
        /// </summary>
        public static bool ModuleHooked { get; private set; }
        public static bool ListHooked { get; private set; }
        public static bool TerminalHooked { get; private set; }
        public static bool WheelHooked { get; private set; }

        public static void Apply(Harmony harmony)
        {
            ModuleHooked = TryPatch(harmony, typeof(InputSystemUIInputModule), "OnEnable", null, "ModulePostfix");
            ListHooked = TryPatch(harmony, typeof(ScrollRect), "OnEnable", null, "ListPostfix");

            // Prefix only: observing the raw scroll value is read-only.
            WheelHooked = TryPatch(harmony, typeof(InputSystemUIInputModule), "OnScrollCallback", "WheelPrefix", null);

            // Priority.First orders this prefix ahead of lower-priority prefixes on the same
            // method; returning false from it skips the game's handler.
            TerminalHooked = TryPatch(harmony, typeof(PlayerControllerB), "ScrollMouse_performed", "TerminalScrollPrefix", null, Priority.First);
        }

        static bool TryPatch(Harmony harmony, Type type, string method, string prefix, string postfix, int priority = Priority.Normal)
        {
            var id = type.Name + "." + method;
            MethodInfo target = null;
            try
            {
                // DeclaredMethod finds only methods declared on the type itself, not inherited
                // ones; a missing target returns false without throwing.
                target = AccessTools.DeclaredMethod(type, method);
                if (target == null)
                {
                    Safe.Log.LogWarning("Hook target " + id + " not found; that hook is skipped (scene-load pass still runs).");
                    return false;
                }
                // The priority argument is applied to the prefix only; the postfix keeps Harmony's
                // default.
                harmony.Patch(target,
                    prefix: prefix != null ? new HarmonyMethod(AccessTools.Method(typeof(Patches), prefix)) { priority = priority } : null,
                    postfix: postfix != null ? new HarmonyMethod(AccessTools.Method(typeof(Patches), postfix)) : null);
                return true;
            }
            catch (Exception e)
            {
                Safe.Log.LogWarning("Could not hook " + id + " (skipped, scene-load pass still runs): " + e.Message);
                if (target != null)
                {
                    // Removes any patch this Harmony id placed on the target, so a partly applied
                    // hook is not left behind; failures here are ignored.
                    try { harmony.Unpatch(target, HarmonyPatchType.All, harmony.Id); }
                    catch { }
                }
                return false;
            }
        }

        // ---- postfixes: may modify, must not throw ------------------------------------------------

        static void ModulePostfix(InputSystemUIInputModule __instance)
        {
            if (Safe.Tripped) return;
            Safe.Run("input module enabled", () => Fixer.ApplyModule(__instance));
        }

        static void ListPostfix(ScrollRect __instance)
        {
            if (Safe.Tripped || Fixer.Cfg == null) return;
            // When the feature is off there is nothing to change; only lists that already have records
            // are revisited so they can be restored.
            if (!Fixer.Cfg.ListsWanted && Fixer.TrackedRects == 0) return;
            Safe.Run("scroll list enabled", () => Fixer.ApplyRect(__instance));
        }

        // ---- prefixes: must never throw; errors fall back to the game's own handling ---------------

        static void WheelPrefix(InputAction.CallbackContext context)
        {
            // Sampling stops once the scale is decided, which also avoids reading the value on
            // every later scroll event.
            if (Safe.Tripped || Fixer.Wheel.Scale != WheelScale.Unknown) return;
            try { Fixer.ObserveWheel(context.ReadValue<Vector2>()); }
            catch (Exception e) { Safe.Report("wheel scale check", e); }
        }

        /// <summary>
        /// Returning true lets the game's own handler run; returning false replaces it.
        /// </summary>
        static bool TerminalScrollPrefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            try
            {
                if (Safe.Tripped || Fixer.Cfg == null || !Fixer.Cfg.Enabled.Value || !Fixer.Cfg.TerminalScrollFix.Value) return true;

                var player = __instance;
                // Outside the terminal, or without its scrollbar, the game's handling runs
                // unchanged.
                if (player == null || !player.inTerminalMenu || player.terminalScrollVertical == null) return true;

                float raw = context.ReadValue<float>();
                // A near-zero value is consumed without moving the bar.
                if (Math.Abs(raw) < 0.0001f) return false;

                var bar = player.terminalScrollVertical;
                MeasureTerminal(bar, out float lineHeight, out float scrollable);
                // The step is in scrollbar units (0 to 1). Example: raw 120, 3 lines, line height
                // 20, scrollable 600 gives 1 notch and 3×20/600 = 0.1.
                float step = Rules.TerminalStep(raw, Fixer.Cfg.TerminalLines, lineHeight, scrollable);
                bar.value = Mathf.Clamp01(bar.value + step);
                return false;
            }
            catch (Exception e)
            {
                Safe.Report("terminal scroll", e);
                // On error the game's own scrolling runs instead.
                return true;
            }
        }

        /// <summary>
        /// Leaves both outputs at 0 when nothing is measurable; TerminalStep then returns 0 for
        /// scrollable 0, and 0.05 per notch for line height 0.
        /// </summary>
        static void MeasureTerminal(Scrollbar bar, out float lineHeight, out float scrollable)
        {
            lineHeight = 0f;
            scrollable = 0f;
            var scrollRect = bar.GetComponentInParent<ScrollRect>();
            if (scrollRect == null || scrollRect.content == null) return;
            // Without a viewport, the ScrollRect's own rect is the visible area.
            var viewport = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
            scrollable = scrollRect.content.rect.height - viewport.rect.height;
            var text = scrollRect.content.GetComponentInChildren<TMP_Text>();
            if (text == null) return;
            var info = text.textInfo;
            // Uses the first laid-out line's height when available; otherwise estimates 1.2 × font
            // size.
            lineHeight = info != null && info.lineCount > 0 && info.lineInfo != null && info.lineInfo.Length > 0 && info.lineInfo[0].lineHeight > 0f
                ? info.lineInfo[0].lineHeight : text.fontSize * 1.2f;
        }
    }
}
