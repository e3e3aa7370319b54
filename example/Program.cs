// Does what BepInEx and the game do for the plug-in: starts it, builds a menu scene with the
// stand-ins in stubs/, opens one more list later and sends each wheel value given on the command line.
using System;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using MenuScrollFix;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The loader adds the plug-in to its manager object, and Unity sends Awake.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The scene is built inactive, so its objects are enabled with their values set, as when Unity loads it.
var scene = new GameObject("MainMenu");
scene.SetActive(false);
var module = Make("EventSystem", scene).AddComponent<InputSystemUIInputModule>();
var menu = Make("Canvas", scene);
List("KeybindsList", menu, 0.05f);
List("CreditsList", menu, 0.1f);
List("SettingsList", menu, 1f);

var terminal = Make("Terminal", scene).AddComponent<Terminal>();
terminal.terminalUIScreen = Make("TerminalScreen", terminal.gameObject);
var terminalList = List("TerminalScroll", terminal.terminalUIScreen, 5f);
terminalList.viewport = (RectTransform)terminalList.transform;
terminalList.viewport.sizeDelta = new Vector2(600f, 400f);
terminalList.content = (RectTransform)Make("Content", terminalList.gameObject).transform;
terminalList.content.sizeDelta = new Vector2(600f, 1600f);
var text = Make("Text", terminalList.content.gameObject).AddComponent<TMP_Text>();
text.fontSize = 20f;
text.textInfo = new TMP_TextInfo { lineCount = 66, lineInfo = new[] { new TMP_LineInfo { lineHeight = 24f } } };
var bar = Make("Scrollbar Vertical", terminalList.gameObject).AddComponent<Scrollbar>();
bar.value = 0.5f;
terminalList.verticalScrollbar = terminal.scrollBarVertical = bar;

var player = Make("Player", scene).AddComponent<PlayerControllerB>();
player.inTerminalMenu = true;
player.terminalScrollVertical = bar;

scene.SetActive(true);
SceneManager.RaiseSceneLoaded(scene.name);

// A menu opened later.
var late = new GameObject("LateMenuList");
late.SetActive(false);
late.AddComponent<ScrollRect>().scrollSensitivity = 2f;
late.SetActive(true);

Console.WriteLine(Fixer.Path(module.transform) + ": scrollDeltaPerTick " + module.scrollDeltaPerTick);
foreach (var list in UnityEngine.Object.FindObjectsOfType<ScrollRect>(true).OrderBy(l => l.GetInstanceID()))
    Console.WriteLine(Fixer.Path(list.transform) + ": scrollSensitivity " + list.scrollSensitivity);

// One wheel reaches both the UI input module and the player's terminal scroll.
var wheel = args.Length > 0 ? args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)) : new[] { 120f, -120f };
foreach (var value in wheel)
{
    module.OnScrollCallback(new InputAction.CallbackContext(new Vector2(0f, value)));
    player.ScrollMouse_performed(new InputAction.CallbackContext(value));
    Console.WriteLine("Wheel " + value + ": " + Fixer.Path(bar.transform) + " value " + bar.value);
}

static GameObject Make(string name, GameObject parent)
{
    var go = new GameObject(name);
    go.transform.SetParent(parent.transform);
    return go;
}

static ScrollRect List(string name, GameObject parent, float sensitivity)
{
    var list = Make(name, parent).AddComponent<ScrollRect>();
    list.scrollSensitivity = sensitivity;
    return list;
}
