/*
 * Delays the processed stereo signal by about 2.5 ms and uses the peaks of the incoming samples
 * over that delay to lower the gain before a peak reaches the output, so peaks are pulled toward
 * the -1 dBFS ceiling. Process must be called once per sample: it stores the new sample with its
 * treated share, updates a running window maximum and a smoothed gain, and returns the sample from
 * one buffer length earlier. Only the treated share of that sample is ever scaled down.
 */
using System;

namespace ZenraNor {
internal sealed class PeakGuard {
    const float Ceiling = 0.89125097f; // -1 dBFS
    /// <summary>
    /// treatmentAmount keeps, for each delayed sample, the share that may be attenuated: the enable
    /// fade times one minus the caller's original fraction.
    /// </summary>
    readonly float[] wetL, wetR, treatmentAmount;
    readonly float release, attack, toggle;
    int head, tail, write;
    long time;
    /// <summary>
    /// indices and peaks form a ring-buffer monotonic queue whose peaks decrease from head to tail,
    /// so peaks[head] is the largest input of the last delay-length-plus-one samples.
    /// </summary>
    readonly long[] indices;
    readonly float[] peaks;
    float enabled;
    internal float Reduction { get { return enabled * (1 - gain); } }
    float gain = 1;

    internal PeakGuard(float rate, bool active) {
        int frames = DelayAt(rate);
        wetL = new float[frames]; wetR = new float[frames];
        treatmentAmount = new float[frames];
        enabled = active ? 1 : 0;
        indices = new long[frames + 3];
        peaks = new float[frames + 3];
        release = Step(0.098, rate); attack = Step(0.0005, rate); toggle = Step(0.013, rate);
    }

    internal static int DelayAt(float rate) { return (int)Math.Ceiling(0.0025 * rate); }

    internal void Process(ref float left, ref float right, bool active, float original) {
        // The slot at write holds the oldest sample, so it is read before being overwritten; this
        // is what makes the output lag by exactly the buffer length.
        float outL = wetL[write], outR = wetR[write], outAmount = treatmentAmount[write];
        enabled += ((active ? 1f : 0f) - enabled) * toggle;
        wetL[write] = left; wetR[write] = right; treatmentAmount[write] = enabled * (1 - original);
        if (++write == wetL.Length) write = 0;

        while (head != tail && indices[head] < time - wetL.Length) head = Next(head);
        float peak = Math.Max(Math.Abs(left), Math.Abs(right));
        while (tail != head) {
            int previous = tail == 0 ? peaks.Length - 1 : tail - 1;
            if (peaks[previous] > peak) break;
            tail = previous;
        }
        indices[tail] = time++; peaks[tail] = peak; tail = Next(tail);

        // A window peak of 1.2 asks for 0.891 / 1.2, about 0.743; any peak at or under the ceiling
        // asks for 1.
        float wanted = Ceiling / Math.Max(Ceiling, peaks[head]);
        gain += (wanted - gain) * (wanted < gain ? attack : release);
        float outPeak = Math.Max(Math.Abs(outL), Math.Abs(outR));
        // Never raise the dry/original component when the ceiling is unreachable.
        float scale = Math.Min(gain, Ceiling / Math.Max(Ceiling, outPeak));
        // With outAmount 0.5 and scale 0.8, amount is 0.1 and the sample is multiplied by 0.9;
        // with outAmount 1 it is multiplied by scale.
        float amount = outAmount * (1 - scale);
        left = outL - amount * outL; right = outR - amount * outR;
    }

    int Next(int index) { if (++index == peaks.Length) index = 0; return index; }
    static float Step(double seconds, float rate) {
        return (float)(1 - Math.Exp(-1 / (seconds * rate)));
    }
}
}
