/*
 * Reduces steady noise in a stereo stream by short-time spectral gating. Samples enter a circular
 * buffer one at a time. Every quarter window, the newest window is transformed, each frequency bin
 * is scaled by a gain drawn from a tracked noise floor or from the shared NoiseReference, and the
 * result is overlap-added back. SpectralNoise keeps its state across Step calls, so samples must
 * arrive in order at the rate it was built for. StudioEngine rebuilds it together with the pitch,
 * restoration and vocal stages in Prepare, and sums their delays into its reported latency.
 */
using System;

namespace ZenraNor
{
    // Short-time FFT noise reduction. Per-bin gains come from a tracked noise
    // floor or a captured noise reference, are smoothed across neighbouring
    // bins and time frames, and are applied before overlap-add.
    internal sealed class SpectralNoise
    {
        internal enum Mode
        {
            Classic,
            Automatic,
            Restore
        }

        internal const int ModeParameter = 40;
        /// <summary>
        /// Labels follow the order of Mode, so a Mode cast to int indexes this array.
        /// </summary>
        internal static readonly string[] ModeNames =
        {
            "Clássica",
            "Auto limpeza",
            "Restaurar voz"
        };

        /// <summary>
        /// Rounds value times two to the nearest integer: 0.2 gives 0.9 and Classic, 0.5 gives 1.5
        /// and Automatic, 1.0 gives 2.5 and Restore.
        /// </summary>
        internal static Mode ModeAt(float value)
        {
            return (Mode)((int)(value * 2.0f + 0.5f));
        }

        /// <summary>
        /// size is a power of two, so mask wraps ring positions; hop is a quarter window (75%
        /// overlap); bins counts frequencies from 0 to Nyquist.
        /// </summary>
        private readonly int size;
        private readonly int mask;
        private readonly int hop;
        private readonly int bins;
        private readonly float rate;
        private readonly NoiseReference reference;
        /// <summary>
        /// Ring buffers indexed by position; output slots hold partial sums from frames that are
        /// not yet complete.
        /// </summary>
        private readonly float[] inputL;
        private readonly float[] inputR;
        private readonly float[] outputL;
        private readonly float[] outputR;
        private readonly float[] realL;
        private readonly float[] imagL;
        private readonly float[] realR;
        private readonly float[] imagR;
        private readonly float[] window;
        private readonly float[] cos;
        private readonly float[] sin;
        private readonly float[] power;
        /// <summary>
        /// Per-bin noise tracking state carried from frame to frame; attenuation is the
        /// time-smoothed gain.
        /// </summary>
        private readonly float[] floor;
        private readonly float[] minimum;
        private readonly float[] local;
        private readonly float[] attenuation;
        private readonly float[] gains;
        private readonly float[] autoGains;
        private readonly AdaptiveNoise automatic;
        private readonly int[] reverse;
        /// <summary>
        /// ticks counts samples since the last frame, warmup counts voiced frames up to 1000, and
        /// filled counts samples written, capped at size.
        /// </summary>
        private int position;
        private int ticks;
        private int warmup;
        private int filled;
        private float depth;
        private float recentEnergy;
        private float autoMix;

        internal float Reduction { get; private set; }
        /// <summary>
        /// Each output is read from the slot about to be overwritten, so it lags the input by
        /// exactly size samples.
        /// </summary>
        internal int Latency { get { return size; } }

        /// <summary>
        /// Keeps the window near the same duration across rates: 22050 Hz gives 256 and 44100 Hz
        /// gives 512, both about 11.6 ms.
        /// </summary>
        internal static int WindowLength(float rate)
        {
            if (rate < 30000.0f) return 256;
            if (rate < 75000.0f) return 512;
            if (rate < 150000.0f) return 1024;
            return 2048;
        }

        internal SpectralNoise(float rate, NoiseReference reference)
        {
            this.rate = rate;
            this.reference = reference;
            size = WindowLength(rate);
            mask = size - 1;
            hop = size >> 2;
            bins = (size >> 1) + 1;
            inputL = new float[size];
            inputR = new float[size];
            outputL = new float[size];
            outputR = new float[size];
            realL = new float[size];
            imagL = new float[size];
            realR = new float[size];
            imagR = new float[size];
            window = new float[size];
            cos = new float[size >> 1];
            sin = new float[size >> 1];
            reverse = new int[size];
            power = new float[bins];
            floor = new float[bins];
            minimum = new float[bins];
            local = new float[bins];
            attenuation = new float[bins];
            gains = new float[bins];
            autoGains = new float[bins];
            automatic = new AdaptiveNoise(bins, hop, rate);

            for (int n = 0; n < size; ++n)
            {
                // A square-root periodic Hann is applied at both analysis and synthesis, so the
                // product is Hann, which sums to 2 over four overlapping frames.
                window[n] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(
                    2.0 * Math.PI * n / size));
                int source = n;
                int target = 0;
                // Reverses the low log2(size) bits; with size 256, n = 1 maps to 128.
                for (int bit = size; bit > 1; bit >>= 1)
                {
                    target = (target << 1) | (source & 1);
                    source >>= 1;
                }
                reverse[n] = target;
            }

