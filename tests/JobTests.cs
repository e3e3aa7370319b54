/*
 * End-to-end tests that drive the plug-in through the stubs. Host starts Plugin once for the whole
 * class with wheel-scale detection off, and every test shares that one plug-in, its settings and
 * its captured log. xUnit builds a new JobTests for each test, so each test gets a fresh Menu
 * root. The test builds objects under that root, changes settings only through Set, and checks the
 * values the plug-in left. Dispose then destroys the root, re-arms Safe if the test tripped it,
 * and reverts the settings newest first. The tests expect a changed ConfigEntry to reapply at once
 * to objects already open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace MenuScrollFix.Tests
{
    /// <summary>Starts the plug-in once, as the loader does, from a fresh config file.</summary>
    public sealed class Host
    {
        /// <summary>
        /// BaseUnityPlugin reads BepInEx/config/&lt;GUID&gt;.cfg, so this file is the one the
        /// plug-in loads only while the plug-in's GUID matches this name.
        /// </summary>
        public const string ConfigPath = "BepInEx/config/talvotor.menuscrollfix.cfg";
        /// <summary>
        /// The stub ManualLogSource writes through Console.WriteLine, so the log checks below
        /// search this writer.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();

        public Host()
        {
            // ConfigFile reads its file once, in its constructor, so the file must be written
            // before AddComponent. Writing it fresh drops values left by earlier runs, and Bind
            // then writes all settings back.
            Directory.CreateDirectory("BepInEx/config");
            // The wheel scale is decided once a process, so only the wheel test turns detection on.
            File.WriteAllText(ConfigPath, "[Primary fix (all menus)]\nAutoDetectWheelScale = false\n");
            // This is redirected before the plug-in starts so that its load message is captured
            // too.
            Console.SetOut(Log);
            // AddComponent constructs Plugin, whose base constructor binds the config file, and
            // the stub sends Awake and OnEnable before this line returns.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }
    }

    /// <summary>One test a job, through the started plug-in; each puts its settings back.</summary>
    public sealed class JobTests : IClassFixture<Host>, IDisposable
    {
        readonly Host _host;
        readonly GameObject _root = new GameObject("Menu");
        /// <summary>
        /// The undo actions run newest first in Dispose, so a setting changed twice ends at the
        /// value it had before the test.
        /// </summary>
        readonly List<Action> _undo = new List<Action>();

        public JobTests(Host host) => _host = host;

        static ScrollConfig Cfg => Fixer.Cfg;

        public void Dispose()
        {
            // Destroying the root first takes every object this test made, children included, out
            // of GameObject.All before any setting is reverted.
            UnityEngine.Object.Destroy(_root);
            // In these tests only the error-budget test trips Safe. OnTrip is assigned again after
            // the reset so that a later trip still calls Fixer.RestoreAll.
            if (Safe.Tripped)
            {
                Safe.ResetForTests();
                Safe.OnTrip = Fixer.RestoreAll;
            }
            for (var i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        }

        /// <summary>Changes a setting as a config menu would.</summary>
        void Set<T>(ConfigEntry<T> entry, T value)
        {
            // The old value is captured before the change, and the undo sets it back through
            // Value, so the revert is clamped and raises SettingChanged like any other change.
            var old = entry.Value;
            _undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        GameObject Child(string name, GameObject parent = null)
        {
            var go = new GameObject(name);
            // Every test object hangs under the root, so destroying the root in Dispose removes
            // them all.
            go.transform.SetParent((parent ?? _root).transform);
            return go;
        }

        /// <summary>Built inactive, then enabled with its values set, as a menu that opens.</summary>
        ScrollRect List(string name, float sensitivity, GameObject parent = null, Scrollbar bar = null)
        {
            var go = Child(name, parent);
            // The object is kept inactive while its values are set, so the OnEnable that
            // SetActive(true) sends sees the finished list, as when a menu opens.
            go.SetActive(false);
            var list = go.AddComponent<ScrollRect>();
            list.scrollSensitivity = sensitivity;
            list.verticalScrollbar = bar;
            go.SetActive(true);
            return list;
        }

        InputSystemUIInputModule Module() => Child("EventSystem").AddComponent<InputSystemUIInputModule>();

        [Fact]
        public void StartBindsEverySettingLogsAndHooks()
        {
            // The stub's Save writes each bound entry as 'Key = value' at the start of a line,
            // while description lines start with #. Host wrote only one such line, so thirteen
            // here shows that thirteen settings were bound.
            Assert.Equal(13, Regex.Matches(File.ReadAllText(Host.ConfigPath), @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("MenuScrollFix 1.3.0 loaded. Enabled=True", _host.Log.ToString());
            Assert.True(Patches.ModuleHooked && Patches.ListHooked && Patches.WheelHooked && Patches.TerminalHooked);
        }

        [Fact]
        public void MenuWheelIsSlowedAndPutBack()
        {
            var module = Module();
            // The module already reads 0.2 right after AddComponent, so the override is applied as
            // soon as the module is enabled.
            Assert.Equal(0.2f, module.scrollDeltaPerTick);
            module.scrollDeltaPerTick = 6f;
            // The game has set 6 here, and a scene load puts the override back.
            SceneManager.RaiseSceneLoaded("Menu");
            Assert.Equal(0.2f, module.scrollDeltaPerTick);

            // Turning the override off restores 6, the value the module held when the override was
            // last applied.
            Set(Cfg.OverrideScrollDeltaPerTick, false);
            Assert.Equal(6f, module.scrollDeltaPerTick);
            // This is set directly because Set already recorded the revert. It turns the override
            // back on so that the 6 seen after disabling everything comes from Enabled alone.
            Cfg.OverrideScrollDeltaPerTick.Value = true;
            Set(Cfg.Enabled, false);
            Assert.Equal(6f, module.scrollDeltaPerTick);
        }

        [Fact]
        public void ListsGetOneSpeedKeepingDirection()
        {
            var lists = new[] { List("Keybinds", 0.05f), List("Credits", 0.1f), List("Reversed", -2f), List("Still", 0f) };
            // Each list ends at magnitude 1 with its sign kept, and a list at 0 stays at 0.
            Assert.Equal(new[] { 1f, 1f, -1f, 0f }, lists.Select(l => l.scrollSensitivity));
        }

        [Fact]
        public void ListsAreScaledAboveTheFloor()
        {
            Set(Cfg.NormalizeListSpeeds, false);
            Set(Cfg.ScaleScrollRectSensitivity, true);
            Set(Cfg.ScrollSensitivityMultiplier, 0.1f);
            Set(Cfg.MinScrollSensitivity, 5f);
            var lists = new[] { List("Long", 100f), List("Mid", 20f), List("Slow", 1f) };
            // 100 × 0.1 = 10; 20 × 0.1 = 2, raised to the floor of 5; 1 × 0.1 would be raised to 5
            // too, but the floor never lifts a list above its own value, so it stays at 1.
            Assert.Equal(new[] { 10f, 5f, 1f }, lists.Select(l => l.scrollSensitivity));
        }

        [Fact]
        public void TerminalListsAreLeftAlone()
        {
            var terminal = Child("Terminal").AddComponent<Terminal>();
            terminal.scrollBarVertical = Child("Bar").AddComponent<Scrollbar>();
            // One list sits inside the terminal's object and the other is driven by the terminal's
            // scrollbar; both are expected to keep their 5.
            var inside = List("Inside", 5f, terminal.gameObject);
            var driven = List("Driven", 5f, bar: terminal.scrollBarVertical);
            Assert.Equal(5f, inside.scrollSensitivity);
            Assert.Equal(5f, driven.scrollSensitivity);

            Set(Cfg.ExcludeTerminal, false);
            // With the exclusion off, the inside list is normalized to 1 like any other list.
            Assert.Equal(1f, inside.scrollSensitivity);
            // This is set directly because Set has already recorded the revert; restoring the
            // exclusion must give the list back its 5.
            Cfg.ExcludeTerminal.Value = true;
            Assert.Equal(5f, inside.scrollSensitivity);
        }

        [Fact]
        public void NormalizedWheelTurnsTheOverrideOff()
        {
            var module = Module();
            // Only this test turns detection on, because the Host fixture starts with it off. The
            // revert in Dispose turns it off again, but the decision made here stands for the rest
            // of the process.
            Set(Cfg.AutoDetectWheelScale, true);
            for (var i = 0; i < 8; i++)
            {
                Assert.Equal(0.2f, module.scrollDeltaPerTick);
                module.OnScrollCallback(new InputAction.CallbackContext(new Vector2(0f, 1f)));
            }
            // Eight notches of 1 decide on a normalized wheel. The eighth turns the override off,
            // and the module goes back to 6, the value it held before the override.
            Assert.Equal(6f, module.scrollDeltaPerTick);
        }

        [Fact]
        public void TerminalWheelMovesLines()
        {
            // 3 lines of 24 over 1600 - 400 scrollable: 0.06 a notch.
            var list = List("TerminalScroll", 5f);
            // The viewport is the list's own rect, 400 high, under 1600 of content, so 1200 of the
            // content can scroll.
            list.viewport = (RectTransform)list.transform;
            list.viewport.sizeDelta = new Vector2(0f, 400f);
            list.content = (RectTransform)Child("Content", list.gameObject).transform;
            list.content.sizeDelta = new Vector2(0f, 1600f);
            var text = Child("Text", list.content.gameObject).AddComponent<TMP_Text>();
            text.textInfo = new TMP_TextInfo { lineCount = 1, lineInfo = new[] { new TMP_LineInfo { lineHeight = 24f } } };
            var player = Child("Player").AddComponent<PlayerControllerB>();
            player.inTerminalMenu = true;
            player.terminalScrollVertical = Child("Bar", list.gameObject).AddComponent<Scrollbar>();
            // The bar starts at mid-travel so that moves in both directions can be seen.
            player.terminalScrollVertical.value = 0.5f;

            // One notch of 120 moves the bar up by the 0.06 worked out above: 0.5 becomes 0.56.
            player.ScrollMouse_performed(new InputAction.CallbackContext(120f));
            Assert.Equal(0.56f, player.terminalScrollVertical.value, 4);
            // Without laid-out lines, 1.2 times the font size: 20 gives 24 again.
            text.textInfo = null;
            text.fontSize = 20f;
            player.ScrollMouse_performed(new InputAction.CallbackContext(-120f));
            Assert.Equal(0.5f, player.terminalScrollVertical.value, 4);
            // A reading of 0 leaves the bar where it is.
            player.ScrollMouse_performed(new InputAction.CallbackContext(0f));
            Assert.Equal(0.5f, player.terminalScrollVertical.value, 4);

            Set(Cfg.TerminalScrollFix, false);
            // With the fix off, the step is left to PlayerControllerB, and in this setup it moves
            // the bar from 0.5 to 0.4.
            player.ScrollMouse_performed(new InputAction.CallbackContext(-0.3f));
            Assert.Equal(0.4f, player.terminalScrollVertical.value, 4);
        }

        [Fact]
        public void ValueChangedElsewhereBecomesTheOriginal()
        {
            Set(Cfg.NormalizeListSpeeds, false);
            Set(Cfg.ScaleScrollRectSensitivity, true);
            var list = List("Options", 20f);
            // Under the default multiplier and floor, 20 becomes 3.
            Assert.Equal(3f, list.scrollSensitivity, 4);
            // The game writes 40 behind the plug-in's back. On the next reapply 40 is taken as the
            // new original, so a multiplier of 0.5 gives 20, and disabling the plug-in restores 40
            // instead of 20.
            list.scrollSensitivity = 40f;
            Set(Cfg.ScrollSensitivityMultiplier, 0.5f);
            Assert.Equal(20f, list.scrollSensitivity);
            Set(Cfg.Enabled, false);
            Assert.Equal(40f, list.scrollSensitivity);
        }

        [Fact]
        public void ErrorBudgetRestoresAndSwitchesOff()
        {
            var module = Module();
            var list = List("Keybinds", 0.05f);
            // Reporting as many errors as the budget allows trips Safe. The module and the list
            // are then expected back at their own values, and a list opened afterwards is left
            // alone.
            for (var i = 0; i < Safe.ErrorBudget; i++) Safe.Report("test", new InvalidOperationException());
            Assert.True(Safe.Tripped);
            Assert.Equal(6f, module.scrollDeltaPerTick);
            Assert.Equal(0.05f, list.scrollSensitivity);
            Assert.Equal(0.05f, List("Later", 0.05f).scrollSensitivity);
        }

        [Fact]
        public void VerboseLogsEachChangeWithItsPath()
        {
            Set(Cfg.VerboseLogging, true);
            var module = Module();
            module.scrollDeltaPerTick = 6f;
            List("Keybinds", 0.05f);
            // The module was set to 6 after it was added, so this scene load is what reapplies the
            // override and logs 6 -> 0.2. Both logged paths start at the root object, Menu.
            SceneManager.RaiseSceneLoaded("Menu");
            var log = _host.Log.ToString();
            Assert.Contains("List 'Menu/Keybinds': sensitivity 0.05 -> 1", log);
            Assert.Contains("Input module 'Menu/EventSystem': 6 -> 0.2", log);
        }
    }
}
