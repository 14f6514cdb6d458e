/*
 * Adds excitation to the upper range and trims low rumble, fading in and out over about 16 ms. A
 * band between about 1050 Hz and 2950 Hz is squared asymmetrically to make new harmonics. The
 * result is band-limited between 3550 Hz and 6900 Hz and added in. More is added when existing
 * content above 3550 Hz is weak compared with the mid band. Below a 16 kHz rate the excitation is
 * disabled, and only the rumble cut remains.
 */
using System;

namespace ZenraNor
{
    internal sealed class VoiceRestoration
    {
        private sealed class Channel
        {
            internal float Rumble, TopMid, BottomMid, HighCheck1, HighCheck2;
            internal float ExciteLow1, ExciteLow2, ExciteHigh;
            internal void Reset() { Rumble = TopMid = BottomMid = HighCheck1 = HighCheck2 = ExciteLow1 = ExciteLow2 = ExciteHigh = 0f; }
        }

        private readonly Channel left = new Channel();
        private readonly Channel right = new Channel();
        private readonly float ramp;
        private readonly float low, mid, upper, extensionStart, extensionEnd, envelope;
        private readonly bool bandwidthAvailable;
        private float mix;
        private float mids, highs;

        internal VoiceRestoration(float rate)
        {
            low = Filter(115f, rate);
            mid = Filter(1050f, rate);
            upper = Filter(2950f, rate);
            extensionStart = Filter(3550f, rate);
            extensionEnd = Filter(6900f, rate);
            ramp = 1f - (float)Math.Exp(-1.0 / (.016 * rate));
            envelope = 1f - (float)Math.Exp(-1.0 / (.065 * rate));
            bandwidthAvailable = rate >= 16000f;
        }

        internal void Process(ref float l, ref float r, bool active)
        {
            if (!active && mix == 0f) return;
            // Mix eases toward 1 or 0 each sample; once inactive and below 1e-4, all state is
            // cleared and later calls return at once.
            mix += ((active ? 1 : 0) - mix) * ramp;
            if (!active && mix < 1e-4f)
            {
                mix = mids = highs = 0f;
                left.Reset(); right.Reset();
                return;
            }
            Analyze(left, l, out float leftBand, out float leftHigh);
            Analyze(right, r, out float rightBand, out float rightHigh);
            mids += (Math.Max(Math.Abs(leftBand), Math.Abs(rightBand)) - mids) * envelope;
            highs += (Math.Max(Math.Abs(leftHigh), Math.Abs(rightHigh)) - highs) * envelope;
            // Example: highs at 0.2 of mids gives 1 - 0.48 = 0.52; at about 0.417 of mids or more,
            // no excitation is added.
            float missingHighs = Math.Max(0f, 1f - 2.4f * highs / Math.Max(.002f, mids));
            // Presence saturates once mids reach about 0.0105.
            float present = Math.Min(1, mids * 95f);
            float extension = bandwidthAvailable ? .63f * missingHighs * present / (.021f + mids) : 0f;
            l += mix * (Color(left, leftBand, extension) - .68f * left.Rumble);
            r += mix * (Color(right, rightBand, extension) - .68f * right.Rumble);
        }

        private void Analyze(Channel state, float input, out float band, out float high)
        {
            // Only the rumble state is updated here; Process subtracts 0.68 of it afterward.
            Low(input, ref state.Rumble, low);
            float uppercut = Low(input, ref state.TopMid, upper);
            band = uppercut - Low(uppercut, ref state.BottomMid, mid);
            float highPass = input - Low(input, ref state.HighCheck1, extensionStart);
            high = highPass - Low(highPass, ref state.HighCheck2, extensionStart);
        }

        private float Color(Channel state, float band, float amount)
        {
            // The curve is asymmetric, 1.74·b² for positive samples and -0.26·b² for negative
            // ones, which creates new harmonics.
            float excitation = amount * band * (.74f * band + Math.Abs(band));
            float high = excitation - Low(excitation, ref state.ExciteLow1, extensionStart);
            high -= Low(high, ref state.ExciteLow2, extensionStart);
            return Low(high, ref state.ExciteHigh, extensionEnd);
        }

        /// <summary>
        /// One-pole step 1 - exp(-2πf/rate), with f capped at 0.42 of the rate.
        /// </summary>
        private static float Filter(float hz, float rate)
        {
            return 1f - (float)Math.Exp(-2.0 * Math.PI * Math.Min(hz, .42f * rate) / rate);
        }

        private static float Low(float signal, ref float state, float step)
        {
            state += step * (signal - state);
            if (Math.Abs(state) < 1e-24f) state = 0f;
            return state;
        }
    }
}
