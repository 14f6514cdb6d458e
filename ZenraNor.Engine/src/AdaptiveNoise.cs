/*
 * Estimates a noise floor and a smoothed speech likelihood for each FFT bin of a streaming power
 * spectrum, then turns them into suppression gains. Estimate is called once per frame, in order,
 * and the per-bin arrays carry state from one frame to the next. The first ready frame seeds that
 * state. Until a ready frame arrives, every gain is 1.
 */
using System;

namespace ZenraNor {
// Keeps running statistics for every FFT bin and estimates per-bin suppression gains.
internal sealed class AdaptiveNoise {
    private readonly float[] average;
    private readonly float[] minimum;
    private readonly float[] noise;
    private readonly float[] speech;
    private readonly float[] previousSnr;
    private readonly float step;
    private readonly int firstVoiceBin;
    private readonly int lastVoiceBin;
    private bool initialized;

    internal AdaptiveNoise(int bins, int hop, float rate) {
        average = new float[bins];
        minimum = new float[bins];
        noise = new float[bins];
        speech = new float[bins];
        previousSnr = new float[bins];
        // Seconds per frame; it scales how fast minimum may rise.
        step = hop/rate;
        float binHz = rate/(2*(bins-1));
        firstVoiceBin = Math.Max(1, (int)Math.Ceiling(125f/binHz));
        lastVoiceBin = Math.Min(bins-2, (int)(3800f/binHz));
    }

    // power: STFT power for each bin. learned: optional noise floor used as memory.
    // ready: whether the statistics are updated for this frame. totalPower and onset
    // come from the current STFT frame. gains receives the per-bin suppression factor.
    internal void Estimate(float[] power, float[] learned, bool ready,
            float totalPower, float onset, float amount, float[] gains) {
        bool beginNow = ready && !initialized;
        if (!ready && !initialized) {
            for (int bin=0; bin<gains.Length; bin++) gains[bin]=1f;
            return;
        }
        initialized = true;

        // Counts local peaks above 2.8% of total power, and only on the seeding frame.
        int harmonic = 0;
        if (beginNow) {
            for (int k=firstVoiceBin; k<=lastVoiceBin; k++) {
                if (power[k]>0.028f*totalPower && power[k]>power[k-1] &&
                        power[k]>power[k+1]) harmonic++;
            }
        }

        // Lowest allowed gain; amount=1 gives 0.015.
        int lastBin = power.Length - 1; float fullSuppression = 1f-0.985f*amount;
        for (int k=0; k<=lastBin; k++) {
            float p = power[k]; float left = power[Math.Max(0,k-1)];
            float right = power[Math.Min(lastBin,k+1)];
            // Three-bin smoothing; at the edges the neighbour is the bin itself.
            float instant = 0.68f*p + 0.16f*(left+right);
            if (beginNow) {
                bool formantLike = harmonic>=3 && k>=firstVoiceBin-1 &&
                    k<=lastVoiceBin+1 && Math.Max(p,Math.Max(left,right))>0.018f*totalPower;
                average[k] = instant;
                // Voice-like bins start at 13% of their power, so that speech present at the start
                // is not learned as noise.
                minimum[k] = noise[k] = instant * (formantLike ? 0.130f : 1.0f);
            }
            if (ready) average[k] += 0.18f*(instant-average[k]);

            float variabilityFloor = Math.Max(1e-16f,noise[k]);
            // A learned floor can raise the floor to 1.12 times itself, or let it fall to 82% of
            // the tracked noise.
            if (learned != null) variabilityFloor = Math.Max(learned[k]*1.12f,
                variabilityFloor*0.82f);
            float snr = Math.Min(1000f,average[k]/variabilityFloor);
            float local = 0.5f*(left+right);
            float contrast = Range((p/Math.Max(1e-16f,local)-1.12f)*1.2f);
            float evidence = Range((snr-2.05f)*0.30f);
            float probability = evidence * (0.64f+0.36f*contrast);
            probability = Math.Max(probability, onset*Range((snr-2f)*0.22f));
            // Rises quickly (0.66) and decays slowly (0.075).
            speech[k] += (probability-speech[k]) * (probability>speech[k]?0.66f:0.075f);

            if (ready) {
                // With step 0.016, minimum may grow 3.68% per frame during speech, or 12%
                // otherwise.
                float riseRate = 1f+step*(speech[k]>0.60f?2.3f:7.5f);
                minimum[k] = Math.Min(average[k],Math.Max(1e-16f,minimum[k]*riseRate));
                float candidate = Math.Min(average[k],1.12f*minimum[k]);
                // Noise falls quickly, but rises more slowly while speech is likely.
                float learnRate = candidate<noise[k] ? 0.130f :
                    0.12f*(1f-0.94f*speech[k]);
                noise[k] += learnRate*(candidate-noise[k]);
            }

            // Decision-directed SNR and Wiener suppression, using only current and
            // previous values.
            float snrOver = Math.Max(0f,snr-1.7f);
            float smoothedSnr = 0.64f*previousSnr[k]+0.36f*snrOver;
            float wiener = smoothedSnr/(1.3f+smoothedSnr);
            // Capped and carried into the next frame's smoothing.
            previousSnr[k] = Math.Min(80f,wiener*wiener*snr);
            float floorOnly = Range((p/variabilityFloor-3.4f)*0.22f);
            float voice = Math.Max(speech[k]*0.92f, onset*floorOnly*0.78f);
            float protection = Math.Max(wiener,voice);
            // Example: amount 0.5 with protection 0.2 gives 0.6, which is above the floor of
            // 0.5075.
            gains[k] = Math.Max(fullSuppression, 1f-amount*(1f-protection));
        }
    }

    // Clamps a measurement to 0...1.
    private static float Range(float value) {
        return Math.Max(0f,Math.Min(1f,value));
    }
}
}
