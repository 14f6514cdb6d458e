/*
 * Processes stereo vocal audio one sample at a time through this chain: input gain, a high-pass,
 * resonance suppression, compression and de-essing, body and presence bands, an air shelf and a
 * noise gate. After that come volume leveling, mix effects, a blend against an untouched signal
 * and a peak guard. Parameters arrive as a 0..1 array indexed by the constants below. Prepare must
 * run before Process, and the constructor calls it, because Prepare builds the rate-dependent
 * helpers and clears all filter and envelope state. Each block, Process retunes bands and
 * compressor timing only when their settings change. It then glides every smoothed value toward
 * its target each sample using one shared coefficient, and reports block maxima through out
 * parameters.
 */
using System;

namespace ZenraNor
{
    internal sealed class VocalEngine
    {
        /// <summary>
        /// Indexes into the parameter array; each preset row and the Names list use the same order,
        /// with one entry per index.
        /// </summary>
        internal const int LevelParameter = 11;
        internal const int PeakParameter = 13;
        internal const int BodyParameter = 23;
        internal const int PresenceParameter = 24;
        internal const int ExpandParameter = 25;
        internal const int AttackParameter = 26;
        internal const int ReleaseParameter = 27;
        internal const int ParallelParameter = 28;
        internal const int InputParameter = 33;
        internal const int BodyFreq = 34, PresenceFreq = 35, EssFreq = 36, ResonanceAmount = 37, ResonanceFreq = 38, AirFreq = 39;

        /// <summary>
        /// Bandwidths for the state-variable bands; the band output peaks at Q times the input at
        /// its center, so band gains are divided by Q to land on the wanted boost.
        /// </summary>
        private const float BodyQ = 0.9f;
        private const float PresenceQ = 0.8f;
        private const float ResonanceQ = 3.2f;
        /// <summary>
        /// Every filter pair holds channel 0 for left and channel 1 for right.
        /// </summary>
        private readonly Filter[] main = new Filter[] { new Filter(), new Filter() };
        private readonly Filter[] bodyBand = new Filter[] { new Filter(), new Filter() };
        private readonly Filter[] presenceBand = new Filter[] { new Filter(), new Filter() };
        private readonly Filter[] essBand = new Filter[] { new Filter(), new Filter() };
        private readonly Filter[] resonanceBand = new Filter[] { new Filter(), new Filter() };
        /// <summary>
        /// Last applied normalized frequency for body, presence, ess, resonance and air (slots 0 to
        /// 4), so unchanged values skip retuning.
        /// </summary>
        private readonly float[] toneSettings = new float[5];
        /// <summary>
        /// Smoothed copies of parameters 0 to 6; after Prepare, slot 3 holds air as linear gain
        /// minus one and slot 4 holds output as linear gain, matching the targets Process glides
        /// toward.
        /// </summary>
        private readonly float[] current = new float[7];
        private float rate = 44100f;
        private float smooth;
        private float compAttack, compRelease;
        private float gainAttack, gainRelease;
        private float essAttack, essRelease;
        private float compEnv, compPower, essEnv, essBroad;
        private float compGain, essGain, bodyGain, presenceGain;
        private float inputGain;
        private float resonance;
        private float resonanceEnvelope;
        private float resonanceBroad;
        private float resonanceGain;
        private float resonanceAttack, resonanceRelease;
        private float targetAirStep;
        private float gateAttack, gateRelease;
        private float gateGain, gateEnvelope, gateThreshold;
        private float parallel;
        private float slowRelease;
        private float rmsFollow;
        /// <summary>
        /// A cutoff of -1 differs from any 0..1 setting by more than the retune step, so the first
        /// Process always tunes the main filters.
        /// </summary>
        private float airStep, airLowL, airLowR, cutoff = -1f;
        /// <summary>
        /// A value of -1 makes the first ConfigureCompressor compute coefficients for any setting
        /// in 0..1.
        /// </summary>
        private float compressorAttackSetting = -1f;
        private float compressorReleaseSetting = -1f;
        private VolumeLeveler leveler;
        private PeakGuard peakGuard;
        private MixEffects effects;

