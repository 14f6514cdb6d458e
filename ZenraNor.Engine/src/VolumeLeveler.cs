/*
 * Computes a slowly moving gain that pulls a signal's RMS toward 0.1122, about -19 dB. It caps the
 * gain so the tracked peak stays under 0.94 and crossfades it in and out. The target is recomputed
 * every 64 calls, while gain and meters move every sample.
 */
using System;

namespace ZenraNor
{
    internal sealed class VolumeLeveler
    {
        private readonly float meterAttack, meterRelease, faster, slower, toggleStep;
        private float energy, enabled, peak;
        private int tick;
        private float gain = 1f;
        private float wanted = 1f;

        internal VolumeLeveler(float rate)
        {
            meterAttack = Step(.075, rate);
            meterRelease = Step(.18, rate);
            faster = Step(.075, rate);
            slower = Step(.24, rate);
            toggleStep = Step(.018, rate);
        }

        internal float Gain(float left, float right, bool active)
        {
            // Once deactivated and faded below 1e-4, every state resets and the call returns
            // unity.
            enabled += ((active ? 1 : 0) - enabled) * toggleStep;
            if (!active && enabled < 1e-4f)
            {
                enabled = energy = peak = 0f;
                gain = wanted = 1f;
                tick = 0;
                return 1f;
            }

            float amplitude = Math.Max(Math.Abs(left), Math.Abs(right));
            float level = amplitude * amplitude;
            energy += (level - energy) * (level > energy ? meterAttack : meterRelease);
            // Peak holds the largest amplitude and decays by the faster step.
            peak = Math.Max(amplitude, peak * (1f - faster));
            if ((tick++ & 63) == 0)
            {
                float rms = (float)Math.Sqrt(energy);
                // No correction below an RMS of 0.0032, and full correction from 0.0112. Example:
                // RMS 0.0056 gives strength 0.3 and a correction clamped to 3.16, so wanted = 1 +
                // 0.3 × 2.16 = 1.648.
                float strength = Math.Max(0f, Math.Min(1f, (rms - .0032f) / .008f));
                float correction = Math.Max(.25f, Math.Min(3.16f, .1122f / Math.Max(.0032f, rms)));
                wanted = 1f + strength * (correction - 1f);
            }
            // Gain falls at the faster step and rises at the slower one.
            gain += (wanted - gain) * (wanted < gain ? faster : slower);
            float limited = Math.Min(gain, .94f / Math.Max(.01f, peak));
            return 1f + enabled * (limited - 1f);
        }

        private static float Step(double seconds, float rate)
        {
            // The fraction moved per sample, not the fraction kept as in VocalEngine.
            return (float)(1 - Math.Exp(-1 / (seconds * rate)));
        }
    }
}
