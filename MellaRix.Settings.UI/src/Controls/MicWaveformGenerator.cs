using System;

namespace MellaRix.Settings.UI.Controls
{
    /// <summary>
    /// Turns a microphone level into nine bar heights for WaveBarsControl. The middle bars rise
    /// most, each bar sways on its own phase, and every bar eases towards its target, rising fast
    /// and falling slowly like a level meter.
    /// </summary>
    public sealed class MicWaveformGenerator
    {
        private const int BarCount = 9;
        private static readonly double[] Envelope = { 0.35, 0.55, 0.75, 0.9, 1.0, 0.9, 0.75, 0.55, 0.35 };
        private readonly double[] heights = new double[BarCount];
        private double phase;

        /// <summary>
        /// Called once per frame; a level outside 0..1 (or NaN) is clamped, so every value returned
        /// stays within 0..1.
        /// </summary>
        public double[] Tick(double level)
        {
            level = double.IsNaN(level) ? 0 : Math.Max(0, Math.Min(1, level));
            phase += 0.35;
            var result = new double[BarCount];
            for (int i = 0; i < BarCount; i++)
            {
                double sway = 0.75 + 0.25 * Math.Sin(phase + i * 1.3);
                double target = level * Envelope[i] * sway;
                heights[i] += (target - heights[i]) * (target > heights[i] ? 0.5 : 0.15);
                result[i] = heights[i];
            }
            return result;
        }
    }
}
