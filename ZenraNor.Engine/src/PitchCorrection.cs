/*
 * Retunes a stereo voice by time-domain PSOLA behind a fixed output delay. PitchTracker decimates
 * a mono pitch signal to about 12 kHz and runs a YIN-style search every 10 ms, or 5 ms in fast
 * capture; each analysed frame drives UpdateTarget, which picks a note from the key, guide note
 * and mode rules and turns it into a pitch ratio. Step must be called once per sample: it records
 * the input, feeds the tracker from a 15 ms old sample, and emits the sample Latency behind,
 * crossfading between two source grains placed by FindSourceMark. Mode, guide and stereo-source
 * changes clear the note history so no stale note carries over.
 */
using System;

namespace ZenraNor {
// Real-time predominant-pitch analysis with bounded latency and confidence gating.
internal sealed class PitchTracker {
    const int Window = 208; // about 17 ms at the 12 kHz analysis rate
    readonly int decimation, minLag, maxLag, interval;
    readonly float analysisRate, lowpassStep, inverseDecimation;
    /// <summary>
    /// Indexed with &amp; 511, so its length must stay a power of two; it must hold Window + maxLag
    /// + 1 samples for one analysis.
    /// </summary>
    readonly float[] ring = new float[512];
    /// <summary>
    /// Filled up to maxLag + 1 so that both neighbours of every candidate lag exist; maxLag is
    /// capped at its length minus 2.
    /// </summary>
    readonly float[] difference = new float[216];
    int position, collected, tick, frames, octaveFrames;
    float previousLag;
    float lowpass, filtered, accumulator, previousLow;

    internal float Frequency { get; private set; }
    internal float Confidence { get; private set; }

    internal PitchTracker(float rate) {
        // At 48 kHz or 44.1 kHz this gives 4, so analysis runs at 12 kHz or 11.025 kHz.
        decimation = Math.Max(1, (int)Math.Ceiling(rate / 12000f));
        analysisRate = rate / decimation; inverseDecimation = 1f / decimation;
        lowpassStep = (float)(1 - Math.Exp(-2 * Math.PI * 0.18 * analysisRate / rate));
        // At 12 kHz the lag search covers 11 to 206 samples, that is about 1090 Hz down to 58 Hz.
        minLag = Math.Max(3, (int)(analysisRate / 1050));
        maxLag = Math.Min(difference.Length - 2, (int)(analysisRate / 58));
        interval = Math.Max(1, (int)(analysisRate * 0.010f)); // a verified frame about every 10 ms
    }

    /// <summary>
    /// Takes one input-rate sample and returns true only on the calls that finished a new analysis,
    /// after which Frequency and Confidence are current.
    /// </summary>
    internal bool Add(float value, bool fast = false) {
        lowpass += lowpassStep * (value - lowpass);
        filtered += lowpassStep * (lowpass - filtered);
        accumulator += filtered;
        // Two cascaded one-pole low-passes at 0.18 of the analysis rate run on every input sample;
        // the block average of their output is the decimated sample.
        if (++tick != decimation) return false;
        tick = 0;
        float sample = accumulator * inverseDecimation - previousLow;
        accumulator = 0;
        // First-order high-pass rejects rumble/DC; low-pass then removes harmonics
        // that can bait YIN when it applies the absolute threshold.
        previousLow += 0.030f * sample;
        ring[position] = sample;
        position = (position + 1) & 511;
        collected = Math.Min(ring.Length, collected + 1);
        // At 12 kHz a frame is analysed every 120 decimated samples, or 60 in fast mode, but only
        // after 415 samples have been collected.
        if (++frames < (fast ? Math.Max(1, interval / 2) : interval)
                || collected < Window + maxLag + 1) return false;
        frames = 0;
        Analyze();
        return true;
    }

    internal void Reset() {
        position = collected = tick = frames = 0;
        ClearPitch();
        lowpass = filtered = accumulator = previousLow = 0f;
    }