        /// <summary>
        /// Reads the guard built by Prepare, so it is only meaningful after a Prepare call.
        /// </summary>
        internal float PeakReduction { get { return peakGuard.Reduction; } }

        internal static readonly string[] Names = new[] { "Corte", "Comp", "De-ess", "Brilho", "Saida", "Mix", "Bypass", "Ruido", "Afinar", "Retune", "Escala", "Igualar", "Auto", "Pico", "Satur", "Delay", "Padrao", "Retorno", "Sync", "Reverb", "Cauda", "Humaniz", "Toler", "Corpo", "Presenc", "Expande", "Ataque", "Recup", "Paralel", "Ducking", "Ark", "Modo", "Guia", "Entrada", "FreqCrp", "FreqPre", "FreqEss", "Resson", "FreqRes", "FreqAr", "Limpeza" };

        internal static readonly float[][] Presets = new[]
        {
            new[] { 0.26f, 0.35f, 0.35f, 0.22f, 0.50f, 1f, 0f, 0.3f, 0f, 0.37f, 0f, 0f, 0f, 0f, 0f, 0f, 0.4f, 0.36f, 1f, 0f, 0.4f, 0.5f, 0f, 0.5f, 0.5f, 0f, 0.5f, 0.5f, 1f, 0f, 0f, 0f, 0f, 0.5f, 0.5f, 0.5f, 0.5f, 0f, 0.5f, 0.5f, 0f },
            new[] { 0.36f, 0.59f, 0.48f, 0.33f, 0.58f, 1f, 0f, 0.36f, 0.28f, 0.53f, 0f, 0f, 0f, 0f, 0f, 0f, 0.4f, 0.36f, 1f, 0f, 0.4f, 0.5f, 0f, 0.5f, 0.5f, 0f, 0.5f, 0.5f, 1f, 0f, 0f, 0f, 0f, 0.5f, 0.5f, 0.5f, 0.5f, 0f, 0.5f, 0.5f, 0f },
            new[] { 0.42f, 0.45f, 0.57f, 0.54f, 0.52f, 1f, 0f, 0.33f, 0.66f, 0.83f, 0f, 0f, 0f, 0f, 0f, 0f, 0.4f, 0.36f, 1f, 0f, 0.4f, 0.5f, 0f, 0.5f, 0.5f, 0f, 0.5f, 0.5f, 1f, 0f, 0f, 0f, 0f, 0.5f, 0.5f, 0.5f, 0.5f, 0f, 0.5f, 0.5f, 0f }
        };

        internal static readonly string[] PresetNames = new[] { "Voz Natural", "Rap na Frente", "Trap Brilhante" };

        internal VocalEngine() { Prepare(44100f, Presets[0]); }