            // Half a circle suffices because the butterfly angle offset*step stays below size/2.
            for (int n = 0; n < (size >> 1); ++n)
            {
                cos[n] = (float)Math.Cos(2.0 * Math.PI * n / size);
                sin[n] = (float)Math.Sin(2.0 * Math.PI * n / size);
            }

            for (int n = 0; n < bins; ++n)
            {
                // Starting at MaxValue lets the first voiced frame take the local power as its
                // minimum; attenuation starts fully open.
                minimum[n] = float.MaxValue;
                attenuation[n] = 1.0f;
            }
        }

        internal void Step(float left, float right, float amount,
            out float dryL, out float dryR, out float cleanL, out float cleanR,
            Mode mode = Mode.Classic)
        {
            // Dry is the input written size samples ago, so dry and clean stay time-aligned. The
            // slot is cleared before later frames add into it.
            dryL = inputL[position];
            dryR = inputR[position];
            cleanL = outputL[position];
            cleanR = outputR[position];
            outputL[position] = outputR[position] = 0.0f;
            inputL[position] = left;
            inputR[position] = right;
            filled = Math.Min(size, filled + 1);
            position = (position + 1) & mask;
            // A frame runs only once every hop samples.
            if (++ticks != hop)
                return;

            ticks = 0;
            // depth follows amount by 0.38 per frame; autoMix fades toward the automatic gains
            // over several frames in any mode other than Classic.
            depth += (amount - depth) * 0.38f;
            autoMix += ((mode == Mode.Classic ? 0.0f : 1.0f) - autoMix) * 0.23f;
            // Snapping to zero lets the bypass path below run once the effect is off.
            if (depth < 0.0001f && amount <= 0.0001f) depth = 0.0f;
            if (depth > 0.0f || reference.Processing) { Frame(depth); return; }
            // Bypass overlap-adds the input weighted by half a Hann window, which sums to 1 over
            // four frames, so the output is the input delayed by the same latency.
            for (int n = 0; n < size; ++n)
            {
                int index = (position + n) & mask;
                float synthesis = 0.5f * window[n] * window[n];
                outputL[index] += synthesis * inputL[index];
                outputR[index] += synthesis * inputR[index];
            }
            Reduction = 0.0f;
        }