    void Analyze() {
        // The window is the newest Window samples; lags reach back a further maxLag samples
        // through the same masked ring.
        int start = position - Window;
        float energy = 0;
        for (int i = 0; i < Window; i++) { float v = ring[(start + i) & 511]; energy += v * v; }
        // A window whose sum of squares is under this floor is treated as silence, which clears
        // the pitch and the octave hold.
        if (energy < 0.0001664f) { ClearPitch(); return; }

        float runningSum = 0; difference[0] = 1;
        // Cumulative mean normalised difference: each lag's squared difference times lag over the
        // running sum of all differences so far; an all-zero sum yields 1.
        for (int lag = 1; lag <= maxLag + 1; lag++) {
            float sum = 0;
            for (int i = 0; i < Window; i++) { float d = ring[(start + i) & 511] - ring[(start + i - lag) & 511]; sum += d * d; }
            runningSum += sum;
            difference[lag] = runningSum <= 0.000000000001f ? 1 : sum * lag / runningSum;
        }
        int best = 0;
        // Only local minima at or below 0.29 are candidates, so any reported Confidence is at
        // least 0.71. A later dip replaces the first only when its lag is over 1.77 times longer
        // and clearly deeper; a dip below 0.036 ends the search.
        for (int lag = minLag; lag <= maxLag; lag++) {
            float value = difference[lag];
            if (value > 0.29f || value > difference[lag - 1] || value > difference[lag + 1]) continue;
            if (best == 0) best = lag;
            else if (lag > best * 1.77f && value < difference[best] * 0.62f
                     && difference[best] - value > 0.028f) best = lag;
            if (difference[best] < 0.036f) break;
        }
        if (best == 0) { ClearPitch(); return; }
        best = ConfirmOctave(best);

        // Evaluate the CMNDF at the selected period edges too, so edge-of-range
        // candidates cannot be corrupted by indices beyond the search table.
        float a = difference[best - 1], b = difference[best], c = difference[best + 1];
        // A parabola through the dip and its neighbours gives a sub-sample lag; a flat or upward
        // curvature leaves the integer lag.
        float denominator = a + c - 2 * b;
        float shift = denominator > 0.000001f ? 0.5f * (a - c) / denominator : 0;
        previousLag = best + shift;
        Frequency = analysisRate / previousLag;
        // Confidence is one minus the normalised difference at the integer lag, so 1 means a
        // perfect period match.
        Confidence = 1 - b;
    }

    /// <summary>
    /// Zero Frequency is the unvoiced signal that UpdateTarget checks.
    /// </summary>
    void ClearPitch() { previousLag = Frequency = Confidence = 0f; octaveFrames = 0; }