        internal void Prepare(float sampleRate, float[] parameters)
        {
            // Rates outside 8 kHz to 768 kHz fall back to 44100, which keeps every Coefficient and
            // tangent below finite.
            rate = sampleRate >= 8000f && sampleRate <= 768000f ? sampleRate : 44100f;
            leveler = new VolumeLeveler(rate);
            effects = new MixEffects(rate, parameters);
            peakGuard = new PeakGuard(rate, parameters[PeakParameter] >= 0.5f);
            smooth = Coefficient(0.012f);
            // Clearing the remembered settings forces recomputation, because the coefficients
            // depend on the new rate even when the settings match.
            compressorAttackSetting = compressorReleaseSetting = -1f;
            ConfigureCompressor(parameters);
            gateAttack = Coefficient(0.002f);
            gateRelease = Coefficient(0.085f);
            gateGain = 1f;
            gateEnvelope = 0f;
            // Zero switches the gate off; otherwise the threshold runs from -72 dB at a tiny value
            // to -30 dB at 1, for example 0.5 gives -51 dB, about 0.0028 linear.
            gateThreshold = parameters[ExpandParameter] == 0f ? 0f : Gain(ExpandDb(parameters[ExpandParameter]));
            parallel = parameters[ParallelParameter];
            rmsFollow = Coefficient(0.018f);
            essAttack = Coefficient(0.0015f);
            essRelease = Coefficient(0.042f);
            resonanceAttack = Coefficient(0.009f);
            resonanceRelease = Coefficient(0.115f);
            resonanceEnvelope = resonanceBroad = 0f;
            resonanceGain = 1f;
            resonance = parameters[ResonanceAmount];
            inputGain = Gain(InputDb(parameters[InputParameter]));
            Array.Copy(parameters, current, current.Length);
            current[3] = Gain(AirDb(parameters[3])) - 1f;
            current[4] = Gain(OutputDb(parameters[4]));
            // Example: body 0.75 gives +4 dB, a gain of 1.585, so the stored band gain is 0.585 /
            // 0.9 = 0.65 and the center sees 1 + 0.65 * 0.9 = 1.585.
            bodyGain = (Gain(BodyDb(parameters[BodyParameter])) - 1f) / BodyQ;
            presenceGain = (Gain(PresenceDb(parameters[PresenceParameter])) - 1f) / PresenceQ;
            cutoff = -1f;
            compEnv = compPower = essEnv = essBroad = airLowL = airLowR = 0f;
            compGain = essGain = 1f;
            for (int i = 0; i < 2; i++)
            {
                main[i].Reset(); essBand[i].Reset(); resonanceBand[i].Reset(); bodyBand[i].Reset(); presenceBand[i].Reset();
            }
            // Initializing tunes every band with no glide and snaps the air coefficient straight
            // to its target.
            ConfigureTone(parameters, true);
        }

        /// <summary>
        /// Retunes the body, presence, ess and resonance bands and the air shelf, skipping any
        /// whose stored setting equals the target; when not initializing, the bands glide to their
        /// new tuning through the shared smoothing factor.
        /// </summary>
        private void ConfigureTone(float[] target, bool initialize)
        {
            TuneBand(bodyBand, target, BodyFreq, 0, BodyQ, initialize);
            TuneBand(presenceBand, target, PresenceFreq, 1, PresenceQ, initialize);
            TuneBand(essBand, target, EssFreq, 2, 1.15f, initialize);
            TuneBand(resonanceBand, target, ResonanceFreq, 3, ResonanceQ, initialize);
            if (!initialize && toneSettings[4] == target[AirFreq]) return;
            toneSettings[4] = target[AirFreq];
            // Prewarped one-pole coefficient; capping the corner at 0.36 of the rate keeps the
            // tangent finite, and wc / (1 + wc) is the trapezoidal step that HighShelf uses.
            float wc = (float)Math.Tan(Math.PI * Math.Min(ToneHz(AirFreq, target[AirFreq]), rate * .36) / rate);
            targetAirStep = wc / (1f + wc);
            if (initialize) airStep = targetAirStep;
        }

        private void TuneBand(Filter[] band, float[] target, int id, int slot, float q, bool initialize)
        {
            if (!initialize && toneSettings[slot] == target[id]) return;
            toneSettings[slot] = target[id];
            float hz = ToneHz(id, target[id]);
            foreach (Filter b in band) b.Tune(hz, q, rate, initialize ? 0f : smooth);
        }

        /// <summary>
        /// Recomputes detector and gain-smoothing coefficients only for a changed setting; gain
        /// attack is 0.3125 of detector attack, and gain release has a fast (0.367) and a slow
        /// (0.867) fraction of detector release.
        /// </summary>
        private void ConfigureCompressor(float[] parameters)
        {
            if (compressorAttackSetting != parameters[AttackParameter])
            {
                compressorAttackSetting = parameters[AttackParameter];
                float attack = AttackMs(compressorAttackSetting) / 1000f;
                compAttack = Coefficient(attack);
                gainAttack = Coefficient(attack * .3125f);
            }
            if (compressorReleaseSetting != parameters[ReleaseParameter])
            {
                compressorReleaseSetting = parameters[ReleaseParameter];
                float release = ReleaseMs(compressorReleaseSetting) / 1000f;
                compRelease = Coefficient(release);
                gainRelease = Coefficient(release * .36666667f);
                slowRelease = Coefficient(release * .8666667f);
            }
        }

