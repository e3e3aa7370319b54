/*
 * Binds every scroll-fix setting to the BepInEx config file in named sections and exposes
 * read-only properties that pass each numeric value through Rules.Sanitize with the same bounds
 * given to AcceptableValueRange at binding. Ten of the entries are hooked so that any edit to one
 * of them raises the single Changed event, wrapped in Safe.Run. The terminal entries and
 * VerboseLogging are not hooked, so changing them raises nothing. WheelScale is a small
 * three-state enum kept alongside the config.
 */
using System;
using BepInEx.Configuration;

namespace MenuScrollFix;

/// <summary>
/// Constructed once over a ConfigFile; all public fields are assigned in the constructor, so the
/// properties below are only usable after it finishes.
/// </summary>
internal sealed class ScrollConfig
{
    /// <summary>
    /// Each default serves twice: as the value passed to Bind and as the fallback handed to
    /// Rules.Sanitize when a stored value is rejected.
    /// </summary>
    public const float DefaultDeltaPerTick = 0.2f;
    public const float DefaultMultiplier = 0.15f;
    public const float DefaultMinSensitivity = 1f;
    public const float DefaultNormalized = 1f;
    public const float DefaultTerminalLines = 3f;
    /// <summary>
    /// The terminal bounds live here, while every other range comes from Rules; both the binding
    /// range and TerminalLines read these same two constants.
    /// </summary>
    public const float MinTerminalLines = 0.5f;
    public const float MaxTerminalLines = 40f;

    public ConfigEntry<bool> Enabled;
    public ConfigEntry<bool> OverrideScrollDeltaPerTick;
    public ConfigEntry<float> ScrollDeltaPerTick;
    public ConfigEntry<bool> ScaleScrollRectSensitivity;
    public ConfigEntry<float> ScrollSensitivityMultiplier;
    public ConfigEntry<float> MinScrollSensitivity;
    public ConfigEntry<bool> NormalizeListSpeeds;
    public ConfigEntry<float> NormalizedSensitivity;
    public ConfigEntry<bool> ExcludeTerminal;
    public ConfigEntry<bool> AutoDetectWheelScale;
    public ConfigEntry<bool> VerboseLogging;
    public ConfigEntry<bool> TerminalScrollFix;
    public ConfigEntry<float> TerminalScrollLines;

    /// <summary>
    /// Carries no arguments, so a handler cannot tell which entry changed and has to re-read
    /// whatever properties it needs.
    /// </summary>
    public event Action Changed;

    public ScrollConfig(ConfigFile cfg)
    {
        Enabled = cfg.Bind("General", "Enabled", true,
            "Master switch. False puts every changed value back to the game's original.");
        ExcludeTerminal = cfg.Bind("General", "ExcludeTerminal", true,
            "Never touch scroll lists that belong to the ship terminal.");

        OverrideScrollDeltaPerTick = cfg.Bind("Primary fix (all menus)", "OverrideScrollDeltaPerTick", true,
            "Set the UI input module's scroll delta per wheel notch. This is the main fix and covers every menu at once.");
        ScrollDeltaPerTick = cfg.Bind("Primary fix (all menus)", "ScrollDeltaPerTick", DefaultDeltaPerTick,
            new ConfigDescription(
                "Scroll amount per wheel notch sent to menus. The game's original is 6, which with Windows' 120-per-notch wheel jumps ~720 pixels. " +
                "Lower = slower. Each 0.1 is about 12 pixels per notch at normal list sensitivity.",
                new AcceptableValueRange<float>(Rules.MinDeltaPerTick, Rules.MaxDeltaPerTick)));
        AutoDetectWheelScale = cfg.Bind("Primary fix (all menus)", "AutoDetectWheelScale", true,
            "If the game ever starts reporting about 1 unit per notch (a future Unity fix), stop overriding so menus don't crawl.");

        ScaleScrollRectSensitivity = cfg.Bind("Secondary fix (per list)", "ScaleScrollRectSensitivity", false,
            "Also multiply every scroll list's own sensitivity. Only needed if one menu is still too fast with the primary fix.");
        ScrollSensitivityMultiplier = cfg.Bind("Secondary fix (per list)", "ScrollSensitivityMultiplier", DefaultMultiplier,
            new ConfigDescription(
                "Multiplier for each list's scrollSensitivity when the secondary fix is on. Always applied to the list's original value.",
                new AcceptableValueRange<float>(Rules.MinMultiplier, Rules.MaxMultiplier)));
        MinScrollSensitivity = cfg.Bind("Secondary fix (per list)", "MinScrollSensitivity", DefaultMinSensitivity,
            new ConfigDescription(
                "Floor for a list's sensitivity after scaling (never raises a list that started lower).",
                new AcceptableValueRange<float>(0f, Rules.MaxMinSensitivity)));
        NormalizeListSpeeds = cfg.Bind("Secondary fix (per list)", "NormalizeListSpeeds", true,
            "Give every scroll list the same speed. The game sets each list differently (keybinds 0.05, credits 0.1, most lists 1), so once the wheel is slowed some menus crawl. When on, this replaces the multiplier and floor below.");
        NormalizedSensitivity = cfg.Bind("Secondary fix (per list)", "NormalizedSensitivity", DefaultNormalized,
            new ConfigDescription(
                "Sensitivity every list gets when NormalizeListSpeeds is on. 1 matches LethalConfig's lists. Higher = faster.",
                new AcceptableValueRange<float>(Rules.MinNormalized, Rules.MaxNormalized)));

        TerminalScrollFix = cfg.Bind("Terminal", "TerminalScrollFix", true,
            "Mouse wheel scrolls the ship terminal a few lines per notch instead of jumping most of the page (vanilla moves the scrollbar by wheel/3, and the wheel reports ~120 per notch).");
        TerminalScrollLines = cfg.Bind("Terminal", "TerminalScrollLines", DefaultTerminalLines,
            new ConfigDescription(
                "Lines of terminal text per mouse wheel notch when TerminalScrollFix is on. Applies immediately.",
                new AcceptableValueRange<float>(MinTerminalLines, MaxTerminalLines)));

        VerboseLogging = cfg.Bind("Debug", "VerboseLogging", false,
            "Log every input module and scroll list changed, with its hierarchy path and before/after values.");

        // Only these ten entries feed Changed. VerboseLogging, TerminalScrollFix and
        // TerminalScrollLines are left out, so editing them at runtime does not raise the event.
        foreach (var c in new ConfigEntryBase[]
                 {
            Enabled, ExcludeTerminal, OverrideScrollDeltaPerTick, ScrollDeltaPerTick, AutoDetectWheelScale,
            ScaleScrollRectSensitivity, ScrollSensitivityMultiplier, MinScrollSensitivity, NormalizeListSpeeds,
            NormalizedSensitivity
        })
            Subscribe(c);
    }