    // An octave step away from the previous period is held back: for up to three
    // frames a nearby dip at the previous period is kept instead, so a single
    // harmonic bait cannot flip the detected octave.
    int ConfirmOctave(int best) {
        if (previousLag <= 0) return best;
        float ratio = best / previousLag;
        bool octaveStep = (ratio >= 0.45f && ratio <= 0.56f) || (ratio >= 1.8f && ratio <= 2.22f);
        if (!octaveStep) { octaveFrames = 0; return best; }

        // With a previous lag of 100 the nearby dip is sought between lags 94 and 106, clamped to
        // the search range.
        int first = Math.Max(minLag, (int)(previousLag * 0.94f));
        int last = Math.Min(maxLag, (int)Math.Ceiling(previousLag * 1.06f));
        int local = 0;
        for (int lag = first; lag <= last; lag++)
            if (difference[lag] <= difference[lag - 1] && difference[lag] <= difference[lag + 1]
                && (local == 0 || difference[lag] < difference[local])) local = lag;
        // The fourth consecutive octave frame gives up the hold and accepts the new octave; a
        // non-octave frame restarts the count.
        if (local != 0 && difference[local] < 0.16f && difference[local] <= difference[best] + 0.065f
                && ++octaveFrames <= 3) return local;
        octaveFrames = 0;
        return best;
    }
}

// Ark's corrector with speed-controlled stability: it always follows a clear note,
// but avoids chasing vibrato or a candidate that jumps back immediately.
internal sealed class PitchCorrection {
    internal enum Mode { Natural, SuperTune, Correction }
    internal const int KeyOptions = 12 * 2 + 1, AutoParameter = 12;
    internal const int HumanizeParameter = 21;
    internal const int ToleranceParameter = 22, ToleranceSteps = 6;
    internal const int ModeParameter = 31, GuideParameter = 32;
    internal const int GuideFirst = 3 * 12, GuideLast = 7 * 12 - 1, GuideSteps = 48;
    /// <summary>
    /// Maps a 0 to 1 parameter to three modes: below 0.25 Natural, below 0.75 SuperTune, otherwise
    /// Correction.
    /// </summary>
    internal static Mode ModeAt(float value) { return (Mode)(int)(value * 2 + .5f); }
    /// <summary>
    /// Step 0 means no guide note; value 1 gives step 48 and note 36 + 47 = 83, which is GuideLast.
    /// </summary>
    internal static int GuideAt(float value) {
        int step = (int)(value * GuideSteps + .5f);
        return step == 0 ? -1 : GuideFirst + step - 1;
    }
    /// <summary>
    /// Six steps of 6 cents each: 0, 6, 12 up to 30 cents.
    /// </summary>
    internal static int ToleranceCents(float value) {
        return (int)(value * (ToleranceSteps - 1) + .5f) * 6;
    }
    /// <summary>
    /// Bit masks read by InScale, where bit n set means the pitch class n semitones above the key
    /// root is in the scale.
    /// </summary>
    const int Major = 2741, Minor = 1453;
    readonly float[] ringL, ringR, dryL, dryR, guide, pitchInput;
    readonly PitchTracker tracker;
    readonly float rate, attack, superTuneAttack, release, guideStep, periodStep;
    readonly float superTunePeriodStep, transientStep, transientRelease;
    /// <summary>
    /// mask is the ring length minus one; every ring index is a running sample count masked with
    /// it.
    /// </summary>
    readonly int mask, analysisDelay;
    long cursor;
    int pendingFrames, noteFrames, unvoicedFrames;
    float guideState, period, centerMidi, blend;
    float broadEnergy, lowEnergy, stereoMidEnergy, stereoSideEnergy;
    bool useSide;
    bool wasAuto, halfKeyFrame;
    bool grainsValid, haveCenter, tracking, guideLocked;
    Mode previousMode;
    int previousGuide = -1;
    // Delayed time-domain PSOLA pair around the recorded emission instant.
    double leftOutput, rightOutput, leftSource, rightSource;

    /// <summary>
    /// The fixed delay between input and output, in samples.
    /// </summary>
    internal int Latency { get; private set; }
    internal float Frequency { get { return tracker.Frequency; } }
    internal float Confidence { get { return tracker.Confidence; } }
    internal bool UsingSide { get { return useSide; } }
    internal int DetectedNote { get; private set; }
    internal int TargetNote { get { return lastNote; } }
    internal float DeviationCents { get; private set; }
    internal int AutomaticKey { get { return harmony.Key; } }
    readonly LiveKeyDetector harmony = new LiveKeyDetector();
    // The last chosen note and key are the continuity anchors that stop a single
    // noisy detection frame from snapping the note to a semitone away.
    int lastNote = -1, lastKey = -1, pendingNote = -1;
    /// <summary>
    /// ratio is the smoothed pitch ratio used for grain spacing and target is the value
    /// UpdateTarget sets for it; 1 means no shift.
    /// </summary>
    float ratio = 1, target = 1;

    internal PitchCorrection(float rate) {
        this.rate = rate;
        Latency = DelayAt(rate);
        // A fixed 15 ms lookback lets the detector see material ahead of the
        // emitted sample, then correction fades in over about 5 ms.
        analysisDelay = (int)Math.Round(rate * 0.015f);
        // At 48 kHz Latency is about 1728, so the smallest power of two reaching 3460 is 4096.
        int size = 1;
        while (size < Latency * 2 + 4) size <<= 1;
        mask = size - 1;
        ringL = new float[size]; ringR = new float[size];
        dryL = new float[size]; dryR = new float[size];
        guide = new float[size]; pitchInput = new float[size];
        tracker = new PitchTracker(rate);
        // Until a pitch is detected the grain period assumes 180 Hz.
        period = rate / 180f;
        // One-pole coefficients 1 - exp(-1 / (seconds * rate)); the blend attack takes 4.8 ms, or
        // 0.65 ms in SuperTune, and the release 3.4 ms.
        attack = 1 - (float)Math.Exp(-1 / (0.0048 * rate));
        superTuneAttack = 1 - (float)Math.Exp(-1 / (0.00065 * rate));
        release = 1 - (float)Math.Exp(-1 / (0.0034 * rate));
        guideStep = 1 - (float)Math.Exp(-2 * Math.PI * 1350.0 / rate);
        periodStep = 1 - (float)Math.Exp(-1 / (0.0038 * rate));
        superTunePeriodStep = 1 - (float)Math.Exp(-1 / (0.0013 * rate));
        transientStep = 1 - (float)Math.Exp(-1 / (0.0015 * rate));
        transientRelease = 1 - (float)Math.Exp(-1 / (0.0007 * rate));
        DetectedNote = -1;
    }

