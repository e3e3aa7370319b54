// Stand-in for Unity's UI packages (UnityEngine.EventSystems, UnityEngine.UI), the Input System
// (UnityEngine.InputSystem, its UI input module) and TextMeshPro (TMPro): the members the plug-in
// calls. Nothing scrolls or lays out text here; the host fills in what those would.
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable()
        {
        }
    }

    public class BaseInputModule : UIBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public float scrollSensitivity = 1f;
        public RectTransform content;
        public RectTransform viewport;
        public Scrollbar verticalScrollbar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable() => base.OnEnable();
    }

    public class Scrollbar : UIBehaviour
    {
        public float value;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        /// <summary>Carries the value the host's device reported.</summary>
        public struct CallbackContext
        {
            readonly object _value;

            public CallbackContext(object value) => _value = value;

            public TValue ReadValue<TValue>() where TValue : struct => (TValue)_value;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        /// <summary>Scroll units sent to the UI per unit the wheel reports.</summary>
        public float scrollDeltaPerTick { get; set; } = 6f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable() => base.OnEnable();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnScrollCallback(InputAction.CallbackContext context)
        {
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public float fontSize;
        public TMP_TextInfo textInfo;
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo;
    }

    public struct TMP_LineInfo
    {
        public float lineHeight;
    }
}
