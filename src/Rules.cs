using System;

namespace MenuScrollFix
{
    /// <summary>
    /// Pure logic with no Unity or BepInEx references, so it can be checked without the game.
    /// </summary>
    static class Rules
    {
        public const float MinDeltaPerTick = 0.01f;
        public const float MaxDeltaPerTick = 50f;
        public const float MinMultiplier = 0.01f;
        public const float MaxMultiplier = 10f;
        public const float MaxMinSensitivity = 1000f;
        public const float MinNormalized = 0.01f;
        public const float MaxNormalized = 100f;

        // Mouse wheel values seen at the input module: about 120 per notch on the legacy scale,
        // about 1 when already normalized.
        public const float LegacyThreshold = 50f;
        /// <summary>
        /// A value between 10 and 50 blocks Normalized but is not Legacy120, so the scale stays
        /// Unknown until a value of 50 or more appears.
        /// </summary>
        public const float NormalizedThreshold = 10f;
        /// <summary>
        /// Normalized needs at least 8 nonzero events, all at 10 or less.
        /// </summary>
        public const int NormalizedSampleCount = 8;

        public static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// NaN or infinity gives the fallback; anything else is clamped. With min 0.01 and max 50,
        /// 120 gives 50.
        /// </summary>
        public static float Sanitize(float value, float min, float max, float fallback)
        {
            if (!IsFinite(value)) return fallback;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>Original sensitivity times the multiplier, never below the chosen floor.</summary>
        public static float ScaledSensitivity(float original, float multiplier, float minSensitivity)
        {
            if (!IsFinite(original)) return original;
            if (!IsFinite(multiplier) || multiplier <= 0f) return original;

            float sign = original < 0f ? -1f : 1f;
            float magnitude = Math.Abs(original);
            // The floor never lifts a list above its own original: original 1, x0.1, min 5 gives
            // 1, while original 20, x0.1, min 5 gives 5.
            float floor = IsFinite(minSensitivity) && minSensitivity > 0f ? Math.Min(magnitude, minSensitivity) : 0f;
            float scaled = Math.Max(magnitude * multiplier, floor);
            return sign * scaled;
        }

        /// <summary>
        /// Same speed in every ScrollRect: the target value, with the sign of the list's original
        /// sensitivity kept so the scroll direction does not change.
        /// </summary>
        public static float NormalizedSensitivity(float original, float target)
        {
            // A zero original stays zero, since it has no direction to keep.
            if (!IsFinite(original) || original == 0f) return original;
            if (!IsFinite(target) || target <= 0f) return original;
            return original < 0f ? -target : target;
        }

        /// <summary>
        /// What the input module should use as scrollDeltaPerTick, or null to leave it untouched.
        /// The override is skipped once the wheel is known to report normalized values.
        /// </summary>
        public static float? ModuleDelta(bool enabled, bool overrideDelta, WheelScale scale, float configured, float original)
        {
            if (!enabled || !overrideDelta) return null;
            if (scale == WheelScale.Normalized) return null;
            if (!IsFinite(configured)) return null;
            // configured is finite here, so this only clamps it to 0.01..50.
            return Sanitize(configured, MinDeltaPerTick, MaxDeltaPerTick, original);
        }

        /// <summary>
        /// Keep the game's original value rebased: if something else changes a value we manage,
        /// adopt the new value as the original instead of forcing ours back.
        /// </summary>
        public static float RebaseOriginal(float recordedOriginal, float lastApplied, float current, bool weApplied)
        {
            // If this code never wrote the value, the live value is the original.
            if (!weApplied) return current;
            // Original 1, last written 0.1: a reading of 0.1 keeps 1, while a reading of 2 makes 2
            // the new original.
            return Approximately(current, lastApplied) ? recordedOriginal : current;
        }

        public static bool Approximately(float a, float b)
        {
            // Relative tolerance of 1e-4, and absolute below magnitude 1: 1000 and 1000.05 count
            // as equal.
            return Math.Abs(a - b) <= 0.0001f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        /// <summary>
        /// One terminal wheel notch scrolls |lines| whole text lines. Raw values of 30 or more are
        /// counted as 120 per notch. Falls back to a fixed fraction when the geometry is not readable.
        /// </summary>
        public static float TerminalStep(float raw, float lines, float lineHeight, float scrollable)
        {
            if (float.IsNaN(raw) || float.IsInfinity(raw) || Math.Abs(raw) < 0.0001f) return 0f;
            if (float.IsNaN(scrollable) || scrollable <= 1f) return 0f;

            float mag = Math.Abs(raw);
            // 240 gives 2 notches and 1 gives 1 notch. Values that round to zero, such as 30 (0.25
            // notch) or 0.4, still count as one notch.
            int notches = Math.Max(1, (int)Math.Round(mag / (mag >= 30f ? 120f : 1f)));
            float direction = raw > 0f ? 1f : -1f;

            if (float.IsNaN(lines) || lines < 0.5f) lines = 0.5f;
            // Without a readable line height, each notch moves 5% of the bar.
            if (float.IsNaN(lineHeight) || lineHeight <= 0f)
                return direction * notches * 0.05f;

            // 3 lines of height 24 over 720 scrollable units, one notch: 3*24/720 = 0.1. The
            // result can exceed 1, so the caller clamps.
            return direction * notches * lines * lineHeight / scrollable;
        }
    }

    /// <summary>Watches raw wheel values until the scale is known.</summary>
    sealed class WheelDetector
    {
        int _samples;
        float _maxAbs;
        public WheelScale Scale { get; private set; }

        public bool Observe(float x, float y)
        {
            // After the scale is decided, further events are ignored and return false.
            if (Scale != WheelScale.Unknown) return false;
            if (!Rules.IsFinite(x) || !Rules.IsFinite(y)) return false;

            float m = Math.Max(Math.Abs(x), Math.Abs(y));
            // Zero-movement events are not counted as samples.
            if (m <= 0f) return false;
            if (m > _maxAbs) _maxAbs = m;
            _samples++;

            // One legacy-size value is enough to decide at once.
            if (m >= Rules.LegacyThreshold)
            {
                Scale = WheelScale.Legacy120;
                return true;
            }
            if (_samples >= Rules.NormalizedSampleCount && _maxAbs <= Rules.NormalizedThreshold)
            {
                Scale = WheelScale.Normalized;
                return true;
            }
            return false;
        }

        public float MaxSeen => _maxAbs;
        public int Samples => _samples;
    }
}
