using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace MenuScrollFix
{
    /// <summary>
    /// Terminal detection, kept in its own non-inlined method so a missing Terminal type only fails
    /// here, where the caller can catch it.
    /// </summary>
    static class TerminalCheck
    {
        static Terminal[] _terminals;
        static int _terminalsFrame = -1;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsUnderTerminal(Component c)
        {
            // Cheap parent lookup first. The scene scan below runs only when that fails.
            if (c.GetComponentInParent<Terminal>(true) != null) return true;

            // Cached per frame, so a pass over many lists in one frame does one FindObjectsOfType.
            // Entries can be destroyed within the frame, hence the null check.
            if (_terminalsFrame != Time.frameCount || _terminals == null)
            {
                _terminals = UnityEngine.Object.FindObjectsOfType<Terminal>(true);
                _terminalsFrame = Time.frameCount;
            }
            foreach (var term in _terminals)
            {
                if (term == null) continue;
                if (term.terminalUIScreen != null && c.transform.IsChildOf(term.terminalUIScreen.transform)) return true;
                // A list driven by the terminal's scrollbar counts even when it sits outside the
                // terminal screen hierarchy.
                if (term.scrollBarVertical != null && c is ScrollRect sr && sr.verticalScrollbar == term.scrollBarVertical) return true;
            }
            return false;
        }
    }
}