    /// <summary>
    /// Index 0 is chromatic, 1 to 12 are major keys and 13 to 24 minor keys, each group rising from
    /// C.
    /// </summary>
    internal static int KeyIndex(float value) { return (int)Math.Round(value * 24f); }
    internal static float KeyValue(int index) { return index / 24f; }
    internal static string KeyName(int index) {
        if (index <= 0) return "Cromático";
        return Keys[(index - 1) % 12] + (index <= 12 ? " maior" : " menor");
    }

    internal static readonly string[] Keys = {
        "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
    internal static readonly string[] ModeNames = { "Suave", "Super Tune", "Intensa" };
    internal static readonly string[] ShortModeNames = { "Suave", "Super", "Intensa" };
    internal static string NoteName(int note) {
        // Octave numbers start at -1 for note 0, so note 60 prints as C4 and 69 as A4.
        return note < 0 ? "—" : Keys[note % 12] + (note / 12 - 1);
    }
    internal static bool InScale(int note, int key) {
        if (key <= 0) return true;
        // The pitch class is measured from the key root; adding 120 keeps the modulo non-negative
        // for notes down to -120.
        int pitchClass = (note - (key - 1) % 12 + 120) % 12;
        return ((key <= 12 ? Major : Minor) & (1 << pitchClass)) != 0;
    }
    internal static float Midi(float hz) {
        // Note 69 is 440 Hz and each doubling of frequency adds 12.
        return 69 + 12 * (float)(Math.Log(hz / 440f) / Math.Log(2));
    }
    // Correction speed for Suave mode; Super Tune and Intensa have their own ranges below.
    internal static float SpeedMs(float speed) { return 105 - 100 * speed; }

    internal static float SpeedMs(float speed, Mode mode) {
        // Speed 1 gives 0.5 ms in SuperTune and 6 ms in Correction; speed 0 gives 7.5 ms and 49
        // ms.
        if (mode == Mode.SuperTune) return 7.5f - 7 * speed;
        if (mode == Mode.Correction) return 49 - 43 * speed;
        return SpeedMs(speed);
    }
    /// <summary>
    /// About 36 ms, which is longer than the 15 ms analysis lookback.
    /// </summary>
    internal static int DelayAt(float rate) { return (int)Math.Ceiling(rate * 0.036f); }

    // Steps one stereo sample. When `analyze` and `autoKey` are false and strength
    // is zero, the tracker sleeps completely.
    // In advisory mode (`tune`=0) tracking and harmony detection run but the
    // tuning stays at unity, so only the note/key display is produced.
    internal bool Step(float left, float right, float sourceL, float sourceR,
            float tune, float response, float speed, int key,
            bool analyze, bool autoKey, out float alignedL, out float alignedR,
            out float tunedL, out float tunedR,
            float humanize = 0f, float tolerance = 0f,
            Mode mode = Mode.Natural, int guideNote = -1) {
        // A guide note only applies in Correction mode, so switching away from that mode also
        // counts as a guide change below.
        if (mode != Mode.Correction) guideNote = -1;
        if (mode != previousMode || guideNote != previousGuide) {
            ResetTarget();
            previousMode = mode;
            previousGuide = guideNote;
        }
        // Leaving automatic key mode discards the votes gathered so far.
        if (wasAuto && !autoKey) harmony.Reset();
        wasAuto = autoKey;
        int write = (int)(cursor & mask);
        dryL[write] = sourceL; dryR[write] = sourceR;
        ringL[write] = left; ringR[write] = right;
        // Middle-channel analysis keeps stereo instruments coherent and sees
        // content otherwise hidden by phase cancellation; heavily side-dominant
        // material automatically returns to the source's stable side image.
        float middle = (left + right) * .5f;
        float sideSignal = (left - right) * .5f;
        stereoMidEnergy += (middle * middle - stereoMidEnergy) * transientStep;
        stereoSideEnergy += (sideSignal * sideSignal - stereoSideEnergy) * transientStep;
        // Hysteresis: side analysis starts when side energy exceeds 7 times mid energy and stops
        // when it falls to 3 times or less.
        bool sideDominant = stereoSideEnergy > stereoMidEnergy * (useSide ? 3 : 7);
        if (sideDominant != useSide) {
            useSide = sideDominant;
            // A source switch while tracking restarts the tracker, because the analysis ring would
            // otherwise mix two signals.
            if (tracking) { tracker.Reset(); ResetTarget(); }
        }
        float pitchSignal = useSide ? sideSignal : middle;
        pitchInput[write] = pitchSignal;
        guideState += guideStep * (pitchSignal - guideState);
        // A one-pole low-pass at 1350 Hz of the pitch signal feeds mark matching and transient
        // detection; tiny values are flushed to zero.
        guide[write] = Math.Abs(guideState) < 1e-22f ? 0 : guideState;

        // These delayed samples are the default outputs whenever no correction is blended in.
        int aligned = (write - Latency) & mask;
        alignedL = dryL[aligned]; alignedR = dryR[aligned];
        tunedL = ringL[aligned]; tunedR = ringR[aligned];
        bool frame = false;
        if (analyze || autoKey || tune > 0.0001f) {
            tracking = true;
            // Run pitch/harmony analysis on input shifted back by the point at
            // which this processed sample is emitted. That both lowers the real
            // latency and ensures retuning only uses material already recorded.
            int analysisIndex = (write - analysisDelay) & mask;
            bool fastPitchCapture = mode == Mode.SuperTune && !analyze;
            frame = tracker.Add(pitchInput[analysisIndex], fastPitchCapture);
            // In fast capture halfKeyFrame flips on each frame, so harmony votes on every second
            // frame, about every 10 ms; otherwise it stays false and every frame votes.
            if (frame) {
                // Super Tune needs a faster fundamental estimate; harmony still
                // waits for a full verified frame before voting.
                halfKeyFrame = fastPitchCapture && !halfKeyFrame;
                // When automatic, vote the globally detected key in from the
                // verified pitch frames before choosing the target.
                if (autoKey && !halfKeyFrame) harmony.Observe(tracker.Frequency, tracker.Confidence);
                UpdateTarget(tune, speed, autoKey ? harmony.Key : key, humanize, tolerance, mode, guideNote);
            }
        } else {
            // With nothing requesting analysis, the tracker is cleared once and then idles.
            if (tracking) tracker.Reset();
            tracking = false;
            ResetTarget(); // moving the fader back to zero restores a clean follow
        }

        // A stable target is unity by definition. Generating PSOLA for that far
        // common case breaks single-cycle DC into spurious high harmonics; use the
        // original signal until a pitch correction actually needs to engage.
        double emitted = cursor - Latency;
        // Correction needs a nonzero strength, a voiced note and an emitted position that is not
        // before the start of the recording.
        bool hasSignal = tune > 0.0001f && DetectedNote >= 0 && emitted >= 0;
        float broadSample = pitchInput[aligned]; float lowSample = guide[aligned];
        broadEnergy += (broadSample * broadSample - broadEnergy) * transientStep;
        lowEnergy += (lowSample * lowSample - lowEnergy) * transientStep;
        // A transient is audible material whose low-pass share is under 16% of its full energy;
        // while it lasts the blend falls in 0.7 ms.
        bool transient = broadEnergy > 2.5e-5f && lowEnergy < broadEnergy * 0.16f;
        // A ratio within 0.0012 of unity, about 2 cents, does not start grains; once grains run
        // they continue while the signal is voiced.
        float desiredBlend = hasSignal && !transient && (grainsValid || Math.Abs(target - 1) > 0.0012f) ? 1 : 0;
        float blendStep = desiredBlend > blend
            ? (mode == Mode.SuperTune ? superTuneAttack : attack)
            : (transient ? transientRelease : release);
        blend += (desiredBlend - blend) * blendStep;
        if (desiredBlend > 0 || (grainsValid && blend > 0.001f)) {
            // response is a per-sample smoothing coefficient from the caller, applied to the
            // ratio.
            ratio += (target - ratio) * response;
            if (DetectedNote >= 0) {
                float desiredPeriod = rate / tracker.Frequency;
                float adaptation = mode == Mode.SuperTune ? superTunePeriodStep : periodStep;
                // The first grain takes the detected period directly; later grains glide toward
                // it.
                period = grainsValid ? period + adaptation * (desiredPeriod - period) : desiredPeriod;
            }
            if (!grainsValid) {
                // Starting both marks at the current sample makes the branch below open the first
                // grain immediately.
                rightOutput = rightSource = emitted;
                grainsValid = true;
            }
            // Output marks are spaced period / ratio apart: with a 240-sample period and ratio
            // 1.06, the next mark comes about 226.4 samples later, which raises pitch.
            if (emitted >= rightOutput) {
                leftSource = rightSource; leftOutput = rightOutput;
                rightOutput += period / ratio;
                rightSource = FindSourceMark(leftSource, rightOutput);
            }
            // mix runs from 0 at the left output mark toward 1 at the right, and the smoothstep
            // fade removes slope jumps at both ends.
            float mix = (float)((emitted - leftOutput) / (rightOutput - leftOutput));
            float fade = mix * mix * (3 - 2 * mix);
            // Each grain reads the source at its mark plus the offset of this sample from its own
            // output mark.
            double a0 = leftSource + emitted - leftOutput, a1 = rightSource + emitted - rightOutput;
            float tunedAL = AudioTap(ringL, a0), tunedBL = AudioTap(ringL, a1);
            float tunedAR = AudioTap(ringR, a0), tunedBR = AudioTap(ringR, a1);
            float newL = tunedAL + fade * (tunedBL - tunedAL);
            float newR = tunedAR + fade * (tunedBR - tunedAR);
            // Crossfades target the tuned PSOLA material, not raw dry audio.
            tunedL = tunedL + blend * (newL - tunedL);
            tunedR = tunedR + blend * (newR - tunedR);
        } else { blend = 0; ratio = 1; grainsValid = false; }
        cursor++;
        return frame;
    }

    // Choose the nearby source mark whose two-grain shape most plausibly
    // continues the mark that just finished. Energy normalization keeps the
    // search sensitive to waveform *shape* rather than arbitrary local gain.
    double FindSourceMark(double previous, double wanted) {
        // The number of whole source periods that fit the output spacing, clamped to 0 to 3; 0
        // reuses the previous mark and so repeats that grain.
        int steps = Math.Max(0, Math.Min(3, (int)Math.Round((wanted - previous) / period)));
        if (steps == 0) return previous;
        double predicted = previous + steps * period;
        // With a 240-sample period the step is about 2.09 samples and the radius 18, giving 37
        // candidates across about ±16% of a period.
        float pitchStep = Math.Max(1f, period / 115);
        double best = predicted; float bestScore = float.MaxValue;
        int radius = (int)(period * 0.16f / pitchStep);
        for (int offset = -radius; offset <= radius; offset++) {
            double candidate = predicted + offset * pitchStep;
            float score = MarkError(previous, candidate, predicted);
            if (score < bestScore) { best = candidate; bestScore = score; }
        }
        // A local parabola locates the minimum between 1-sample ring positions;
        // otherwise small pitch errors accumulate into local frequency wobble.
        float before = MarkError(previous, best - pitchStep, predicted);
        float after = MarkError(previous, best + pitchStep, predicted);
        float denom = before + after - 2 * bestScore;
        // A flat or inverted parabola keeps the grid position; otherwise the shift is clamped to
        // half a step.
        if (denom <= 1e-9f) return best;
        return best + pitchStep * Math.Max(-.5f, Math.Min(.5f, .5f * (before - after) / denom));
    }

    float MarkError(double previous, double candidate, double predicted) {
        float shape = 0, energy = 0;
        for (int lag = -4; lag <= 4; lag++) {
            // Nine points spaced period / 9 across one period compare the guide waveform at both
            // marks.
            double offset = lag * period / 9;
            float a = Tap(guide, previous + offset), b = Tap(guide, candidate + offset);
            float difference = a - b; shape += difference * difference;
            energy += a * a + b * b;
        }
        float delta = (float)((candidate - predicted) / period);
        // The penalty keeps marks near one period apart: being 0.1 period away from the prediction
        // adds 0.0034.
        return shape / Math.Max(1e-10f, energy) + 0.34f * delta * delta;
    }

    float Tap(float[] ring, double at) {
        // Linear interpolation; positions before the first sample or not yet written read as 0.
        if (at < 0 || at >= cursor) return 0;
        long index = (long)at; float fraction = (float)(at - index);
        float a = ring[index & mask], b = ring[(index + 1) & mask];
        return a + fraction * (b - a);
    }

    float AudioTap(float[] ring, double at) {
        // Four-point Catmull-Rom interpolation, falling back to linear where a neighbour would lie
        // outside the written range.
        if (at < 1 || at + 2 >= cursor) return Tap(ring, at);
        long index = (long)at; float t = (float)(at - index);
        float a = ring[(index - 1) & mask], b = ring[index & mask];
        float c = ring[(index + 1) & mask], d = ring[(index + 2) & mask];
        return b + 0.5f * t * (c - a + t * (2 * a - 5 * b + 4 * c - d + t * (3 * (b - c) + d - a)));
    }

    // History from the previous selection must not survive a silence or a
    // deliberate selection/source change; either would produce a phantom jump.
    void ResetTarget() {
        // A target of 1 and note -1 mean no correction and no detected note.
        target = 1; DetectedNote = lastNote = pendingNote = -1; DeviationCents = 0;
        pendingFrames = noteFrames = unvoicedFrames = 0;
        haveCenter = guideLocked = false;
    }

    void UpdateTarget(float strength, float speed, int key, float humanize,
            float tolerance, Mode mode, int guideNote) {
        // Each unvoiced frame drops the target back to unity at once; only lastNote survives
        // briefly.
        if (tracker.Frequency <= 0) {
            target = 1; DetectedNote = -1; DeviationCents = 0; pendingFrames = 0;
            // After more than three unvoiced frames the latched note is dropped,
            // so a stale detection is not kept as the current note. A few
            // unvoiced frames alone do not reset it.
            if (lastNote >= 0 && ++unvoicedFrames > 3) ResetTarget();
            return;
        }
        unvoicedFrames = 0;
        float midi = Midi(tracker.Frequency);
        int nearest = (int)Math.Round(midi);
        DetectedNote = nearest;
        int desired = nearest; float bestDistance = float.MaxValue;
        // Picks the in-scale note within two semitones that is closest, lower on a tie. If 61 is
        // out of scale and 60 and 62 are in, a pitch of 61.3 picks 62, which is 0.7 away.
        for (int candidate = nearest - 2; candidate <= nearest + 2; candidate++) {
            float distance = Math.Abs(midi - candidate);
            if (InScale(candidate, key) && distance < bestDistance) { desired = candidate; bestDistance = distance; }
        }
        // When a guide note is set and the sung pitch lies near it, it overrides
        // the sung note entirely. Hysteresis holds it despite vibrato.
        guideLocked = guideNote >= 0
            && Math.Abs(midi - guideNote) <= (guideLocked ? 4.5f : 4.15f);
        // The lock engages within 4.15 semitones of the guide and holds out to 4.5.
        if (guideLocked) desired = guideNote;
        if (mode == Mode.SuperTune) {
            // Every confident note is snapped with no hysteresis, speed glide or
            // deviation gate; the strength curve sets how far it is pulled.
            lastNote = desired;
            DeviationCents = 100f * (midi - desired);
            float remainder = 1 - strength;
            // Strength 0.5 gives a curve of 1 - 0.5^4 = 0.9375; for example pitch 61.3 snapped to
            // 62 at full strength gives a ratio of 2^(0.7/12), about 1.041.
            float curve = 1 - remainder * remainder * remainder * remainder;
            target = (float)Math.Pow(2, curve * (desired - midi) / 12);
            return;
        }
        bool sameKey = lastNote >= 0 && lastKey == key;
        float jump = Math.Abs(midi - lastNote);
        float maxJump = mode == Mode.Correction ? 1.75f : 1.22f;
        // A move to a different note within 1.22 semitones, or 1.75 in Correction, must be
        // confirmed; larger jumps, key changes and guide locks switch at once.
        if (!guideLocked && sameKey && desired != lastNote && jump < maxJump) {
            if (desired != pendingNote) { pendingNote = desired; pendingFrames = 0; }
            // Faster speeds confirm a new note sooner; a confidence below 0.85 needs two more
            // frames.
            int hold = speed > 0.92f ? 2 : speed > .62f ? 3 : 6;
            if (tracker.Confidence < 0.85f) hold += 2;
            // The new note also waits while the pitch is still close to the old note: with
            // lastNote 60, a pitch of 60.55 and new note 61 (0.45 away), 0.55 is below 0.65 and 60
            // is kept.
            if (++pendingFrames < hold || jump < bestDistance + 0.2f + 0.24f * humanize) desired = lastNote;
        } else pendingFrames = 0;

        // Track the singer's own drift around the target note. Vibrato is a
        // continuing wobble around that center, not a new note, so the note may
        // remain chosen while its dead zone glides with sustained pitch.
        // Reaching a genuine new note or a large drift restarts the center;
        // humanize lets the note keep more of its own slow movement.
        bool restartCenter = !haveCenter || desired != lastNote
                || Math.Abs(midi - centerMidi) > 0.78f;
        // noteFrames counts frames on the same note, capped at 60.
        noteFrames = restartCenter ? 0 : Math.Min(60, noteFrames + 1);
        // Humanize takes effect after 8 frames on a note and reaches full weight at 26.
        float humanScale = humanize * Math.Max(0, Math.Min(1, (noteFrames - 8) / 18f));
        // A restart jumps the center to the pitch; otherwise it glides faster at high speed and
        // slower when humanize is active.
        if (restartCenter) centerMidi = midi;
        else centerMidi += (0.16f + 0.36f * speed) * (1 - 0.88f * humanScale) * (midi - centerMidi);
        haveCenter = true;
        lastNote = desired;
        DeviationCents = 100f * (midi - desired); // +/- semitone meter readout
        lastKey = key;

        // At speed 1 and no humanize the reference is the current pitch, so vibrato is corrected;
        // at low speed it stays near the slow center.
        float reference = centerMidi + (1 - humanScale) * speed * speed * (midi - centerMidi);
        // Correction is capped at 4 semitones under a guide lock, 2 in Correction mode and 1.5
        // otherwise.
        float maxCorrection = guideLocked ? 4 : (mode == Mode.Correction ? 2 : 1.5f);
        float correction = Math.Max(-maxCorrection, Math.Min(maxCorrection, desired - reference));
        if (tolerance > 0) {  // a dead zone around the target note
            // tolerance is compared directly with correction in semitones: smaller corrections are
            // removed and full correction returns 0.2 above it. With tolerance 0.12, a correction
            // of 0.22 is halved.
            float w = Math.Max(0, Math.Min(1, (Math.Abs(correction) - tolerance) / 0.2f));
            correction *= w * w * (3 - 2 * w);
        }
        // Confidence at 0.71, the lowest a candidate can have, gives no correction; full
        // correction comes at 0.83 in Correction mode and 0.87 otherwise.
        float confidenceGate = Math.Min(1, Math.Max(0, (tracker.Confidence - 0.71f) / (mode == Mode.Correction ? .12f : .16f)));
        // Correction mode bends strength upward: 0.5 becomes 0.75 while 0 and 1 stay put.
        float effectiveStrength = mode == Mode.Correction ? strength * (2 - strength) : strength;
        target = (float)Math.Pow(2, confidenceGate * effectiveStrength * correction / 12);
    }
}
}