        /// <summary>
        /// position now points at the oldest sample, so index walks the window in time order.
        /// </summary>
        private void Frame(float amount)
        {
            reference.Update(rate);
            float energy = 0.0f;
            bool sameChannel = true;
            for (int n = 0; n < size; ++n)
            {
                int index = (position + n) & mask;
                float l = window[n] * inputL[index];
                float r = window[n] * inputR[index];
                realL[n] = l;
                realR[n] = r;
                imagL[n] = imagR[n] = 0.0f;
                energy += l * l + r * r;
                // When both channels are identical, the right transform is skipped and the left
                // result feeds both outputs.
                sameChannel &= l == r;
            }

            Fft(realL, imagL, false);
            if (!sameChannel) Fft(realR, imagR, false);
            float peak = 0.0f;
            float total = 0.0f;
            for (int n = 0; n < bins; ++n)
            {
                float l = realL[n] * realL[n] + imagL[n] * imagL[n];
                float r = sameChannel ? l :
                    realR[n] * realR[n] + imagR[n] * imagR[n];
                // Power is the mean of both channels, floored so later ratios never divide by
                // zero.
                power[n] = Math.Max(1e-16f, (l + r) * 0.5f);
                peak = Math.Max(peak, power[n]);
                total += power[n];
            }
            // Noise tracking and reference capture run only on full, non-silent windows.
            bool voiced = filled == size && energy > 1e-12f;
            // Tonal frame test: the peak must exceed 17 times the mean bin power; with 257 bins,
            // peak 1 and total 10, 257 > 170 passes.
            bool prominent = peak * bins > total * 17.0f;
            // wind measures an energy jump against the running average: a ratio of 5 gives 0.6,
            // and 6.67 or more gives 1. It is computed before recentEnergy absorbs this frame.
            float wind = voiced && warmup > 5 ?
                Math.Min(1.0f, Math.Max(0.0f, (energy / Math.Max(1e-8f, recentEnergy) - 2.5f) * 0.24f)) : 0.0f;
            if (voiced)
                recentEnergy = warmup == 0 ? energy : recentEnergy + (energy - recentEnergy) * 0.09f;
            if (voiced && reference.Status == NoiseProfileStatus.Capturing)
                reference.Add(power, (int)Math.Ceiling(1.5 * rate / hop));
            float[] fitted = reference.Use(rate, bins);
            if (voiced) warmup = Math.Min(1000, warmup + 1);

            // Lowest allowed gain: 0.09 at amount 1, 0.545 at amount 0.5.
            float maximumAttenuation = 1.0f - 0.91f * amount;
            float waste = 0.0f;
            float mirroredTotal = 0.0f;
            for (int n = 0; n < bins; ++n)
            {
                float p = power[n];
                // Power is smoothed across neighbouring bins, then averaged over frames with
                // weight 0.11 once past the first voiced frame.
                float smooth = power[Math.Max(0, n - 1)] * 0.17f +
                    p * 0.66f + power[Math.Min(bins - 1, n + 1)] * 0.17f;
                local[n] = warmup <= 1 ? smooth :
                    0.89f * local[n] + 0.11f * smooth;
                // guard protects bins above 8.5% of the peak in tonal frames.
                bool guard = prominent && p > peak * 0.085f;
                if (voiced)
                {
                    // The minimum creeps up by rise each voiced frame so it can follow rising
                    // noise. It creeps slower in tonal frames so sustained tones are not taken for
                    // noise, and never exceeds the local power.
                    float rise = guard ? 1.00015f : prominent ? 1.004f : 1.013f;
                    minimum[n] = Math.Min(local[n],
                        Math.Max(1e-16f, minimum[n] * rise));
                    float target = minimum[n] * (guard ? 0.3f : 1.18f);
                    if (floor[n] == 0.0f) floor[n] = target;
                    // The floor moves toward its target a few percent per frame, and almost
                    // freezes on guarded bins.
                    float follow = target < floor[n] ? 0.045f :
                        guard ? 0.0004f : 0.035f;
                    floor[n] += follow * (target - floor[n]);
                }
                // With a reference, the noise estimate is the scaled reference, but never below
                // 0.18 of the tracked floor.
                float adaptive = fitted == null ? floor[n] :
                    Math.Max(fitted[n] * 1.38f, floor[n] * 0.18f);
                // Bins under four times the reference lose tonal protection, so loud noise peaks
                // still get reduced.
                if (fitted != null && p < fitted[n] * 4.0f) guard = false;
                float ratio = adaptive / p;
                // At amount 1 with noise equal to power, goal is 1/(1+3.3) = 0.233; at ratio 0.1
                // it is 0.968.
                float goal = Math.Max(maximumAttenuation,
                    1.0f / (1.0f + amount * 3.3f * ratio * ratio));
                if (guard) goal = Math.Max(goal, 0.96f);
                // presence rises with the bin's margin over the noise (a margin of 5 gives 0.525).
                // During energy bursts, wind times presence pushes strong bins back toward unity.
                float presence = Math.Min(1.0f, Math.Max(0.0f,
                    (p / Math.Max(adaptive, 1e-16f) - 2.5f) * 0.21f));
                goal += (1.0f - goal) * wind * presence * 0.7f;
                // Gains open fast (0.78) and close slowly (0.22), which limits flutter on
                // transients.
                float strength = goal > attenuation[n] ? 0.78f : 0.22f;
                attenuation[n] += strength * (goal - attenuation[n]);
                gains[n] = attenuation[n];
            }

            if (autoMix > 0.001f)
                automatic.Estimate(power, fitted, voiced, total, wind, amount,
                    autoGains);

            for (int n = 0; n < size; ++n)
            {
                // Mirrored points share their bin's gain, keeping the spectrum conjugate-symmetric
                // so the inverse result stays real.
                int bin = n <= (size >> 1) ? n : size - n;
                float gain = gains[bin] * 0.64f +
                    gains[Math.Max(0, bin - 1)] * 0.18f +
                    gains[Math.Min(bins - 1, bin + 1)] * 0.18f;
                // Tonal protection is reapplied because neighbour smoothing can pull a peak's gain
                // down.
                if (prominent && power[bin] > peak * 0.085f)
                {
                    if (fitted == null || power[bin] >= fitted[bin] * 4.0f)
                        gain = Math.Max(gain, 0.95f);
                }
                if (autoMix > 0.001f)
                {
                    float smooth = 0.8f * autoGains[bin] + 0.1f *
                        (autoGains[Math.Max(0, bin - 1)] +
                        autoGains[Math.Min(bins - 1, bin + 1)]);
                    gain += autoMix * (smooth - gain);
                }
                // Both sums run over all size points, so the mirrored halves weigh equally and
                // their ratio is unaffected.
                waste += (1.0f - gain * gain) * power[bin];
                mirroredTotal += power[bin];
                realL[n] *= gain;
                imagL[n] *= gain;
                if (!sameChannel)
                {
                    realR[n] *= gain;
                    imagR[n] *= gain;
                }
            }

            // Reduction is the fraction of amplitude removed: all gains at 0.5 leave a quarter of
            // the power, giving 1 - 0.5 = 0.5.
            Reduction = 1.0f - (float)Math.Sqrt(Math.Max(0.0f,
                1.0f - waste / Math.Max(mirroredTotal, 1e-15f)));
            Fft(realL, imagL, true);
            if (!sameChannel) Fft(realR, imagR, true);
            for (int n = 0; n < size; ++n)
            {
                int index = (position + n) & mask;
                // 1/size undoes the unscaled inverse transform, and 0.5 undoes the Hann overlap
                // sum of 2.
                float gain = window[n] * (0.5f / size);
                outputL[index] += gain * realL[n];
                outputR[index] += gain * (sameChannel ? realL[n] : realR[n]);
            }
        }

