// Stand-in for the game's own types that the plug-in reads and hooks: the player's terminal
// scrolling and the ship terminal.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool inTerminalMenu;
        public Scrollbar terminalScrollVertical;

        /// <summary>The game's own terminal scroll: the bar moves by the wheel value / 3.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            if (!inTerminalMenu) return;
            terminalScrollVertical.value = Mathf.Clamp01(terminalScrollVertical.value + context.ReadValue<float>() / 3f);
        }
    }
}

public class Terminal : MonoBehaviour
{
    public GameObject terminalUIScreen;
    public Scrollbar scrollBarVertical;
}