        /// <summary>
        /// Attack spans 1 ms at 0, 8 ms at 0.5 and 64 ms at 1; release spans 22.5 ms, 90 ms and 360
        /// ms.
        /// </summary>
        internal static float AttackMs(float value) { return 8f * (float)Math.Pow(8, 2 * value - 1); }
        internal static float ReleaseMs(float value) { return 90f * (float)Math.Pow(4, 2 * value - 1); }
        internal static float ExpandDb(float value) { return -72f + 42f * value; }
        /// <summary>
        /// The fraction of old state kept per sample; at 44100 Hz, 12 ms gives exp(-1/529.2), about
        /// 0.9981.
        /// </summary>
        private float Coefficient(float seconds) { return (float)Math.Exp(-1.0 / (seconds * rate)); }
        /// <summary>
        /// Flushes near-zero values so feedback states do not sink into denormal numbers.
        /// </summary>
        private static float Clean(float value) { return Math.Abs(value) < 1e-25f ? 0f : value; }
        private static float Gain(float db) { return (float)Math.Pow(10.0, db * .05); }
        /// <summary>
        /// The floor of 1e-8 bounds silence at -160 dB instead of negative infinity.
        /// </summary>
        private static float Level(float amplitude) { return 20.0f * (float)Math.Log10(Math.Max(amplitude, 1e-8f)); }
        /// <summary>
        /// The rise factor applies when the input exceeds the state, otherwise the fall factor;
        /// both are kept fractions from Coefficient.
        /// </summary>
        private static float Follow(float value, float state, float rise, float fall) { return Clean(value + (state - value) * (value > state ? rise : fall)); }
        /// <summary>
        /// Quadratic soft knee: zero below -width/2, linear above +width/2; example width 6 at 0 dB
        /// over gives 3² / 12 = 0.75 dB.
        /// </summary>
        private static float Knee(float above, float width)
        {
            if (above <= -width / 2) return 0;
            if (above >= width / 2) return above;
            float distance = above + width / 2; return distance * distance / (2 * width);
        }
        /// <summary>
        /// 40 Hz at 0, about 89 Hz at 0.5, 200 Hz at 1.
        /// </summary>
        internal static float CutHz(float value) { return 40f * (float)Math.Pow(5, value); }
        internal static float OutputDb(float value) { return (value - .5f) * 24f; }
        internal static float AirDb(float value) { return 9f * value; }
        internal static float BodyDb(float value) { return (value - .5f) * 16f; }
        internal static float PresenceDb(float value) { return (value - .5f) * 12f; }
        internal static float InputDb(float value) { return (value - .5f) * 36f; }
        /// <summary>
        /// Maps 0..1 to center / width through center * width; for example body spans 100 Hz to
        /// 1024 Hz around 320 Hz, and any other id, such as ResonanceFreq, spans about 302 Hz to
        /// 5590 Hz.
        /// </summary>
        internal static float ToneHz(int id, float value)
        {
            float center, width;
            switch (id)
            {
                case BodyFreq: center = 320; width = 3.2f; break;
                case PresenceFreq: center = 2600; width = 3.2f; break;
                case EssFreq: center = 6900; width = 1.65f; break;
                case AirFreq: center = 6500; width = 1.85f; break;
                default: center = 1300; width = 4.3f; break;
            }
            return center * (float)Math.Pow(width, 2f * value - 1f);
        }