    /// <summary>
    /// SettingChanged is declared on the generic ConfigEntry&lt;T&gt;, not on ConfigEntryBase, so
    /// each supported value type needs its own type test. An entry of any other type passes through
    /// both tests and gets no handler, with no error.
    /// </summary>
    private void Subscribe(ConfigEntryBase entry)
    {
        if (entry is ConfigEntry<bool> b)
        {
            b.SettingChanged += (s, a) => Raise();
            return;
        }

        if (entry is ConfigEntry<float> f)
            f.SettingChanged += (s, a) => Raise();
    }

    private void Raise()
    {
        // Copying the delegate to a local means a handler removed between the null check and the
        // call cannot leave a null to invoke.
        var h = Changed;
        if (h != null)
            Safe.Run("config change", () => h());
    }

    /// <summary>
    /// These bounds are the ones given to AcceptableValueRange at binding, so reads and the config
    /// file agree.
    /// </summary>
    public float DeltaPerTick => Rules.Sanitize(ScrollDeltaPerTick.Value, Rules.MinDeltaPerTick, Rules.MaxDeltaPerTick, DefaultDeltaPerTick);

    /// <summary>
    /// With the default range, a stored value outside the Rules bounds is handed to Sanitize
    /// together with DefaultMultiplier 0.15 as its fallback.
    /// </summary>
    public float Multiplier => Rules.Sanitize(ScrollSensitivityMultiplier.Value, Rules.MinMultiplier, Rules.MaxMultiplier, DefaultMultiplier);

    public float NormalizedValue => Rules.Sanitize(NormalizedSensitivity.Value, Rules.MinNormalized, Rules.MaxNormalized, DefaultNormalized);

    /// <summary>
    /// True when either per-list option is on; it combines the two flags only and reads no numeric
    /// values.
    /// </summary>
    public bool ListsWanted => NormalizeListSpeeds.Value || ScaleScrollRectSensitivity.Value;

    /// <summary>
    /// Uses the local 0.5 to 40 bounds, so a default of 3 lines per notch comes back unchanged when
    /// the stored value is in range.
    /// </summary>
    public float TerminalLines => Rules.Sanitize(TerminalScrollLines.Value, MinTerminalLines, MaxTerminalLines, DefaultTerminalLines);

    /// <summary>
    /// The lower bound is 0, which matches the range given at binding, unlike the other numeric
    /// settings whose minimums come from Rules.
    /// </summary>
    public float MinSensitivity => Rules.Sanitize(MinScrollSensitivity.Value, 0f, Rules.MaxMinSensitivity, DefaultMinSensitivity);
}

/// <summary>
/// Unknown is the first member, so it has value 0 and is what default(WheelScale) and an unassigned
/// field of this type hold.
/// </summary>
internal enum WheelScale
{
    Unknown,
    Legacy120,
    Normalized,
}