        /// <summary>
        /// In-place radix-2 transform: a bit-reversal permutation, then butterflies of doubling
        /// length. The inverse only flips the twiddle sign and does not scale.
        /// </summary>
        private void Fft(float[] real, float[] imag, bool inverse)
        {
            for (int n = 1; n < size; ++n)
            {
                int target = reverse[n];
                // Each pair is swapped once, from its lower index.
                if (target <= n) continue;
                float r = real[n]; real[n] = real[target]; real[target] = r;
                float i = imag[n]; imag[n] = imag[target]; imag[target] = i;
            }
            for (int length = 2; length <= size; length <<= 1)
            {
                int half = length >> 1;
                // step maps the butterfly offset into the twiddle table; with size 256 and length
                // 8, step is 32.
                int step = size / length;
                for (int start = 0; start < size; start += length)
                {
                    for (int offset = 0; offset < half; ++offset)
                    {
                        int a = start + offset;
                        int b = a + half;
                        int angle = offset * step;
                        float wr = cos[angle];
                        float wi = inverse ? sin[angle] : -sin[angle];
                        float xr = real[b] * wr - imag[b] * wi;
                        float xi = real[b] * wi + imag[b] * wr;
                        real[b] = real[a] - xr;
                        imag[b] = imag[a] - xi;
                        real[a] += xr;
                        imag[a] += xi;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the processing stages; Prepare must run before Latency or the stage-backed properties,
    /// since the stages stay null until then.
    /// </summary>
    internal sealed class StudioEngine
    {
        private const int BufferSize = 256;
        private SpectralNoise noise;
        private PitchCorrection pitch;
        private VoiceRestoration restoration;
        private readonly VocalEngine vocal = new VocalEngine();
        /// <summary>
        /// Created once and handed to every new SpectralNoise, so a captured reference survives
        /// re-preparation.
        /// </summary>
        internal readonly NoiseReference Reference = new NoiseReference();
        private readonly float[] intermediateL = new float[BufferSize];
        private readonly float[] intermediateR = new float[BufferSize];
        private readonly float[] alignedL = new float[BufferSize];
        private readonly float[] alignedR = new float[BufferSize];
        private float rate;
        private float lowStep;
        private float highStep;

        internal int Latency
        {
            // Total delay is the sum of the stage delays at the current rate.
            get { return noise.Latency + pitch.Latency + PeakGuard.DelayAt(rate); }
        }

        internal float PeakReduction { get { return vocal.PeakReduction; } }
        internal float NoiseReduction { get { return noise.Reduction; } }
        internal int Note { get { return pitch.DetectedNote; } }
        internal int TargetNote { get { return pitch.TargetNote; } }
        internal float PitchDeviation { get { return pitch.DeviationCents; } }
        internal int AutomaticKey { get { return pitch.AutomaticKey; } }

        /// <summary>
        /// Computes the same delay from the rate alone, so callers can learn it before Prepare.
        /// </summary>
        internal static int DelayAt(float rate)
        {
            return SpectralNoise.WindowLength(rate) +
                PitchCorrection.DelayAt(rate) + PeakGuard.DelayAt(rate);
        }

        /// <summary>
        /// Replaces every stage, discarding its state, for the new rate.
        /// </summary>
        internal void Prepare(float sampleRate, float[] parameters)
        {
            rate = sampleRate;
            noise = new SpectralNoise(rate, Reference);
            pitch = new PitchCorrection(rate);
            restoration = new VoiceRestoration(rate);
            // One-pole coefficient of the form 1 - exp(-k / rate), which keeps the response fixed
            // in time as the rate changes.
            lowStep = 1.0f - (float)Math.Exp(-1068.1415022205297 / rate);
            // The corner is min(4600 Hz, 0.34 × rate). At 48000 Hz that is 4600 Hz and a step of
            // about 0.452; at 8000 Hz the corner drops to 2720 Hz.
            highStep = 1.0f - (float)Math.Exp(
                -2.0 * Math.PI * Math.Min(4600.0f, 0.34f * rate) / rate);
            vocal.Prepare(rate, parameters);
        }

        /// <summary>
        /// Runs each sample through noise reduction, restoration and pitch correction, then hands
        /// every block of at most BufferSize frames to the vocal chain with the pitch stage's
        /// aligned dry signal as the original. A null input reads as silence and a null output is
        /// skipped; the meters report the maxima over the blocks.
        /// </summary>
        internal unsafe void Process(float* inL, float* inR, float* outL, float* outR, int frames,
            float[] target, MagicAnalysis magic, out float reduction, out float deEss, out float peak,
            bool accumulate, float tempo)
        {
            reduction = deEss = peak = 0.0f;
            SpectralNoise.Mode noiseMode = SpectralNoise.ModeAt(target[SpectralNoise.ModeParameter]);
            PitchCorrection.Mode pitchMode = PitchCorrection.ModeAt(target[PitchCorrection.ModeParameter]);
            // The retune time in milliseconds becomes a per-sample smoothing coefficient.
            float response = 1.0f - (float)Math.Exp(
                -1.0 / (PitchCorrection.SpeedMs(target[9], pitchMode) / 1000.0 * rate));
            int key = PitchCorrection.KeyIndex(target[10]);
            bool autoKey = target[PitchCorrection.AutoParameter] >= 0.5f;
            // UpdateTarget compares the tolerance in semitones.
            float tolerance = PitchCorrection.ToleranceCents(target[PitchCorrection.ToleranceParameter]) / 100.0f;
            int guide = PitchCorrection.GuideAt(target[PitchCorrection.GuideParameter]);
            for (int offset = 0; offset < frames; offset += BufferSize)
            {
                int count = Math.Min(BufferSize, frames - offset);
                for (int n = 0; n < count; ++n)
                {
                    float l = inL == null ? 0.0f : Sanitize(inL[offset + n]);
                    float r = inR == null ? 0.0f : Sanitize(inR[offset + n]);
                    noise.Step(l, r, target[7], out float dryL, out float dryR,
                        out float cleanL, out float cleanR, noiseMode);
                    restoration.Process(ref cleanL, ref cleanR, noiseMode == SpectralNoise.Mode.Restore);
                    bool newPitch = pitch.Step(cleanL, cleanR, dryL, dryR, target[8], response, target[9],
                        key, magic != null, autoKey, out alignedL[n], out alignedR[n],
                        out intermediateL[n], out intermediateR[n], target[PitchCorrection.HumanizeParameter],
                        tolerance, pitchMode, guide);
                    if (magic != null)
                        magic.Add((l + r) * 0.5f, rate, lowStep, highStep, newPitch, pitch.Frequency,
                            Math.Max(Math.Abs(l), Math.Abs(r)), pitch.Confidence);
                }
                float blockReduction, blockDeEss, blockPeak;
                fixed (float* sourceL = intermediateL, sourceR = intermediateR,
                    originalL = alignedL, originalR = alignedR)
                {
                    vocal.Process(sourceL, sourceR, outL == null ? null : outL + offset,
                        outR == null ? null : outR + offset, count, target, out blockReduction,
                        out blockDeEss, out blockPeak, originalL, originalR, accumulate, tempo);
                }
                reduction = Math.Max(reduction, blockReduction);
                deEss = Math.Max(deEss, blockDeEss);
                peak = Math.Max(peak, blockPeak);
            }
        }

        /// <summary>
        /// Replaces NaN or infinity with silence so one bad sample cannot spread through the
        /// stateful stages.
        /// </summary>
        private static float Sanitize(float input)
        {
            return float.IsNaN(input) || float.IsInfinity(input) ? 0.0f : input;
        }
    }
}