        /// <summary>
        /// Reads count samples from inL, inR, originalL and originalR, writes or adds to outL and
        /// outR when they are not null, and reads target every sample up to index AirFreq. The
        /// meters report the block maximum of scaled compression, de-essing and absolute output.
        /// </summary>
        internal unsafe void Process(float* inL, float* inR, float* outL, float* outR, int count, float[] target, out float reduction, out float deEss, out float peak, float* originalL, float* originalR, bool accumulate, float tempo)
        {
            reduction = deEss = peak = 0f;
            float airTarget = Gain(AirDb(target[3])) - 1f;
            float bodyTarget = (Gain(BodyDb(target[BodyParameter])) - 1f) / BodyQ;
            float presenceTarget = (Gain(PresenceDb(target[PresenceParameter])) - 1f) / PresenceQ;
            float outputTarget = Gain(OutputDb(target[4]));
            float inputTarget = Gain(InputDb(target[InputParameter]));
            bool leveling = target[LevelParameter] >= .5f;
            bool limit = target[PeakParameter] >= .5f;
            effects.Configure(target, tempo);
            ConfigureCompressor(target);
            ConfigureTone(target, false);
            float gateTarget = target[ExpandParameter] == 0f ? 0f : Gain(ExpandDb(target[ExpandParameter]));
            for (int n = 0; n < count; n++)
            {
                for (int i = 0; i < 3; i++) current[i] = Glide(current[i], target[i]);
                current[3] = Glide(current[3], airTarget);
                current[4] = Glide(current[4], outputTarget);
                current[5] = Glide(current[5], target[5]);
                current[6] = Glide(current[6], target[6]);
                // Retuning only past a 0.0004 change spares a tangent on every sample while the
                // cutoff glides.
                if (Math.Abs(current[0] - cutoff) > .0004f)
                {
                    cutoff = current[0];
                    float hz = CutHz(cutoff);
                    main[0].Tune(hz, .7071f, rate);
                    main[1].Tune(hz, .7071f, rate);
                }
                float clearL = originalL[n];
                float clearR = originalR[n];
                inputGain = Glide(inputGain, inputTarget);
                // Only the high output is kept, so the main pair acts as a high-pass.
                main[0].Split(inL[n] * inputGain, out float l, out float _);
                main[1].Split(inR[n] * inputGain, out float r, out _);
                SuppressResonance(ref l, ref r, target[ResonanceAmount]);
                essBand[0].Split(l, out _, out float essL);
                essBand[1].Split(r, out _, out float essR);
                // The louder channel drives the compressor, ess reference and gate, so both
                // channels get the same gain.
                float louder = Math.Max(Math.Abs(l), Math.Abs(r));
                compEnv = Follow(louder, compEnv, compAttack, compRelease);
                compPower = Follow(louder * louder, compPower, rmsFollow, rmsFollow);
                essEnv = Follow(Math.Max(Math.Abs(essL), Math.Abs(essR)), essEnv, essAttack, essRelease);
                essBroad = Follow(louder, essBroad, essAttack, essRelease);

                float compAmount = current[1];
                float essAmount = current[2];
                // Uses whichever is larger, the scaled peak envelope or the RMS.
                float detector = Math.Max(compEnv * .84f, (float)Math.Sqrt(compPower));
                // More amount lowers the threshold: amount 0.5 at -20 dB gives 2.5 dB over a 6 dB
                // knee, so 2.52 * 0.82 = 2.07, scaled to about 1.03 dB.
                float compReduction = compAmount * Math.Min(18, Knee(Level(detector) + 10 + 25 * compAmount, 6) * .82f);
                float ratio = essEnv / Math.Max(essBroad, 1e-4f);
                // Reduction grows when sibilance dominates the broadband level: a ratio of 0.4
                // gives (0.4 - 0.09) * 3.2 = 0.99, and the result is held between 0.2 and 1.
                float focus = Math.Min(1, Math.Max(.2f, (ratio - .09f) * 3.2f));
                float essReduction = focus * essAmount * Math.Min(14, Knee(Level(essEnv) + 17 + 25 * essAmount, 4));
                // Recovery slows as reduction deepens; compGain 0.75 sits halfway between fast and
                // slow release, and 0.5 or lower uses the slow one.
                float release = gainRelease + (slowRelease - gainRelease) * Math.Min(1f, (1 - compGain) * 2);
                // A rising target gain means recovery, so release is passed as the rise factor and
                // attack as the fall factor.
                compGain = Follow(Gain(-compReduction), compGain, release, gainAttack);
                essGain = Follow(Gain(-essReduction), essGain, essRelease, essAttack);
                // Removes part of the ess band in proportion to de-essing depth; essGain 0.5
                // removes about 0.435 of it.
                float essSupport = (1 - essGain) * 30f / 34.5f;
                l -= essSupport * essL;
                r -= essSupport * essR;

                bodyGain = Glide(bodyGain, bodyTarget);
                presenceGain = Glide(presenceGain, presenceTarget);
                l = ShapeMids(l, 0);
                r = ShapeMids(r, 1);
                airStep = Glide(airStep, targetAirStep);
                float airL = HighShelf(l, ref airLowL);
                float airR = HighShelf(r, ref airLowR);
                gateThreshold = Glide(gateThreshold, gateTarget);
                parallel = Glide(parallel, target[ParallelParameter]);
                gateEnvelope = Follow(louder, gateEnvelope, gateAttack, gateRelease);
                float gateRatio = Math.Min(1f, gateEnvelope / Math.Max(1e-9f, gateThreshold));
                // The gate never closes fully: gain bottoms at 0.126, and an envelope at half the
                // threshold gives 0.126 + 0.874 * 0.25 = 0.345.
                float gateTargetGain = gateThreshold < 1e-8f ? 1f : .126f + .874f * gateRatio * gateRatio;
                gateGain = Follow(gateTargetGain, gateGain, gateAttack, gateRelease);
                // Compression reaches the signal only through parallel; at parallel 0 compGain is
                // still tracked but has no effect.
                float programFactor = gateGain * (1f - parallel * (1f - compGain));
                // Setting index 6 to 1 makes amount 0, so the output equals the original samples.
                float amount = current[5] * (1f - current[6]);
                float dryL = (l + current[3] * airL) * programFactor;
                float dryR = (r + current[3] * airR) * programFactor;
                // Leveling gain is measured on the signal before the effects but applied after
                // them.
                float gain = leveler.Gain(dryL, dryR, leveling) * current[4];
                effects.Process(ref dryL, ref dryR, target);
                float processedL = dryL * gain;
                float processedR = dryR * gain;
                // Linear blend from the original signal toward the processed one by amount.
                float outputL = clearL + amount * (processedL - clearL);
                float outputR = clearR + amount * (processedR - clearR);
                peakGuard.Process(ref outputL, ref outputR, limit, current[6]);
                if (outL != null) outL[n] = accumulate ? outL[n] + outputL : outputL;
                if (outR != null) outR[n] = accumulate ? outR[n] + outputR : outputR;
                reduction = Math.Max(reduction, amount * parallel * (1f - compGain));
                deEss = Math.Max(deEss, amount * (1f - essGain));
                peak = Math.Max(peak, Math.Max(Math.Abs(outputL), Math.Abs(outputR)));
            }
        }

