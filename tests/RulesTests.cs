/*
 * Ties the Rules functions and WheelDetector to worked inputs, one InlineData row or assert per
 * branch: NaN and out-of-range values, sign keeping, the sensitivity floor, adopting foreign
 * values, approximate equality and the terminal step.
 */
using Xunit;

namespace MenuScrollFix.Tests
{
    /// <summary>The cases the rules' comments give, one a path.</summary>
    public class RulesTests
    {
        /// <summary>
        /// With a minimum of 0.01, a maximum of 50 and a fallback of 0.2, NaN gives the fallback,
        /// while 0.001 and 120 are clamped to the nearest bound.
        /// </summary>
        [Theory]
        [InlineData(float.NaN, 0.2f)]
        [InlineData(0.001f, 0.01f)]
        [InlineData(120f, 50f)]
        [InlineData(3f, 3f)]
        public void SanitizeFallsBackAndClamps(float value, float expected) =>
            Assert.Equal(expected, Rules.Sanitize(value, 0.01f, 50f, 0.2f));

        /// <summary>
        /// -20 × 0.1 = -2, which the floor of 5 raises to -5 with its sign kept. A floor of 0
        /// leaves 0.1, a multiplier of 0 returns the original, and NaN passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData(-20f, 0.1f, 5f, -5f)]
        [InlineData(1f, 0.1f, 0f, 0.1f)]
        [InlineData(1f, 0f, 5f, 1f)]
        [InlineData(float.NaN, 0.1f, 5f, float.NaN)]
        public void ScaledSensitivityKeepsSignAndSkipsBadInput(float original, float multiplier, float min, float expected) =>
            Assert.Equal(expected, Rules.ScaledSensitivity(original, multiplier, min), 4);

        [Theory]
        [InlineData(0.05f, 0f, 0.05f)]
        [InlineData(float.NaN, 1f, float.NaN)]
        public void NormalizedSensitivityIgnoresBadInput(float original, float target, float expected) =>
            Assert.Equal(expected, Rules.NormalizedSensitivity(original, target));

        [Fact]
        public void ModuleDeltaClampsAndSkipsNonFinite()
        {
            Assert.Equal(50f, Rules.ModuleDelta(true, true, WheelScale.Legacy120, 120f, 6f));
            // A NaN request gives null rather than a number, while with the Legacy120 scale a
            // request of 120 is clamped to 50.
            Assert.Null(Rules.ModuleDelta(true, true, WheelScale.Unknown, float.NaN, 6f));
        }

        /// <summary>
        /// When the plug-in's own value has not been applied, the current value is adopted. When it
        /// has been applied and is still about the same (0.10001 against 0.1), the original is
        /// kept.
        /// </summary>
        [Theory]
        [InlineData(1f, 0.1f, 0.1f, false, 0.1f)]
        [InlineData(1f, 0.1f, 0.10001f, true, 1f)]
        public void RebaseOriginalAdoptsForeignValues(float original, float last, float current, bool applied, float expected) =>
            Assert.Equal(expected, Rules.RebaseOriginal(original, last, current, applied));

        /// <summary>
        /// Near 1000 a gap of 0.05 still counts as equal, but below one a gap of 0.0002 does not.
        /// </summary>
        [Theory]
        [InlineData(1000f, 1000.05f, true)]
        [InlineData(0.1f, 0.1002f, false)]
        public void ApproximatelyIsRelativeAboveOne(float a, float b, bool expected) =>
            Assert.Equal(expected, Rules.Approximately(a, b));

        /// <summary>
        /// 240 is two notches of 3 lines × 24 = 144, and 144 / 720 = 0.2. A reading under one
        /// notch, such as -30 or 0.4, still moves one notch of 72 / 720 = 0.1 in its own direction.
        /// A scrollable height of 1 and a NaN reading both give 0.
        /// </summary>
        [Theory]
        [InlineData(240f, 3f, 24f, 720f, 0.2f)]
        [InlineData(-30f, 3f, 24f, 720f, -0.1f)]
        [InlineData(0.4f, 3f, 24f, 720f, 0.1f)]
        [InlineData(120f, 0f, 24f, 720f, 1f / 60f)]
        [InlineData(120f, 3f, 0f, 720f, 0.05f)]
        [InlineData(120f, 3f, 24f, 1f, 0f)]
        [InlineData(float.NaN, 3f, 24f, 720f, 0f)]
        public void TerminalStepCountsNotchesAndLines(float raw, float lines, float lineHeight, float scrollable, float expected) =>
            Assert.Equal(expected, Rules.TerminalStep(raw, lines, lineHeight, scrollable), 4);

        [Fact]
        public void WheelDetectorDecidesOnceOnLegacyValues()
        {
            var wheel = new WheelDetector();
            Assert.False(wheel.Observe(0f, 0f));
            Assert.False(wheel.Observe(float.NaN, 1f));
            // Readings of 0 and NaN are not counted as samples. The first -120 decides on the
            // legacy scale at once.
            Assert.True(wheel.Observe(0f, -120f));
            Assert.Equal(WheelScale.Legacy120, wheel.Scale);
            // Once the scale is decided, Observe returns false and takes no more samples, so
            // Samples stays at 1.
            Assert.False(wheel.Observe(0f, 1f));
            Assert.Equal(1, wheel.Samples);
        }

        [Fact]
        public void WheelDetectorStaysUnknownAfterAMidValue()
        {
            var wheel = new WheelDetector();
            // A reading of 20 is neither a notch of 1 nor one of 120, and after it not even ten
            // readings of 1 decide a scale.
            wheel.Observe(0f, 20f);
            for (var i = 0; i < 10; i++) Assert.False(wheel.Observe(0f, 1f));
            Assert.Equal(WheelScale.Unknown, wheel.Scale);
        }
    }
}