        /// <summary>
        /// Dynamically cuts a narrow band when it stands out from the broadband level, fading its
        /// own strength toward amount and clearing state once that strength fades below 1e-4.
        /// </summary>
        private void SuppressResonance(ref float left, ref float right, float amount)
        {
            if (amount == 0f && resonance == 0f) return;
            resonance = Glide(resonance, amount);
            if (amount == 0f && resonance < 1e-4f)
            {
                resonance = resonanceEnvelope = resonanceBroad = 0f;
                resonanceGain = 1f;
                resonanceBand[0].Reset(); resonanceBand[1].Reset();
                return;
            }

            resonanceBand[0].Split(left, out _, out float leftPeak);
            resonanceBand[1].Split(right, out _, out float rightPeak);
            // Dividing by Q turns the band peak into unit gain at its center.
            float peakLevel = Math.Max(Math.Abs(leftPeak), Math.Abs(rightPeak)) / ResonanceQ;
            resonanceEnvelope = Follow(peakLevel, resonanceEnvelope, resonanceAttack, resonanceRelease);
            resonanceBroad = Follow(Math.Max(Math.Abs(left), Math.Abs(right)), resonanceBroad, resonanceAttack, resonanceRelease);
            float focus = resonanceEnvelope / Math.Max(resonanceBroad, 1e-4f);
            // Focus below 0.18 leaves the band alone, and full eligibility is reached at 0.83.
            float eligibility = Math.Min(1f, Math.Max(0f, (focus - .18f) / .65f));
            float level = Math.Min(1f, resonanceEnvelope / .038f);
            // At most 72 percent of the band is removed, and only in full once its envelope
            // reaches 0.038.
            float target = 1f - .72f * resonance * eligibility * level;
            resonanceGain = Follow(target, resonanceGain, resonanceRelease, resonanceAttack);
            left -= (1f - resonanceGain) * leftPeak / ResonanceQ;
            right -= (1f - resonanceGain) * rightPeak / ResonanceQ;
        }

        /// <summary>
        /// Body and presence are applied in series, so the presence band sees the signal already
        /// shaped by body.
        /// </summary>
        private float ShapeMids(float input, int channel)
        {
            bodyBand[channel].Split(input, out _, out float body);
            input += bodyGain * body;
            presenceBand[channel].Split(input, out _, out float presence);
            return input + presenceGain * presence;
        }

        /// <summary>
        /// A trapezoidal one-pole low-pass whose integrator state is memory; the return value is
        /// the part above the air corner.
        /// </summary>
        private float HighShelf(float input, ref float memory)
        {
            float high = (input - memory) * airStep;
            float low = high + memory;
            memory = Clean(low + high);
            return input - low;
        }
        /// <summary>
        /// Eases toward target by the 12 ms shared coefficient on every call.
        /// </summary>
        private float Glide(float value, float target) { return target + (value - target) * smooth; }

        /// <summary>
        /// State-variable filter with zero-delay feedback. Tune computes the next coefficients, and
        /// when glide is nonzero, Split eases the active ones toward them each sample. The damping
        /// k always changes at once.
        /// </summary>
        private sealed class Filter
        {
            private float a1, a2, a3;
            private float k, state1, state2;
            private float next1, next2, next3;
            private float smoothing;

            internal void Tune(float hz, float q, float rate, float glide = 0f)
            {
                // Capping at 0.42 of the rate keeps the tangent finite below Nyquist.
                float warped = (float)Math.Tan(Math.PI * Math.Min(hz, .42f * rate) / rate);
                k = 1f / q;
                next1 = 1f / (1f + warped * (warped + k));
                next2 = warped * next1;
                next3 = warped * next2;
                smoothing = glide;
                if (glide == 0f)
                {
                    a1 = next1; a2 = next2; a3 = next3;
                }
            }

            internal void Split(float signal, out float high, out float band)
            {
                if (smoothing != 0f)
                {
                    a1 = next1 + (a1 - next1) * smoothing;
                    a2 = next2 + (a2 - next2) * smoothing;
                    a3 = next3 + (a3 - next3) * smoothing;
                }

                float v3 = signal - state2;
                band = a1 * state1 + a2 * v3;
                float low = state2 + a2 * state1 + a3 * v3;
                state1 = Clean(2 * band - state1);
                state2 = Clean(2 * low - state2);
                // The low output stays internal; high is what remains after removing the damped
                // band and the low parts.
                high = signal - k * band - low;
            }

            /// <summary>
            /// Clears the signal memory only; coefficients stay as tuned.
            /// </summary>
            internal void Reset() { state1 = state2 = 0f; }
        }
    }
}
